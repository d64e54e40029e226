/*
 * Test stand-in for the network: an HttpMessageHandler that answers every request with the given
 * function (which may also throw, as a failing connection does) and records each request with its
 * body. Client() wraps it in an HttpClient for the services under test.
 */
using System.Net;
using System.Text;

namespace BraviVio.Core.Tests;

internal sealed class FakeHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

    public FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    public List<HttpRequestMessage> Requests { get; } = new();
    /// <summary>The request bodies as text, in the order of Requests (null without a body).</summary>
    public List<string?> Bodies { get; } = new();

    public HttpClient Client() => new(this);

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Bytes(byte[] data)
        => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(ct));
        return _answer(request);
    }
}
