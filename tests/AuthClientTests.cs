using System.Net;
using System.Text.Json;

namespace ScreenLensAI.Core.Tests;

public class AuthClientTests
{
    /// <summary>
    /// Every endpoint in the first test answers with this same token set.
    /// </summary>
    private const string Tokens =
        """{"access_token":"access-1","refresh_token":"refresh-1","email":"a@b.test","access_expires_at":"2030-01-01T10:00:00Z","refresh_expires_at":"2030-02-01T10:00:00Z"}""";

    private static readonly AppSettings Settings = AppSettings.Default with { BackendBaseUrl = "http://backend.test" };

    /// <summary>
    /// Posted bodies are read as flat objects of string values. A number or nested value in a body
    /// would make this throw.
    /// </summary>
    private static Dictionary<string, string> Posted(FakeServer server, int index) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(server.Requests[index].Body)!;

    [Fact]
    public async Task RegisterLinksTheDeviceTokenAndLoginRefreshAndLogoutPostTheirTokens()
    {
        // Since every call gets the same response, the checks below compare the paths and posted
        // fields instead of the results.
        var server = new FakeServer((_, _) => FakeServer.Json(Tokens));
        var client = new ScreenLensAuthClient(server.Client);
        var expected = new AuthTokenSet("access-1", "refresh-1", "a@b.test",
            DateTimeOffset.Parse("2030-01-01T10:00:00Z"), DateTimeOffset.Parse("2030-02-01T10:00:00Z"));

        Assert.Equal(expected, await client.RegisterAsync(Settings, "a@b.test", "secret", "device-1", CancellationToken.None));
        Assert.Equal(expected, await client.LoginAsync(Settings, "a@b.test", "secret", CancellationToken.None));
        // "refresh-0" differs from the returned "refresh-1", so the check on the third body proves
        // that the argument is what gets posted.
        Assert.Equal(expected, await client.RefreshAsync(Settings, "refresh-0", CancellationToken.None));
        await client.LogoutAsync(Settings, expected, CancellationToken.None);

        Assert.Equal(
            ["/api/v1/auth/register", "/api/v1/auth/login", "/api/v1/auth/refresh", "/api/v1/auth/logout"],
            server.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));
        Assert.Equal("device-1", Posted(server, 0)["device_token"]);
        // Only register sends a device token. Login must not send the key at all.
        Assert.False(Posted(server, 1).ContainsKey("device_token"));
        Assert.Equal("refresh-0", Posted(server, 2)["refresh_token"]);
        // Logout posts the access token of the set it is given.
        Assert.Equal("access-1", Posted(server, 3)["access_token"]);
    }

    [Fact]
    public async Task PasswordResetIsRequestedAndConfirmedWithTheToken()
    {
        var server = new FakeServer((_, _) => FakeServer.Json("{}"));
        var client = new ScreenLensAuthClient(server.Client);

        await client.RequestPasswordResetAsync(Settings, "a@b.test", CancellationToken.None);
        await client.ConfirmPasswordResetAsync(Settings, "reset-1", "new-secret", CancellationToken.None);

        Assert.Equal("http://backend.test/api/v1/auth/password-reset/request", server.Requests[0].Request.RequestUri!.ToString());
        Assert.Equal("a@b.test", Posted(server, 0)["email"]);
        Assert.Equal("http://backend.test/api/v1/auth/password-reset/confirm", server.Requests[1].Request.RequestUri!.ToString());
        Assert.Equal(new Dictionary<string, string> { ["token"] = "reset-1", ["password"] = "new-secret" }, Posted(server, 1));
    }

    [Fact]
    public async Task FailuresBecomeAuthRequestExceptionsWithTheBodysCodeOrTheStatus()
    {
        var refusing = new ScreenLensAuthClient(new FakeServer((_, _) =>
            FakeServer.Json("""{"code":"invalid_credentials","message":"Wrong e-mail or password."}""", HttpStatusCode.Unauthorized)).Client);
        // The 502 body is not JSON. The exception therefore falls back to "HTTP 502" as its code
        // and to the client's own message.
        var failing = new ScreenLensAuthClient(new FakeServer((_, _) => FakeServer.Json("Bad Gateway", HttpStatusCode.BadGateway)).Client);

        var wrongPassword = await Assert.ThrowsAsync<AuthRequestException>(() => refusing.LoginAsync(Settings, "a@b.test", "wrong", CancellationToken.None));
        var badGateway = await Assert.ThrowsAsync<AuthRequestException>(() => failing.ConfirmPasswordResetAsync(Settings, "t", "p", CancellationToken.None));

        Assert.Equal(("invalid_credentials", "Wrong e-mail or password.", HttpStatusCode.Unauthorized), (wrongPassword.Code, wrongPassword.Message, wrongPassword.StatusCode));
        Assert.Equal(("HTTP 502", "Auth request failed."), (badGateway.Code, badGateway.Message));
    }
}
