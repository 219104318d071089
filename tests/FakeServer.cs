using System.Net;
using System.Text;

namespace ScreenLensAI.Core.Tests;

/// <summary>
/// Records each request with its body and answers it as the backend or model server would.
/// </summary>
internal sealed class FakeServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    /// <summary>
    /// Each read gives a new HttpClient on this one handler, so requests from every client land in
    /// the same list.
    /// </summary>
    public HttpClient Client => new(this);

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// A fresh GUID folder per call keeps token files from different tests apart.
    /// </summary>
    public static string TempFolder() => Path.Combine(Path.GetTempPath(), "screenlens-tests", Guid.NewGuid().ToString("N"));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read once here so that both the answer function and later assertions can see
        // it.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return answer(request, body);
    }
}
