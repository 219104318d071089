// STAND-IN, not the real servers: an in-memory replacement for the ScreenLens backend (trial
// tokens, sign-in, usage, AI proxy, release feed) and for an OpenAI-compatible chat-completions
// endpoint, so that the Core can be run here. Answers are computed from the posted messages; it
// sells nothing, so subscriptions stay unpaid and an account draws on its linked trial.
// Start: dotnet run --project stubs -- --urls http://127.0.0.1:5080 [--latest-version 1.2.0]
using System.Text.Json.Nodes;

const int TrialLimit = 5;
const string MinimumClientVersion = "1.0.0";

var app = WebApplication.CreateBuilder(args).Build();
var latestVersion = app.Configuration["latest-version"] ?? "1.0.0";
var publishedAt = DateTimeOffset.UtcNow;
var gate = new object();
var trials = new Dictionary<string, Trial>();          // device token -> trial
var accounts = new Dictionary<string, Account>();      // e-mail -> account
var sessions = new Dictionary<string, Session>();      // access token -> session
var refreshTokens = new Dictionary<string, string>();  // refresh token -> e-mail
var resetTokens = new Dictionary<string, string>();    // reset token -> e-mail

app.MapPost("/api/v1/trial/start", () =>
{
    var token = NewToken();
    lock (gate)
    {
        trials[token] = new Trial(NewToken());
    }

    return Results.Json(new { token, request_limit = TrialLimit });
});

app.MapGet("/api/v1/usage/me", (HttpRequest request) =>
{
    lock (gate)
    {
        if (FindTrial(request) is not { } trial)
        {
            return Error(401, "auth_invalid", "Unknown or expired token.");
        }

        return Results.Json(new
        {
            device_id = trial.DeviceId,
            request_limit = TrialLimit,
            used_requests = trial.Used,
            remaining_requests = TrialLimit - trial.Used,
            is_active = trial.Used < TrialLimit,
            entitlement_type = "trial",
            subscription_status = "unpaid",
            tariff_slug = "",
            tariff_name = "",
            period_ends_at = "",
            is_unlimited = false
        });
    }
});

app.MapPost("/api/v1/ai/analyze", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    lock (gate)
    {
        var trial = FindTrial(request);
        if (trial is null)
        {
            return Error(401, "auth_invalid", "Unknown or expired token.");
        }

        if (trial.Used >= TrialLimit)
        {
            return trial.Linked
                ? Error(402, "subscription_required", "The trial is used up; a subscription is required.")
                : Error(403, "trial_limit_reached", "The trial is used up. Sign in to go on.");
        }

        trial.Used++;
        var (answer, promptTokens, completionTokens) = Reply(body["messages"]!.AsArray(), (string?)body["mode"] == "note");
        return Results.Json(new
        {
            answer,
            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
            model = "stand-in-model",
            provider = "stand-in",
            fallback_used = false,
            remaining_requests = TrialLimit - trial.Used,
            request_id = request.Headers["X-ScreenLens-Request-Id"].ToString()
        });
    }
});

app.MapPost("/api/v1/auth/register", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var email = (string?)body["email"] ?? "";
    lock (gate)
    {
        if (email == "" || accounts.ContainsKey(email))
        {
            return Error(409, "email_unavailable", "This e-mail cannot be registered.");
        }

        var trial = trials.GetValueOrDefault((string?)body["device_token"] ?? "") ?? new Trial(NewToken());
        trial.Linked = true;
        accounts[email] = new Account((string?)body["password"] ?? "", trial);
        return SignIn(email);
    }
});

app.MapPost("/api/v1/auth/login", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var email = (string?)body["email"] ?? "";
    lock (gate)
    {
        return accounts.TryGetValue(email, out var account) && account.Password == (string?)body["password"]
            ? SignIn(email)
            : Error(401, "invalid_credentials", "Wrong e-mail or password.");
    }
});

app.MapPost("/api/v1/auth/refresh", async (HttpRequest request) =>
{
    var refreshToken = (string?)(await ReadBody(request))["refresh_token"] ?? "";
    lock (gate)
    {
        return refreshTokens.Remove(refreshToken, out var email)
            ? SignIn(email)
            : Error(401, "invalid_refresh_token", "Session expired. Please sign in again.");
    }
});

app.MapPost("/api/v1/auth/logout", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    lock (gate)
    {
        sessions.Remove((string?)body["access_token"] ?? "");
        refreshTokens.Remove((string?)body["refresh_token"] ?? "");
    }

    return Results.NoContent();
});

