using System.Net;
using System.Text.Json;

namespace ScreenLensAI.Core.Tests;

public class GatewayClientTests
{
    /// <summary>
    /// The answer is padded with spaces. The expected "One image." shows that the client trims it.
    /// </summary>
    private const string AnswerBody =
        """{"answer":" One image. ","usage":{"prompt_tokens":3,"completion_tokens":4,"total_tokens":7},"model":"gpt","provider":"cloud","remaining_requests":4,"request_id":"r1"}""";

    private static readonly AppSettings Settings = AppSettings.Default with { BackendBaseUrl = "http://backend.test/" };

    private static readonly ScreenAnalysisRequest Request =
        new([ScreenAnalysisMessage.User("What is this?", "data:image/png;base64,AAAA")], Settings);

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets an empty token
    /// folder.
    /// </summary>
    private readonly FileTokenStore store = new(FakeServer.TempFolder());

    private ScreenLensGatewayClient Client(FakeServer server) =>
        new(server.Client, store, store, new ScreenLensAuthClient(server.Client));

    /// <summary>
    /// "/api/v1/trial/start" hands out "device-new" and "/api/v1/auth/refresh" hands out
    /// "access-new". The analyze response is chosen by the bearer token. Any other path throws, so
    /// an unexpected call fails the test.
    /// </summary>
    private static Func<HttpRequestMessage, string, HttpResponseMessage> Backend(Func<string, HttpResponseMessage> analyze) =>
        (request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/v1/trial/start" => FakeServer.Json("""{"token":"device-new"}"""),
            "/api/v1/auth/refresh" => FakeServer.Json("""{"access_token":"access-new","refresh_token":"refresh-new","email":"a@b.test"}"""),
            "/api/v1/ai/analyze" => analyze(request.Headers.Authorization!.Parameter!),
            var path => throw new InvalidOperationException(path)
        };

    private static string Paths(FakeServer server) => string.Join(" ", server.Requests.Select(r => r.Request.RequestUri!.AbsolutePath));

    [Fact]
    public async Task AnalyzeStartsATrialAndReturnsTheBackendAnswer()
    {
        var server = new FakeServer(Backend(_ => FakeServer.Json(AnswerBody)));

        var answer = await Client(server).AnalyzeAsync(Request, Settings, CancellationToken.None);

        // No token is stored at the start, so a trial is started before analyzing. The answer's
        // transport is "backend".
        Assert.Equal(new ModelAnswer("One image.", new TokenUsage(3, 4, 7), "gpt", false, "", "cloud", 4, "r1", "backend", false), answer);
        Assert.Equal("device-new", store.ReadToken());
        Assert.Equal("/api/v1/trial/start /api/v1/ai/analyze", Paths(server));
        var (sent, body) = server.Requests[1];
        Assert.Equal("device-new", sent.Headers.Authorization!.Parameter);
        using var json = JsonDocument.Parse(body);
        Assert.Equal("answer", json.RootElement.GetProperty("mode").GetString());
        Assert.Equal("data:image/png;base64,AAAA", json.RootElement.GetProperty("messages")[0].GetProperty("content")[1].GetProperty("image_url").GetProperty("url").GetString());
    }

    [Fact]
    public async Task GetUsageReadsTheAccountsUsage()
    {
        store.SaveTokenSet(new AuthTokenSet("access-1", "refresh-1", "a@b.test"));
        var server = new FakeServer((_, _) => FakeServer.Json(
            """{"device_id":"d1","request_limit":10,"used_requests":3,"remaining_requests":7,"is_active":true,"entitlement_type":"trial","subscription_status":"none","tariff_slug":"","tariff_name":"","period_ends_at":"","is_unlimited":false}"""));

        var usage = await Client(server).GetUsageAsync(Settings, CancellationToken.None);

        Assert.Equal(new GatewayUsage("d1", 10, 3, 7, true, "trial", "none", "", "", "", false), usage);
        var (sent, _) = Assert.Single(server.Requests);
        Assert.Equal("http://backend.test/api/v1/usage/me", sent.RequestUri!.ToString());
        Assert.Equal("access-1", sent.Headers.Authorization!.Parameter);
    }

    [Fact]
    public async Task UnauthorizedDeviceTokenIsReplacedAndRetriedOnce()
    {
        store.SaveToken("device-old");
        var server = new FakeServer(Backend(token => token == "device-new"
            ? FakeServer.Json(AnswerBody)
            : FakeServer.Json("{}", HttpStatusCode.Unauthorized)));

        Assert.Equal("One image.", (await Client(server).AnalyzeAsync(Request, Settings, CancellationToken.None)).Text);
        Assert.Equal("/api/v1/ai/analyze /api/v1/trial/start /api/v1/ai/analyze", Paths(server));

        // In this second run even the new device token is refused. The client stops after analyze,
        // trial start and analyze (3 requests). The "{}" body has no code, so the code is "HTTP
        // 401".
        store.SaveToken("device-old");
        var refusing = new FakeServer(Backend(_ => FakeServer.Json("{}", HttpStatusCode.Unauthorized)));
        var error = await Assert.ThrowsAsync<GatewayRequestException>(() => Client(refusing).AnalyzeAsync(Request, Settings, CancellationToken.None));
        Assert.Equal("HTTP 401", error.Code);
        Assert.Equal(3, refusing.Requests.Count);
    }

    [Fact]
    public async Task UnauthorizedAccountSessionIsClearedWithoutFallingBackToTheTrial()
    {
        // When an account session is refused, the stored set and the device token are both
        // cleared, no trial is started, and direct fallback is refused.
        store.SaveTokenSet(new AuthTokenSet("access-1", "refresh-1", "a@b.test"));
        var server = new FakeServer(Backend(_ => FakeServer.Json("""{"code":"auth_invalid"}""", HttpStatusCode.Unauthorized)));

        var error = await Assert.ThrowsAsync<GatewayRequestException>(() => Client(server).AnalyzeAsync(Request, Settings, CancellationToken.None));

        Assert.Equal("auth_invalid", error.Code);
        Assert.False(error.CanDirectFallback);
        Assert.Null(store.ReadTokenSet());
        Assert.Equal("", store.ReadToken());
        Assert.Equal("/api/v1/ai/analyze", Paths(server));
    }

    [Fact]
    public async Task ExpiringSessionIsRefreshedAndAFailedRefreshAsksForSignIn()
    {
        // The token set expires in 30 seconds, which counts as due. The client refreshes first,
        // and the server would throw on "access-1".
        var expiring = new AuthTokenSet("access-1", "refresh-1", "a@b.test", DateTimeOffset.UtcNow.AddSeconds(30));
        store.SaveTokenSet(expiring);
        var server = new FakeServer(Backend(token => token == "access-new" ? FakeServer.Json(AnswerBody) : throw new InvalidOperationException(token)));

        await Client(server).AnalyzeAsync(Request, Settings, CancellationToken.None);

        Assert.Equal("refresh-new", store.ReadTokenSet()!.RefreshToken);
        Assert.Contains("refresh-1", server.Requests[0].Body);

        store.SaveTokenSet(expiring);
        // A refused refresh surfaces as "auth_required" rather than the server's own code, and it
        // drops the stored set.
        var refusing = new FakeServer((_, _) => FakeServer.Json("""{"code":"invalid_refresh_token"}""", HttpStatusCode.Unauthorized));
        var error = await Assert.ThrowsAsync<GatewayRequestException>(() => Client(refusing).AnalyzeAsync(Request, Settings, CancellationToken.None));
        Assert.Equal("auth_required", error.Code);
        Assert.Null(store.ReadTokenSet());
    }

    /// <summary>
    /// These rows show that a JSON body's code, message and retryable win, and that bodies without
    /// JSON fall back to "HTTP &lt;status&gt;". Retry and direct fallback then follow the status:
    /// 503 allows both, 404 allows neither, a 400 provider_error allows fallback, and
    /// trial_limit_reached blocks it.
    /// </summary>
    [Theory]
    [InlineData(429, """{"code":"trial_limit_reached","message":"Trial is over.","retryable":true}""", "trial_limit_reached", "Trial is over.", true, false)]
    [InlineData(400, """{"code":"provider_error","message":"Provider failed."}""", "provider_error", "Provider failed.", false, true)]
    [InlineData(503, "Service Unavailable", "HTTP 503", "Backend request failed.", true, true)]
    [InlineData(404, "Not Found", "HTTP 404", "Backend request failed.", false, false)]
    public async Task ErrorBodiesMapToCodeRetryAndDirectFallback(int status, string body, string code, string message, bool retryable, bool canDirectFallback)
    {
        // A stored device token means no trial is started before the analyze call.
        store.SaveToken("device-1");
        var server = new FakeServer(Backend(_ => FakeServer.Json(body, (HttpStatusCode)status)));

        var error = await Assert.ThrowsAsync<GatewayRequestException>(() => Client(server).AnalyzeAsync(Request, Settings, CancellationToken.None));

        Assert.Equal((code, message, retryable, canDirectFallback), (error.Code, error.Message, error.Retryable, error.CanDirectFallback));
    }
}
