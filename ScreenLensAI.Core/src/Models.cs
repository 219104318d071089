/*
 * Immutable records for a screen analysis request: role-tagged conversation messages with optional
 * image data URLs, plus settings and defaulted mode and output format.
 */
namespace ScreenLensAI.Core;

public sealed record ScreenAnalysisRequest(
    IReadOnlyList<ScreenAnalysisMessage> Messages,
    AppSettings Settings,
    string Mode = "answer",
    string OutputFormat = "md");

public sealed record ScreenAnalysisMessage(
    string Role,
    string Text,
    IReadOnlyList<string> ImageDataUrls)
{
    public static ScreenAnalysisMessage User(string text, params string[] imageDataUrls) =>
        new("user", text, imageDataUrls);

    /// <summary>
    /// Assistant messages get an empty image list rather than null.
    /// </summary>
    public static ScreenAnalysisMessage Assistant(string text) =>
        new("assistant", text, Array.Empty<string>());
}
