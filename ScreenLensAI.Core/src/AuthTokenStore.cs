namespace ScreenLensAI.Core;

/// <summary>
/// Stores the device token outside the general settings JSON file.
/// </summary>
public interface IDeviceTokenStore
{
    /// <summary>
    /// Reads the device token.
    /// </summary>
    string ReadToken();

    /// <summary>
    /// Saves the device token.
    /// </summary>
    void SaveToken(string token);

    /// <summary>
    /// Clears the device token.
    /// </summary>
    void ClearToken();
}

/// <summary>
/// Stores the paired access/refresh token set outside plain JSON settings.
/// </summary>
public interface IAuthTokenStore
{
    /// <summary>
    /// Reads the token set, or null when no account session is saved.
    /// </summary>
    AuthTokenSet? ReadTokenSet();

    /// <summary>
    /// Saves the token set.
    /// </summary>
    void SaveTokenSet(AuthTokenSet tokenSet);

    /// <summary>
    /// Clears the token set.
    /// </summary>
    void ClearTokenSet();
}
