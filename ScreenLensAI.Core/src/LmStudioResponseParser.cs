/*
 * Reads an OpenAI-style chat-completion response and returns the trimmed content of the first
 * choice's message, along with token counts. A missing choice, a missing or non-string content, or
 * whitespace-only content all raise the same InvalidOperationException. Usage figures fall back to
 * zero, or to TokenUsage.Empty, when they are absent.
 */
using System.Text.Json;

namespace ScreenLensAI.Core;

public static class LmStudioResponseParser
{
    public static ModelAnswer Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // GetArrayLength throws InvalidOperationException if "choices" exists but is not an array.
        if (!root.TryGetProperty("choices", out var choices) ||
            choices.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("Model provider returned no assistant message.");
        }

        // Any further choices are ignored.
        var firstChoice = choices[0];
        if (!firstChoice.TryGetProperty("message", out var message) ||
            !message.TryGetProperty("content", out var content) ||
            content.ValueKind != JsonValueKind.String)
        {
            throw new InvalidOperationException("Model provider returned no assistant message.");
        }

        var answerText = content.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(answerText))
        {
            throw new InvalidOperationException("Model provider returned no assistant message.");
        }

        return new ModelAnswer(answerText, ParseUsage(root));
    }

    private static TokenUsage ParseUsage(JsonElement root)
    {
        // With no usage object the result is TokenUsage.Empty; a partial object gives 0 for each
        // missing count.
        if (!root.TryGetProperty("usage", out var usage))
        {
            return TokenUsage.Empty;
        }

        return new TokenUsage(
            PromptTokens: GetInt(usage, "prompt_tokens"),
            CompletionTokens: GetInt(usage, "completion_tokens"),
            TotalTokens: GetInt(usage, "total_tokens"));
    }

    private static int GetInt(JsonElement element, string propertyName)
    {
        // A count sent as a string, such as "prompt_tokens": "12", also yields 0.
        if (!element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        // A fractional or out-of-range number makes GetInt32 throw instead of returning 0.
        return value.GetInt32();
    }
}
