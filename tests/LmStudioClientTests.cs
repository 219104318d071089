/*
 * Checks the local chat-completions client against a fake HTTP handler that records each request
 * with its body. The success case needs one POST to chat/completions under the configured base
 * URL. That POST must carry the model name, an instruction message first and a user message with
 * text and image parts. The answer comes back trimmed, with its token counts. The failure cases
 * check the exact InvalidOperationException text for a refused connection, an error status and
 * blank content.
 */
using System.Net;
using System.Text.Json;

namespace ScreenLensAI.Core.Tests;

public class LmStudioClientTests
{
    private static readonly AppSettings Settings =
        AppSettings.Default with { EndpointBaseUrl = "http://model.test/v1/", Model = "local-model" };

    private static ScreenAnalysisRequest Request(string mode = ScreenAnalysisMode.Answer) =>
        new([ScreenAnalysisMessage.User("What is this?", "data:image/png;base64,AAAA")], Settings, mode, "txt");

    [Fact]
    public async Task AnalyzePostsTheInstructionTextAndImageAndReturnsTheAnswerWithUsage()
    {
        var server = new FakeServer((_, _) => FakeServer.Json(
            """{"choices":[{"message":{"content":" A chart. "}}],"usage":{"prompt_tokens":5,"completion_tokens":2,"total_tokens":7}}"""));

        // Note mode is used so the instruction text can be checked for note-specific wording
        // below.
        var answer = await new LmStudioClient(server.Client).AnalyzeAsync(Request(ScreenAnalysisMode.Note), CancellationToken.None);

        // The reply " A chart. " must come back as "A chart.", and prompt, completion and total
        // tokens map to 5, 2 and 7 in that order.
        Assert.Equal(new ModelAnswer("A chart.", new TokenUsage(5, 2, 7)), answer);
        var (sent, body) = Assert.Single(server.Requests);
        // The base URL ends in "/", so appending gives .../v1/chat/completions with no doubled or
        // missing slash.
        Assert.Equal("http://model.test/v1/chat/completions", sent.RequestUri!.ToString());
        using var json = JsonDocument.Parse(body);
        Assert.Equal("local-model", json.RootElement.GetProperty("model").GetString());
        var messages = json.RootElement.GetProperty("messages");
        Assert.Contains("NOTE_TITLE", messages[0].GetProperty("content").GetString());
        Assert.Contains("plain text", messages[0].GetProperty("content").GetString());
        // The user content is an array: index 0 is the text part and index 1 is the image_url part
        // holding the data URL unchanged.
        var content = messages[1].GetProperty("content");
        Assert.Equal("What is this?", content[0].GetProperty("text").GetString());
        Assert.Equal("data:image/png;base64,AAAA", content[1].GetProperty("image_url").GetProperty("url").GetString());
    }

    [Fact]
    public async Task AnalyzeFailuresGiveTheClientsOwnMessages()
    {
        // The handler may throw instead of answering, so the helper only returns the message of
        // the InvalidOperationException the client raises.
        async Task<string> FailWith(Func<HttpRequestMessage, string, HttpResponseMessage> answer) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new LmStudioClient(new FakeServer(answer).Client).AnalyzeAsync(Request(), CancellationToken.None))).Message;

        Assert.Equal(
            "LM Studio is not available at http://model.test/v1/. Start the local server and load model local-model.",
            await FailWith((_, _) => throw new HttpRequestException("refused")));
        // The body "model not\n   loaded" must appear as "model not loaded", so line breaks and
        // runs of spaces collapse to one space.
        Assert.Equal(
            "LM Studio returned HTTP 500. model not loaded",
            await FailWith((_, _) => FakeServer.Json("model not\n   loaded", HttpStatusCode.InternalServerError)));
        // Content made only of spaces counts as no assistant message.
        Assert.Equal(
            "Model provider returned no assistant message.",
            await FailWith((_, _) => FakeServer.Json("""{"choices":[{"message":{"content":"  "}}]}""")));
    }
}
