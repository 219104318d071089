/*
 * Sends the account calls (register, login, refresh, logout and the two password-reset steps) as
 * JSON POSTs to the backend named by AppSettings.BackendBaseUrl, and turns the replies into token
 * sets or exceptions. Each public method builds a string dictionary. CreateJsonRequest serializes
 * it and targets the base URL plus a fixed path, and the injected HttpClient sends it. Register,
 * login and refresh go through PostForTokensAsync, which parses a success body into an
 * AuthTokenSet. Failed token and password-reset calls become an AuthRequestException that carries
 * the server's own code and message when the body provides them. The injected HttpClient is the
 * only state.
 */
namespace ScreenLensAI.Core;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

public sealed class ScreenLensAuthClient(HttpClient httpClient)
{
    public Task<AuthTokenSet> RegisterAsync(AppSettings settings, string email, string password, string deviceToken, CancellationToken cancellationToken)
    {
        var payload = new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
        };

        // A blank device token is left out of the body entirely rather than sent as an empty
        // field, so the server then receives only email and password.
        if (!string.IsNullOrWhiteSpace(deviceToken))
        {
            payload["device_token"] = deviceToken;
        }

        return PostForTokensAsync(settings, "/api/v1/auth/register", payload, cancellationToken);
    }

    public Task<AuthTokenSet> LoginAsync(AppSettings settings, string email, string password, CancellationToken cancellationToken) =>
        PostForTokensAsync(
            settings,
            "/api/v1/auth/login",
            new Dictionary<string, string>
            {
                ["email"] = email,
                ["password"] = password,
            },
            cancellationToken);

    public Task<AuthTokenSet> RefreshAsync(AppSettings settings, string refreshToken, CancellationToken cancellationToken) =>
        PostForTokensAsync(
            settings,
            "/api/v1/auth/refresh",
            new Dictionary<string, string>
            {
                ["refresh_token"] = refreshToken,
            },
            cancellationToken);

    public async Task LogoutAsync(AppSettings settings, AuthTokenSet tokenSet, CancellationToken cancellationToken)
    {
        using var request = CreateJsonRequest(
            settings,
            "/api/v1/auth/logout",
            new Dictionary<string, string>
            {
                ["access_token"] = tokenSet.AccessToken,
                ["refresh_token"] = tokenSet.RefreshToken,
            });

        // The response is disposed without its status being checked, so a rejected logout does not
        // throw; only a send failure or cancellation reaches the caller.
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task RequestPasswordResetAsync(AppSettings settings, string email, CancellationToken cancellationToken)
    {
        using var request = CreateJsonRequest(
            settings,
            "/api/v1/auth/password-reset/request",
            new Dictionary<string, string> { ["email"] = email });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw await CreateAuthExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ConfirmPasswordResetAsync(AppSettings settings, string resetToken, string password, CancellationToken cancellationToken)
    {
        using var request = CreateJsonRequest(
            settings,
            "/api/v1/auth/password-reset/confirm",
            new Dictionary<string, string>
            {
                ["token"] = resetToken,
                ["password"] = password,
            });
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw await CreateAuthExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<AuthTokenSet> PostForTokensAsync(
        AppSettings settings,
        string path,
        IReadOnlyDictionary<string, string> payload,
        CancellationToken cancellationToken)
    {
        // A non-success status throws before the body is read, so ParseTokenSet only ever sees
        // bodies from successful replies.
        using var request = CreateJsonRequest(settings, path, payload);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw await CreateAuthExceptionAsync(response, cancellationToken).ConfigureAwait(false);
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ParseTokenSet(body);
    }

    private static AuthTokenSet ParseTokenSet(string body)
    {
        // No field is required: an empty JSON object yields empty strings for the tokens and email
        // and null for both expiry dates.
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        return new AuthTokenSet(
            GetString(root, "access_token"),
            GetString(root, "refresh_token"),
            GetString(root, "email"),
            GetDate(root, "access_expires_at"),
            GetDate(root, "refresh_expires_at"));
    }

    private static HttpRequestMessage CreateJsonRequest(AppSettings settings, string path, IReadOnlyDictionary<string, string> payload)
    {
        // The dictionary serializes to a flat JSON object whose keys are exactly the snake_case
        // names the callers chose, for example {"refresh_token":"..."}.
        var json = JsonSerializer.Serialize(payload);

        return new HttpRequestMessage(HttpMethod.Post, CreateUri(settings, path))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
    }

    private static async Task<AuthRequestException> CreateAuthExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // These defaults stand when the body is not JSON or lacks the fields; a 500 with an HTML
        // body gives code "HTTP 500" and message "Auth request failed.".
        var code = $"HTTP {(int)response.StatusCode}";
        var message = "Auth request failed.";

        // Only JsonException is swallowed, so a malformed error body still yields an
        // AuthRequestException instead of a parse error.
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            code = GetString(document.RootElement, "code", code);
            message = GetString(document.RootElement, "message", message);
        }
        catch (JsonException)
        {
        }

        return new AuthRequestException(code, message, response.StatusCode);
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base because every path starts with '/'; a base ending
    /// in "/" would otherwise produce "//api/v1/...".
    /// </summary>
    private static Uri CreateUri(AppSettings settings, string path) =>
        new(settings.BackendBaseUrl.TrimEnd('/') + path);

    private static string GetString(JsonElement element, string propertyName, string fallback = "")
    {
        // A missing property, or one holding a number, null or object, yields the fallback; a
        // numeric "code" of 42 keeps the "HTTP nnn" default.
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }

        return property.GetString() ?? fallback;
    }

    private static DateTimeOffset? GetDate(JsonElement element, string propertyName)
    {
        // A missing date arrives as an empty string, which TryParse rejects, so the result is null
        // rather than an exception.
        var raw = GetString(element, propertyName);
        return DateTimeOffset.TryParse(raw, out var value) ? value : null;
    }
}

/// <summary>
/// The message is handed to the base Exception, so Message returns the server-supplied or default
/// text, while Code and StatusCode keep the machine-readable parts.
/// </summary>
public sealed class AuthRequestException(string code, string safeMessage, HttpStatusCode statusCode) : Exception(safeMessage)
{
    public string Code { get; } = code;
    public HttpStatusCode StatusCode { get; } = statusCode;
}
