/*
 * Asks the backend for the latest release for a platform, channel and client version, and turns
 * the reply into a ReleaseInfo or a ReleaseRequestException. GetLatestAsync builds the query URI
 * from the settings' backend base URL, sends a GET request and reads the body before it checks the
 * status. A success body is parsed by ParseReleaseInfo. An error body goes to
 * CreateReleaseException, which prefers the code, message and retry flag found in its JSON.
 * Transport failures and timeouts not caused by the caller's token are wrapped as retryable
 * release errors. The JSON helpers return fallbacks rather than throwing when a property is
 * missing or has the wrong type.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ScreenLensAI.Core;

/// <summary>
/// Client for checking the hosted ScreenLensAI release feed.
/// </summary>
public sealed class ScreenLensReleaseClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here, so its lifetime and timeout belong to the
    /// caller.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new release client.
    /// </summary>
    public ScreenLensReleaseClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Reads the latest release information.
    /// </summary>
    public async Task<ReleaseInfo> GetLatestAsync(
        AppSettings settings,
        string clientVersion,
        string platform = "win-x64",
        string channel = "stable",
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CreateUri(settings, platform, channel, clientVersion));
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that the error path can parse the
            // server's JSON error details.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw CreateReleaseException(response.StatusCode, body);
            }
            return ParseReleaseInfo(body);
        }
        catch (ReleaseRequestException)
        {
            throw;
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation while the caller's token is still unset is taken as a timeout, such
            // as the client's own timeout expiring; a cancellation the caller asked for propagates
            // unchanged.
            throw new ReleaseRequestException("timeout", "Update check timed out.", retryable: true, inner: ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ReleaseRequestException("network_error", "Update service is not available.", retryable: true, inner: ex);
        }
    }

    private static Uri CreateUri(
        AppSettings settings,
        string platform,
        string channel,
        string clientVersion)
    {
        // Each value is escaped on its own, so the defaults with version 1.2.0 give
        // platform=win-x64&channel=stable&version=1.2.0.
        var query = string.Join(
            "&",
            [
                "platform=" + Uri.EscapeDataString(platform),
                "channel=" + Uri.EscapeDataString(channel),
                "version=" + Uri.EscapeDataString(clientVersion)
            ]);
        // Trimming trailing slashes keeps a base URL ending in '/' from producing a double slash
        // before the path.
        return new Uri(settings.BackendBaseUrl.TrimEnd('/') + "/api/v1/releases/latest?" + query);
    }

    private static ReleaseInfo ParseReleaseInfo(string body)
    {
        // A success body that is not valid JSON raises JsonException, which none of the catch
        // clauses in GetLatestAsync handle, so it reaches the caller as is.
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        return new ReleaseInfo(
            Platform: GetString(root, "platform"),
            Channel: GetString(root, "channel"),
            LatestVersion: GetString(root, "latest_version"),
            MinimumClientVersion: GetString(root, "minimum_client_version"),
            UpdateAvailable: GetBool(root, "update_available"),
            DownloadUrl: GetString(root, "download_url"),
            ReleaseNotes: GetString(root, "release_notes"),
            PublishedAt: GetDate(root, "published_at"));
    }

    private static ReleaseRequestException CreateReleaseException(HttpStatusCode statusCode, string body)
    {
        // These are the defaults when the body carries no usable details; a 404 reply gives the
        // code "HTTP 404".
        var code = $"HTTP {(int)statusCode}";
        var message = "Update check failed.";
        // Server errors (5xx), 408 and 429 count as retryable: 503 gives true and 404 gives false.
        var retryable = (int)statusCode >= 500 || statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
        try
        {
            using var document = JsonDocument.Parse(body);
            // The code and message from the body replace the defaults only when they are present
            // as JSON strings.
            code = GetString(document.RootElement, "code", code);
            message = GetString(document.RootElement, "message", message);
            // A "retryable" flag in the body replaces the status-based value; without one it stays.
            if (document.RootElement.TryGetProperty("retryable", out var flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                retryable = flag.GetBoolean();
            }
        }
        catch (JsonException)
        {
            // Keep the status-derived fallback.
        }
        // No inner exception is attached, because this is a failure the server reported rather
        // than a thrown error.
        return new ReleaseRequestException(code, message, retryable);
    }

    /// <summary>
    /// Returns the fallback when the property is missing or is not a JSON string, such as a number
    /// or null.
    /// </summary>
    private static string GetString(JsonElement element, string propertyName, string fallback = "")
        => element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// Only a literal JSON true counts; the string "true", the number 1 or a missing property all
    /// give false.
    /// </summary>
    private static bool GetBool(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing or unparseable value gives null; parsing follows the current culture's rules.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement element, string propertyName)
        => DateTimeOffset.TryParse(GetString(element, propertyName), out var value) ? value : null;
}

/// <summary>
/// Represents release-check errors that can be shown to the user.
/// </summary>
public sealed class ReleaseRequestException : Exception
{
    /// <summary>
    /// Initializes a new release request exception.
    /// </summary>
    public ReleaseRequestException(string code, string safeMessage, bool retryable, Exception? inner = null) : base(safeMessage, inner)
    {
        // The message is stored only through the base constructor and is read back through
        // Message.
        Code = code;
        Retryable = retryable;
    }

    /// <summary>
    /// Gets the machine-readable error code.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets a value indicating whether retrying may succeed.
    /// </summary>
    public bool Retryable { get; }
}
