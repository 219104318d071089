/*
 * Sends one screen-analysis request to the LM Studio chat-completions URL taken from the request
 * settings, with a JSON body built by LmStudioPayloadFactory. Transport failures become an
 * InvalidOperationException that names the endpoint and model, and a non-success status becomes
 * one that carries the HTTP code and part of the response body. Successful bodies are handed to
 * LmStudioResponseParser.
 */
using System.Net.Http;
using System.Text;

namespace ScreenLensAI.Core;

public sealed class LmStudioClient
{
    private readonly HttpClient httpClient;

    public LmStudioClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<ModelAnswer> AnalyzeAsync(ScreenAnalysisRequest request, CancellationToken cancellationToken)
    {
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, request.Settings.ChatCompletionsUrl)
        {
            Content = new StringContent(
                LmStudioPayloadFactory.Create(request, request.Settings.Model),
                Encoding.UTF8,
                "application/json")
        };

        HttpResponseMessage response;
        // Only HttpRequestException is wrapped, so cancellation exceptions reach the caller
        // unchanged.
        try
        {
            response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw CreateUnavailableException(request.Settings, ex);
        }

        using (response)
        {
            // The body is read before the status check so that error replies can quote the
            // server's own text.
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"LM Studio returned HTTP {(int)response.StatusCode}. {TrimForDisplay(content)}");
            }

            return LmStudioResponseParser.Parse(content);
        }
    }

    private static InvalidOperationException CreateUnavailableException(AppSettings settings, Exception inner)
    {
        return new InvalidOperationException(
            $"LM Studio is not available at {settings.EndpointBaseUrl}. Start the local server and load model {settings.Model}.",
            inner);
    }

    private static string TrimForDisplay(string text)
    {
        // Splitting on an empty separator array splits on any whitespace, so "bad\n\n  model"
        // becomes "bad model". The result is then cut to 240 characters plus "...", at most 243 in
        // total.
        var normalized = string.Join(" ", text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= 240 ? normalized : normalized[..240] + "...";
    }
}
