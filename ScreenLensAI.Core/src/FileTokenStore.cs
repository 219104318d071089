using System.Text.Json;

namespace ScreenLensAI.Core;

/// <summary>
/// Keeps the device token and the account token set in their own files in the settings folder,
/// apart from settings.json.
/// </summary>
public sealed class FileTokenStore(string directory) : IDeviceTokenStore, IAuthTokenStore
{
    private readonly string deviceTokenPath = Path.Combine(directory, "device-token.txt");
    private readonly string tokenSetPath = Path.Combine(directory, "auth-tokens.json");

    public string ReadToken() => File.Exists(deviceTokenPath) ? File.ReadAllText(deviceTokenPath).Trim() : "";

    public void SaveToken(string token) => Write(deviceTokenPath, token);

    public void ClearToken() => File.Delete(deviceTokenPath);

    public AuthTokenSet? ReadTokenSet() =>
        File.Exists(tokenSetPath) ? JsonSerializer.Deserialize<AuthTokenSet>(File.ReadAllText(tokenSetPath)) : null;

    public void SaveTokenSet(AuthTokenSet tokenSet) => Write(tokenSetPath, JsonSerializer.Serialize(tokenSet));

    public void ClearTokenSet() => File.Delete(tokenSetPath);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
