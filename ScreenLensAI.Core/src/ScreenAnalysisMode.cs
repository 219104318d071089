namespace ScreenLensAI.Core;

/// <summary>
/// Supported outcomes for one ScreenLensAI analysis request.
/// </summary>
public static class ScreenAnalysisMode
{
    /// <summary>
    /// Normal answer for the current task.
    /// </summary>
    public const string Answer = "answer";

    /// <summary>
    /// Learning note.
    /// </summary>
    public const string Note = "note";
}

/// <summary>
/// Supported document formats for exported note summaries.
/// </summary>
public static class ScreenAnalysisOutputFormat
{
    /// <summary>
    /// Markdown note.
    /// </summary>
    public const string Markdown = "md";

    /// <summary>
    /// Plain text note.
    /// </summary>
    public const string Text = "txt";
}
