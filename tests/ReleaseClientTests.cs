/*
 * Checks the release-check client in two ways. A success must request the latest-release URL built
 * from BackendBaseUrl, with platform, channel and escaped client version, and map the snake_case
 * JSON into ReleaseInfo. Each failure shape must become a ReleaseRequestException with a code and
 * a retryable flag.
 */
using System.Net;

namespace ScreenLensAI.Core.Tests;

public class ReleaseClientTests
{
    private static readonly AppSettings Settings = AppSettings.Default with { BackendBaseUrl = "http://backend.test" };

    [Fact]
    public async Task GetLatestSendsTheClientVersionAndReadsTheRelease()
    {
        var server = new FakeServer((_, _) => FakeServer.Json(
            """{"platform":"win-x64","channel":"stable","latest_version":"1.2.0","client_version":"1.1.0 beta","minimum_client_version":"1.0.0","update_available":true,"download_url":"http://backend.test/d","release_notes":"Fixes","published_at":"2026-12-01T00:00:00Z"}"""));

        var release = await new ScreenLensReleaseClient(server.Client).GetLatestAsync(Settings, "1.1.0 beta", cancellationToken: CancellationToken.None);

        // The response's client_version field has no place in the expected ReleaseInfo, so only
        // the other eight fields are compared.
        Assert.Equal(new ReleaseInfo("win-x64", "stable", "1.2.0", "1.0.0", true, "http://backend.test/d", "Fixes", DateTimeOffset.Parse("2026-12-01T00:00:00Z")), release);
        // AbsoluteUri shows the space in "1.1.0 beta" escaped as %20.
        Assert.Equal(
            "http://backend.test/api/v1/releases/latest?platform=win-x64&channel=stable&version=1.1.0%20beta",
            Assert.Single(server.Requests).Request.RequestUri!.AbsoluteUri);
    }

    /// <summary>
    /// A plain-text body gives the code "HTTP 503", and a JSON body supplies its own code. Status 0
    /// makes the handler throw, giving network_error. Each of the three cases is retryable.
    /// </summary>
    [Theory]
    [InlineData(503, "Service Unavailable", "HTTP 503", true)]
    [InlineData(503, """{"code":"maintenance","message":"Down for maintenance."}""", "maintenance", true)]
    [InlineData(0, "", "network_error", true)]
    public async Task FailuresBecomeReleaseRequestExceptions(int status, string body, string code, bool retryable)
    {
        var server = new FakeServer((_, _) => status == 0
            ? throw new HttpRequestException("refused")
            : FakeServer.Json(body, (HttpStatusCode)status));

        // No token is passed here, so the cancellation argument is optional.
        var error = await Assert.ThrowsAsync<ReleaseRequestException>(() => new ScreenLensReleaseClient(server.Client).GetLatestAsync(Settings, "1.0.0"));

        Assert.Equal((code, retryable), (error.Code, error.Retryable));
    }
}
