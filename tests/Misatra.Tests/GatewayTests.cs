using System.Net;
using System.Text;

namespace Misatra.Tests;

public class GatewayTests
{
    /// <summary>
    /// Answers every request with one stream and keeps the request for the test to read.
    /// </summary>
    sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = await request.Content!.ReadAsStringAsync();
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "text/event-stream") };
        }
    }

    static async Task<Reply> Verify(Client client, string stream, HttpStatusCode status = HttpStatusCode.OK, bool apiKeyHeader = false)
    {
        var model = new Model(client == Client.Claude ? "claude-sonnet" : "m1", "");
        var gateway = new Gateway("https://gw.example/v1", "k-1", apiKeyHeader, [model], client);
        var reply = new Reply(status, stream);
        using var http = new HttpClient(reply);
        await gateway.VerifyAsync(client, model, http, CancellationToken.None);
        return reply;
    }

    [Fact]
    public async Task OpenCodeCheckPostsChatCompletionsAndPassesOnDone()
    {
        var reply = await Verify(Client.OpenCode, "data: {\"choices\":[]}\n\ndata: [DONE]\n");
        Assert.Equal("https://gw.example/v1/chat/completions", reply.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer k-1", reply.Request.Headers.Authorization!.ToString());
        Assert.Contains("\"messages\"", reply.Body);
    }
}
