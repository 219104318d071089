namespace ScreenLensAI.Core;

public static class NoteExportService
{
    public static string NormalizeFormat(string format) =>
        string.Equals(format, ScreenAnalysisOutputFormat.Text, StringComparison.OrdinalIgnoreCase)
            ? ScreenAnalysisOutputFormat.Text
            : ScreenAnalysisOutputFormat.Markdown;

    /// <summary>
    /// "auto" saves notes without asking; anything else asks for approval first.
    /// </summary>
    public static string NormalizeSaveMode(string saveMode) =>
        string.Equals(saveMode, "auto", StringComparison.OrdinalIgnoreCase) ? "auto" : AppSettings.DefaultNoteSaveMode;
}
