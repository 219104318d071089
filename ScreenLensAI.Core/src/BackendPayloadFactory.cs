/*
 * Turns a ScreenAnalysisRequest into a JSON string. Create rejects empty message lists, maps mode
 * and output format onto two fixed values each, and builds each message through CreateMessage.
 * CreateMessage checks role and text and gets its content parts from CreateContent.
 */
using System.Text.Json;

namespace ScreenLensAI.Core;

public static class BackendPayloadFactory
{
    public static string Create(ScreenAnalysisRequest request)
    {
        if (request.Messages.Count == 0)
        {
            throw new ArgumentException("At least one message is required.", nameof(request));
        }

        // Anonymous-type property names become the JSON keys exactly as written, e.g.
        // "outputFormat".
        var payload = new
        {
            mode = NormalizeMode(request.Mode),
            outputFormat = NormalizeOutputFormat(request.OutputFormat),
            messages = request.Messages.Select(CreateMessage).ToArray()
        };

        return JsonSerializer.Serialize(payload);
    }

    private static object CreateMessage(ScreenAnalysisMessage message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Role);
        ArgumentException.ThrowIfNullOrWhiteSpace(message.Text);

        // Matching is case-sensitive, so "User" is rejected.
        var role = message.Role switch
        {
            "user" => "user",
            "assistant" => "assistant",
            _ => throw new ArgumentException($"Unsupported message role '{message.Role}'.")
        };

        return new
        {
            role,
            content = CreateContent(message).ToArray()
        };
    }

    /// <summary>
    /// Iterator body runs only when CreateMessage calls ToArray, so a blank image URL throws there.
    /// </summary>
    private static IEnumerable<object> CreateContent(ScreenAnalysisMessage message)
    {
        yield return new
        {
            type = "text",
            text = message.Text
        };

        // Images on assistant messages are dropped silently, not rejected.
        if (message.Role != "user")
        {
            yield break;
        }

        foreach (var imageDataUrl in message.ImageDataUrls)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(imageDataUrl);
            yield return new
            {
                type = "image_url",
                image_url = new
                {
                    url = imageDataUrl
                }
            };
        }
    }

    private static string NormalizeMode(string mode)
    {
        // Any value other than "note" in any casing, null included, becomes "answer".
        return string.Equals(mode, "note", StringComparison.OrdinalIgnoreCase) ? "note" : "answer";
    }

    private static string NormalizeOutputFormat(string outputFormat)
    {
        // "TXT" becomes "txt"; everything else becomes "md".
        return string.Equals(outputFormat, "txt", StringComparison.OrdinalIgnoreCase) ? "txt" : "md";
    }
}
