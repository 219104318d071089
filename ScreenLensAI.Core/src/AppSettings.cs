/*
 * Holds the application's configuration as an immutable record whose properties start from the
 * public default constants. Callers change values by copying with `with` expressions rather than
 * by mutation. The chat-completions address is not stored; it is derived from EndpointBaseUrl each
 * time it is read.
 */
namespace ScreenLensAI.Core;

public sealed record AppSettings
{
    public const string DefaultAppName = "ScreenLens AI";
    public const string DefaultEndpointBaseUrl = "https://api.aitunnel.ru/v1";
    public const string DefaultBackendBaseUrl = "https://api.backend.example";
    public const string DefaultAiTransportMode = "backend";
    public const string DefaultModel = "gpt-5.4-nano";
    public const string DefaultFallbackModel = "gemini-3.1-flash-lite";
    public const string DefaultHotkey = "Shift+F12";
    public const string DefaultNoteExportHotkey = "Shift+F11";
    public const string DefaultThemeMode = "system";
    public const string DefaultNoteExportFormat = "md";
    public const string DefaultNoteSaveMode = "approval";
    public const string DefaultNoteFileNameTemplate = "{title}";
    public const int DefaultTimeoutSeconds = 120;
    public const double DefaultTemperature = 0.2;
    public const bool DefaultEnableDirectFallback = false;
    /// <summary>
    /// Shared instance made by the parameterless constructor, so every property holds its
    /// initializer value; its init-only properties cannot be altered, only copied.
    /// </summary>
    public static AppSettings Default { get; } = new();

    /// <summary>
    /// A new Uri is built on every access. Trailing slashes are trimmed first, so a base of "/v1/"
    /// gives "/v1/chat/completions" rather than a doubled slash. Throws UriFormatException if the
    /// base is not an absolute URI.
    /// </summary>
    public Uri ChatCompletionsUrl =>
        new(EndpointBaseUrl.TrimEnd('/') + "/chat/completions");

    public string AppName { get; init; } = DefaultAppName;
    public string EndpointBaseUrl { get; init; } = DefaultEndpointBaseUrl;
    public string BackendBaseUrl { get; init; } = DefaultBackendBaseUrl;
    public string AiTransportMode { get; init; } = DefaultAiTransportMode;
    public bool EnableDirectFallback { get; init; } = DefaultEnableDirectFallback;
    public string Model { get; init; } = DefaultModel;
    public string FallbackModel { get; init; } = DefaultFallbackModel;
    public string Hotkey { get; init; } = DefaultHotkey;
    public string ThemeMode { get; init; } = DefaultThemeMode;
    /// <summary>
    /// Has no initializer, so it starts false, like the consent flag below.
    /// </summary>
    public bool NoteExportEnabled { get; init; }
    public string NoteExportHotkey { get; init; } = DefaultNoteExportHotkey;
    public string NoteExportDirectory { get; init; } = "";
    public string NoteExportFormat { get; init; } = DefaultNoteExportFormat;
    public string NoteFileNameTemplate { get; init; } = DefaultNoteFileNameTemplate;
    public string NoteSaveMode { get; init; } = DefaultNoteSaveMode;
    public bool CloudProcessingConsentAccepted { get; init; }
    public int TimeoutSeconds { get; init; } = DefaultTimeoutSeconds;
    public double Temperature { get; init; } = DefaultTemperature;
    public DateTimeOffset? LastUpdateCheckUtc { get; init; }
    public string LastSeenUpdateVersion { get; init; } = "";
}
