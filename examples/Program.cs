// Example: asks one question about one image, through the backend when the settings'
// AiTransportMode is "backend", else straight to the chat-completions endpoint.
// Usage: dotnet run --project examples -- <settings.json> ["question"]
using ScreenLensAI.Core;

// A 1x1 PNG in place of a marked screen area.
const string ImageDataUrl =
    "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

var settingsPath = Path.GetFullPath(args[0]);
var settings = SettingsStore.Load(settingsPath);
var question = args.Length > 1 ? args[1] : "What is on this screen?";

using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds) };
var tokenStore = new FileTokenStore(Path.GetDirectoryName(settingsPath)!);
var request = new ScreenAnalysisRequest([ScreenAnalysisMessage.User(question, ImageDataUrl)], settings);

var answer = settings.AiTransportMode == "backend"
    ? await new ScreenLensGatewayClient(httpClient, tokenStore, tokenStore, new ScreenLensAuthClient(httpClient))
        .AnalyzeAsync(request, settings, CancellationToken.None)
    : await new LmStudioClient(httpClient).AnalyzeAsync(request, CancellationToken.None);

Console.WriteLine(answer.Text);
Console.WriteLine($"Tokens: {answer.Usage.PromptTokens} prompt, {answer.Usage.CompletionTokens} completion, {answer.Usage.TotalTokens} total ({answer.Transport})");
if (answer.RemainingRequests is { } remaining)
{
    Console.WriteLine($"Requests left: {remaining}");
}
