namespace ScreenLensAI.Core;

public sealed record TokenUsage(int PromptTokens, int CompletionTokens, int TotalTokens)
{
    public static TokenUsage Empty { get; } = new(0, 0, 0);
}

/// <summary>
/// The two-argument form is a direct answer from the chat-completions endpoint; the backend fills
/// the rest.
/// </summary>
public sealed record ModelAnswer(
    string Text,
    TokenUsage Usage,
    string Model = "",
    bool FallbackUsed = false,
    string DirectFallbackReason = "",
    string Provider = "",
    int? RemainingRequests = null,
    string RequestId = "",
    string Transport = "direct",
    bool DirectFallbackUsed = false);

public sealed record GatewayUsage(
    string DeviceId,
    int RequestLimit,
    int UsedRequests,
    int RemainingRequests,
    bool IsActive,
    string EntitlementType,
    string SubscriptionStatus,
    string TariffSlug,
    string TariffName,
    string PeriodEndsAt,
    bool IsUnlimited);

public sealed record ReleaseInfo(
    string Platform,
    string Channel,
    string LatestVersion,
    string MinimumClientVersion,
    bool UpdateAvailable,
    string DownloadUrl,
    string ReleaseNotes,
    DateTimeOffset? PublishedAt);