app.MapPost("/api/v1/auth/password-reset/request", async (HttpRequest request) =>
{
    var email = (string?)(await ReadBody(request))["email"] ?? "";
    lock (gate)
    {
        if (accounts.ContainsKey(email))
        {
            var resetToken = NewToken();
            resetTokens[resetToken] = email;
            // In place of an e-mail.
            Console.WriteLine($"Password reset token for {email}: {resetToken}");
        }
    }

    return Results.Json(new { });
});

app.MapPost("/api/v1/auth/password-reset/confirm", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    lock (gate)
    {
        if (!resetTokens.Remove((string?)body["token"] ?? "", out var email))
        {
            return Error(400, "invalid_reset_token", "The reset link is invalid or used.");
        }

        accounts[email] = accounts[email] with { Password = (string?)body["password"] ?? "" };
        return Results.Json(new { });
    }
});

app.MapGet("/api/v1/releases/latest", (HttpRequest request, string platform, string channel, string version) =>
    Version.TryParse(version, out var clientVersion)
        ? Results.Json(new
        {
            platform,
            channel,
            latest_version = latestVersion,
            minimum_client_version = MinimumClientVersion,
            update_available = clientVersion < Version.Parse(latestVersion),
            download_url = $"{request.Scheme}://{request.Host}/downloads/{channel}/{platform}/{latestVersion}",
            release_notes = $"Stand-in release {latestVersion}.",
            published_at = publishedAt
        })
        : Error(400, "invalid_version", "The client version is not a version number."));

// Unlike a real chat-completions server, this reply ignores the requested model and every other
// body field except the messages. It is built from the last user text and the count of user
// images.
app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var messages = body["messages"]!.AsArray();
    var note = messages.Any(message => (string?)message!["role"] == "system" && message["content"]!.ToString().Contains("NOTE_TITLE"));
    var (answer, promptTokens, completionTokens) = Reply(messages, note);
    return Results.Json(new
    {
        id = "chatcmpl-" + NewToken(),
        @object = "chat.completion",
        model = (string?)body["model"],
        choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
        usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens }
    });
});

app.Run();

// Tokens are counted as words, with each image counted as one.
(string Answer, int PromptTokens, int CompletionTokens) Reply(JsonArray messages, bool note)
{
    var texts = new List<string>();
    var images = 0;
    var question = "";
    foreach (var message in messages)
    {
        var content = message!["content"]!;
        var parts = content is JsonArray array ? array.Select(part => part!).ToList() : [new JsonObject { ["type"] = "text", ["text"] = content.ToString() }];
        foreach (var part in parts)
        {
            if ((string?)part["type"] == "image_url")
            {
                images += (string?)message["role"] == "user" ? 1 : 0;
                continue;
            }

            texts.Add((string?)part["text"] ?? "");
            question = (string?)message["role"] == "user" ? texts[^1] : question;
        }
    }

    var answer = note
        ? $"{question}\n\nFrom {images} image(s).\nNOTE_TITLE: {string.Join(' ', question.Split(' ').Take(4))}"
        : $"You asked: {question} I received {images} image(s).";
    return (answer, texts.Sum(Words) + images, Words(answer));
}

static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

static string NewToken() => Guid.NewGuid().ToString("N");

static async Task<JsonObject> ReadBody(HttpRequest request) =>
    JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? [];

static IResult Error(int status, string code, string message) =>
    Results.Json(new { code, message, retryable = false }, statusCode: status);

// The trial behind a device token or a live access token; caller holds the lock.
Trial? FindTrial(HttpRequest request)
{
    var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    if (trials.TryGetValue(token, out var trial))
    {
        return trial;
    }

    return sessions.TryGetValue(token, out var session) && session.ExpiresAt > DateTimeOffset.UtcNow
        ? accounts[session.Email].Trial
        : null;
}

// Caller holds the lock.
IResult SignIn(string email)
{
    var accessToken = NewToken();
    var refreshToken = NewToken();
    var accessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(15);
    sessions[accessToken] = new Session(email, accessExpiresAt);
    refreshTokens[refreshToken] = email;
    return Results.Json(new
    {
        access_token = accessToken,
        refresh_token = refreshToken,
        email,
        access_expires_at = accessExpiresAt,
        refresh_expires_at = DateTimeOffset.UtcNow.AddDays(30)
    });
}

sealed class Trial(string deviceId)
{
    public string DeviceId { get; } = deviceId;
    public int Used { get; set; }
    public bool Linked { get; set; }
}

sealed record Account(string Password, Trial Trial);

sealed record Session(string Email, DateTimeOffset ExpiresAt);
