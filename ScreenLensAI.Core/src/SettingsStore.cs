/*
 * Persists AppSettings as indented camelCase JSON at a path the caller chooses and upgrades
 * outdated stored values when loading. Load returns the defaults when the file is absent or holds
 * JSON null. Otherwise it sends the deserialized record through MigrateLegacyDefaults, which
 * replaces known old endpoint, backend and model values, fills blank fields, and normalizes the
 * note export settings through NoteExportService. Save writes the record exactly as given, so
 * migrated values reach disk only after a later Save.
 */
using System.Text.Json;

namespace ScreenLensAI.Core;

/// <summary>
/// Loads and saves application settings as a private JSON file.
/// </summary>
public static class SettingsStore
{
    /// <summary>
    /// Load and Save share one options instance, so a property such as EndpointBaseUrl is always
    /// written and read as "endpointBaseUrl".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Loads settings from disk or returns defaults when the file does not exist.
    /// </summary>
    public static AppSettings Load(string path)
    {
        if (!File.Exists(path))
        {
            // The defaults are returned without going through the migration step.
            return AppSettings.Default;
        }

        var json = File.ReadAllText(path);
        // JSON null gives the defaults; malformed JSON throws JsonException, which is not caught
        // here.
        var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? AppSettings.Default;
        return MigrateLegacyDefaults(settings);
    }

    /// <summary>
    /// Saves settings to disk as indented JSON.
    /// </summary>
    public static void Save(string path, AppSettings settings)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // A bare file name has no directory part, so creation is skipped and the file lands in
            // the working directory.
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // Replaces the whole file on every save.
        File.WriteAllText(path, json);
    }

    private static AppSettings MigrateLegacyDefaults(AppSettings settings)
    {
        // Each step builds a new record from the previous one with 'with', so later checks see
        // values replaced by earlier ones.
        if (settings.EndpointBaseUrl == "http://127.0.0.1:1234" ||
            settings.EndpointBaseUrl == "http://127.0.0.1:1234/v1")
        {
            settings = settings with { EndpointBaseUrl = "https://api.aitunnel.ru/v1" };
        }

        if (settings.BackendBaseUrl == "http://203.0.113.10" ||
            settings.BackendBaseUrl == "https://203.0.113.10")
        {
            settings = settings with { BackendBaseUrl = "https://api.backend.example" };
        }

        if (settings.Model == "google/gemma-4-e4b" ||
            settings.Model == "qwen3.5-flash-02-23")
        {
            settings = settings with { Model = "gpt-5.4-nano" };
        }

        // This runs after the model migration, so the equality check compares against the updated
        // primary model.
        if (string.IsNullOrWhiteSpace(settings.FallbackModel) ||
            settings.FallbackModel == settings.Model ||
            settings.FallbackModel == "google/gemma-4-e4b" ||
            settings.FallbackModel == "qwen3.5-flash-02-23" ||
            (settings.FallbackModel == "gpt-5.4-nano" && settings.Model == "gpt-5.4-nano"))
        {
            settings = settings with { FallbackModel = "gemini-3.1-flash-lite" };
        }

        if (string.IsNullOrWhiteSpace(settings.NoteExportHotkey))
        {
            settings = settings with { NoteExportHotkey = "Shift+F11" };
        }

        var noteFileNameTemplate = settings.NoteFileNameTemplate;
        // The old default template is matched case-insensitively and reset to "{title}", just like
        // a blank one.
        if (string.IsNullOrWhiteSpace(noteFileNameTemplate) ||
            string.Equals(noteFileNameTemplate, "{date}-{time}-{title}-{source}", StringComparison.OrdinalIgnoreCase))
        {
            noteFileNameTemplate = "{title}";
        }

        // Export format and save mode always go through the normalizers, even when nothing else
        // changed.
        return settings with
        {
            NoteExportFormat = NoteExportService.NormalizeFormat(settings.NoteExportFormat),
            NoteSaveMode = NoteExportService.NormalizeSaveMode(settings.NoteSaveMode),
            NoteFileNameTemplate = noteFileNameTemplate
        };
    }
}
