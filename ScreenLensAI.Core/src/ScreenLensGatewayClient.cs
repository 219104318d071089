/*
 * Sends screen-analysis and usage requests to the backend with a bearer token, choosing that token
 * and recovering from expired or rejected ones. EnsureBearerTokenAsync prefers an account token
 * set from the optional IAuthTokenStore and refreshes it through the optional ScreenLensAuthClient
 * near expiry. Without a set, it uses a device token from IDeviceTokenStore, starting a trial to
 * obtain one if none is saved. AnalyzeWithTokenAsync handles a 401 by clearing the stale token,
 * retrying once on the device path. CreateGatewayException turns error bodies into
 * GatewayRequestException with retry and direct-fallback flags.
 */
namespace ScreenLensAI.Core;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

public sealed class ScreenLensGatewayClient(
    HttpClient httpClient,
    IDeviceTokenStore tokenStore,
    IAuthTokenStore? authTokenStore = null,
    ScreenLensAuthClient? authClient = null)
{
    /// <summary>
    /// Without an auth token store only device tokens are used, and without an auth client an
    /// expiring account token cannot be refreshed.
    /// </summary>
    public async Task<ModelAnswer> AnalyzeAsync(
        ScreenAnalysisRequest request,
        AppSettings settings,
        CancellationToken cancellationToken)
    {
        try
        {
            return await AnalyzeWithTokenAsync(request, settings, allowTokenRefresh: true, cancellationToken).ConfigureAwait(false);
        }
        catch (GatewayRequestException)
        {
            // Exceptions already built by this class pass through unchanged; the two clauses below
            // only translate raw HttpClient failures.
            throw;
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw GatewayRequestException.Technical("timeout", "Backend request timed out.", exception);
        }
        catch (HttpRequestException exception)
        {
            throw GatewayRequestException.Technical("network_error", "Backend is not available.", exception);
        }
    }

    public async Task<GatewayUsage> GetUsageAsync(
        AppSettings settings,
        CancellationToken cancellationToken)
    {
        // Unlike analyze, a rejected token here is neither cleared nor retried: any non-success
        // status goes straight to CreateGatewayException.
        var token = await EnsureBearerTokenAsync(settings, allowAccountRefresh: true, cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Get, CreateUri(settings, "/api/v1/usage/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateGatewayException(response.StatusCode, body);
        }

        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        // Missing fields become "", 0 or false, and period_ends_at stays the raw string the server
        // sent.
        return new GatewayUsage(
            GetString(root, "device_id"),
            GetInt(root, "request_limit"),
            GetInt(root, "used_requests"),
            GetInt(root, "remaining_requests"),
            GetBool(root, "is_active"),
            GetString(root, "entitlement_type"),
            GetString(root, "subscription_status"),
            GetString(root, "tariff_slug"),
            GetString(root, "tariff_name"),
            GetString(root, "period_ends_at"),
            GetBool(root, "is_unlimited"));
    }

    private async Task<ModelAnswer> AnalyzeWithTokenAsync(
        ScreenAnalysisRequest request,
        AppSettings settings,
        bool allowTokenRefresh,
        CancellationToken cancellationToken)
    {
        // The same flag gates both the account refresh and the 401 retry below, so the retry pass
        // can neither refresh nor retry again.
        var token = await EnsureBearerTokenAsync(settings, allowTokenRefresh, cancellationToken).ConfigureAwait(false);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, CreateUri(settings, "/api/v1/ai/analyze"))
        {
            Content = new StringContent(BackendPayloadFactory.Create(request), Encoding.UTF8, "application/json"),
        };
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A new id is generated per attempt, so a retried request carries a different id from the
        // first one.
        httpRequest.Headers.Add("X-ScreenLens-Request-Id", Guid.NewGuid().ToString());

        using var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check because both the success parser and the error
        // builder need it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            return ParseAnalyzeResponse(body);
        }

        // With an account set present, a 401 clears the saved set and throws instead of retrying;
        // the next call finds no set and falls to the device token path. HasAccountToken re-reads
        // the store, so a set just saved by a refresh counts here.
        if (response.StatusCode == HttpStatusCode.Unauthorized && allowTokenRefresh && HasAccountToken())
        {
            authTokenStore?.ClearTokenSet();
            throw CreateGatewayException(response.StatusCode, body);
        }

        // Device path: the rejected token is cleared, so the second pass finds no saved token,
        // starts a new trial and sends again with the new token; a second 401 reaches the final
        // throw.
        if (response.StatusCode == HttpStatusCode.Unauthorized && allowTokenRefresh)
        {
            tokenStore.ClearToken();
            return await AnalyzeWithTokenAsync(request, settings, allowTokenRefresh: false, cancellationToken).ConfigureAwait(false);
        }

        throw CreateGatewayException(response.StatusCode, body);
    }

    private async Task<string> EnsureBearerTokenAsync(
        AppSettings settings,
        bool allowAccountRefresh,
        CancellationToken cancellationToken)
    {
        // The account set is checked first, so a signed-in user never falls back to the device
        // token while a set is stored.
        var tokenSet = authTokenStore?.ReadTokenSet();
        if (tokenSet is not null)
        {
            // An unexpired token, or one without a known expiry, is returned without any network
            // call.
            if (IsProbablyValid(tokenSet.AccessExpiresAt))
            {
                return tokenSet.AccessToken;
            }

            // Refresh needs the flag, an auth client and a non-blank refresh token; a refresh
            // rejected by the server clears the set and asks for sign-in, while a network error
            // propagates and leaves the set in place.
            if (allowAccountRefresh && authClient is not null && !string.IsNullOrWhiteSpace(tokenSet.RefreshToken))
            {
                try
                {
                    var refreshed = await authClient.RefreshAsync(settings, tokenSet.RefreshToken, cancellationToken).ConfigureAwait(false);
                    authTokenStore?.SaveTokenSet(refreshed);
                    return refreshed.AccessToken;
                }
                catch (AuthRequestException)
                {
                    authTokenStore?.ClearTokenSet();
                    throw new GatewayRequestException("auth_required", "Session expired. Please sign in again.", false, false);
                }
            }

            // An expired token that cannot be refreshed throws without clearing the store, so the
            // stored set remains.
            throw new GatewayRequestException("auth_required", "Session expired. Please sign in again.", false, false);
        }

        return await EnsureDeviceTokenAsync(settings, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> EnsureDeviceTokenAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // A saved device token is reused without any expiry check; only a 401 in the analyze path
        // clears it.
        var savedToken = tokenStore.ReadToken();
        if (!string.IsNullOrWhiteSpace(savedToken))
        {
            return savedToken;
        }

        // The trial request carries an empty JSON object and no Authorization header.
        using var request = new HttpRequestMessage(HttpMethod.Post, CreateUri(settings, "/api/v1/trial/start"))
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };

        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw CreateGatewayException(response.StatusCode, body);
        }

        using var document = JsonDocument.Parse(body);
        var token = GetString(document.RootElement, "token");
        // Without a token in the reply nothing is saved, so the next call tries to start a trial
        // again.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw GatewayRequestException.Technical("invalid_token_response", "Backend returned no device token.");
        }

        // Saving here lets later calls reuse this token instead of starting a new trial each time.
        tokenStore.SaveToken(token);
        return token;
    }

    private bool HasAccountToken() => authTokenStore?.ReadTokenSet() is not null;

    /// <summary>
    /// A missing expiry counts as valid, and a token must have more than one minute left: with
    /// expiry at 12:00:30 and now 12:00:00 it is treated as expired.
    /// </summary>
    private static bool IsProbablyValid(DateTimeOffset? expiresAt) =>
        !expiresAt.HasValue || expiresAt.Value > DateTimeOffset.UtcNow.AddMinutes(1);

    private static ModelAnswer ParseAnalyzeResponse(string body)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        var answer = GetString(root, "answer");
        // An answer that is missing, not a string, or only whitespace is treated as a broken
        // response rather than an empty reply.
        if (string.IsNullOrWhiteSpace(answer))
        {
            throw GatewayRequestException.Technical("invalid_answer_response", "Backend returned no assistant message.");
        }

        // Without a "usage" object the counts are TokenUsage.Empty; inside it, any missing count
        // becomes 0.
        var usage = root.TryGetProperty("usage", out var usageElement)
            ? new TokenUsage(GetInt(usageElement, "prompt_tokens"), GetInt(usageElement, "completion_tokens"), GetInt(usageElement, "total_tokens"))
            : TokenUsage.Empty;

        // remaining_requests is null only when the property is absent; present but not a number,
        // it becomes 0.
        return new ModelAnswer(
            answer.Trim(),
            usage,
            GetString(root, "model"),
            GetBool(root, "fallback_used"),
            string.Empty,
            GetString(root, "provider"),
            root.TryGetProperty("remaining_requests", out _) ? GetInt(root, "remaining_requests") : null,
            GetString(root, "request_id"),
            "backend",
            false);
    }

    private static GatewayRequestException CreateGatewayException(HttpStatusCode statusCode, string body)
    {
        // Defaults for a body that is not JSON or lacks fields: a 503 with plain text gives code
        // "HTTP 503", the generic message and retryable true.
        var code = $"HTTP {(int)statusCode}";
        var message = "Backend request failed.";
        // The status-based guess stays unless the JSON body carries its own "retryable" flag.
        var retryable = (int)statusCode >= 500 || statusCode == HttpStatusCode.RequestTimeout || statusCode == HttpStatusCode.TooManyRequests;
        var requestId = string.Empty;
        var userAction = string.Empty;

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            code = GetString(root, "code", code);
            message = GetString(root, "message", message);
            // Only a JSON true or false overrides the status-based guess; a string such as "false"
            // is ignored.
            if (root.TryGetProperty("retryable", out var flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                retryable = flag.GetBoolean();
            }

            // Request id and user action stay empty when the body does not carry them.
            requestId = GetString(root, "request_id");
            userAction = GetString(root, "user_action");
        }
        catch (JsonException)
        {
        }

        // Direct fallback is allowed for retryable errors, provider errors, 5xx, 408 and 429. For
        // example, a 503 with a JSON body where retryable is false still allows it.
        var canDirectFallback = retryable || code.Equals("provider_error", StringComparison.OrdinalIgnoreCase) || (int)statusCode >= 500 ||
            statusCode == HttpStatusCode.RequestTimeout || statusCode == HttpStatusCode.TooManyRequests;
        // Auth, quota, subscription and input-validation failures never allow direct fallback,
        // even when the status would otherwise allow it.
        if (statusCode == HttpStatusCode.Unauthorized ||
            code == "trial_limit_reached" ||
            code == "subscription_required" ||
            code == "subscription_blocked" ||
            code == "image_too_large" ||
            code == "prompt_too_long" ||
            code == "invalid_request")
        {
            canDirectFallback = false;
        }

        return new GatewayRequestException(code, message, retryable, canDirectFallback, requestId, userAction);
    }

    private static Uri CreateUri(AppSettings settings, string path) =>
        new(settings.BackendBaseUrl.TrimEnd('/') + path);

    private static string GetString(JsonElement element, string propertyName, string fallback = "")
    {
        // A missing property or a non-string value yields the fallback, so numeric codes leave the
        // default in place.
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }

        return property.GetString() ?? fallback;
    }

    private static int GetInt(JsonElement element, string propertyName)
    {
        // A missing or non-numeric value gives 0, but a number outside Int32 or with a fraction,
        // such as 1.5, makes GetInt32 throw.
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        return property.GetInt32();
    }

    private static bool GetBool(JsonElement element, string propertyName)
    {
        // Only a JSON literal true counts; a missing field, false, or the string "true" all give
        // false.
        return element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.True;
    }
}
