/*
 * Checks settings persistence. A missing file yields the shared Default instance, and Save writes
 * camelCase JSON that Load reads back as an equal record. Load also replaces listed legacy values
 * with defaults and normalises the note format and save mode.
 */
namespace ScreenLensAI.Core.Tests;

public class SettingsStoreTests
{
    private readonly string path = Path.Combine(FakeServer.TempFolder(), "settings.json");

    [Fact]
    public void LoadGivesDefaultsWithoutAFileAndReadsBackWhatSaveWroteAsCamelCase()
    {
        // Assert.Same requires the very Default instance, not just an equal copy.
        Assert.Same(AppSettings.Default, SettingsStore.Load(path));

        var saved = AppSettings.Default with { Model = "local-model", NoteSaveMode = "auto", TimeoutSeconds = 30 };
        SettingsStore.Save(path, saved);

        // The check relies on camelCase names and the ": " spacing of indented output.
        Assert.Contains("\"noteSaveMode\": \"auto\"", File.ReadAllText(path));
        Assert.Equal(saved, SettingsStore.Load(path));
    }

    [Fact]
    public void LoadMigratesLegacyValuesAndNormalisesNoteSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """
            {"endpointBaseUrl": "http://127.0.0.1:1234/v1", "backendBaseUrl": "http://203.0.113.10",
             "model": "google/gemma-4-e4b", "fallbackModel": "gpt-5.4-nano", "noteExportHotkey": " ",
             "noteFileNameTemplate": "{DATE}-{time}-{title}-{source}", "noteExportFormat": "TXT", "noteSaveMode": "always"}
            """);

        var migrated = SettingsStore.Load(path);

        // Every legacy value here, including the blank hotkey, reverts to its default. Only "TXT"
        // survives, lowercased to "txt".
        Assert.Equal(AppSettings.Default with { NoteExportFormat = "txt" }, migrated);

        File.WriteAllText(path, """
            {"endpointBaseUrl": "http://127.0.0.1:1234/", "model": "my-model", "fallbackModel": "other",
             "noteFileNameTemplate": "{date}", "noteExportFormat": "docx", "noteSaveMode": "AUTO"}
            """);

        var kept = SettingsStore.Load(path);

        // Custom values are kept as written. The unsupported "docx" falls back to the default
        // format, and "AUTO" is lowercased to "auto".
        Assert.Equal(
            AppSettings.Default with
            {
                EndpointBaseUrl = "http://127.0.0.1:1234/",
                Model = "my-model",
                FallbackModel = "other",
                NoteFileNameTemplate = "{date}",
                NoteSaveMode = "auto"
            },
            kept);
    }
}
