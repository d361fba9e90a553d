/*
 * Tests Gateway's input checks and its VerifyAsync probe with no network. Reply is the
 * HttpMessageHandler behind the HttpClient, so it captures the request and body VerifyAsync sends
 * and answers with a fixed status and server-sent-event stream. Passing tests read the captured
 * URI and headers. Failing ones expect SetupException when the status or stream shows no success.
 * The constructor cases show how the address, key and model ids are trimmed, cut to a service root
 * or refused.
 */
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
        /// <summary>
        /// Only the last request this handler saw is kept. Each Verify call builds a new Reply.
        /// </summary>
        public HttpRequestMessage? Request;
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // The content is read here so its JSON can still be asserted after VerifyAsync
            // returns.
            Body = await request.Content!.ReadAsStringAsync();
            // Every reply, error statuses included, is labelled text/event-stream.
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "text/event-stream") };
        }
    }

    static async Task<Reply> Verify(Client client, string stream, HttpStatusCode status = HttpStatusCode.OK, bool apiKeyHeader = false)
    {
        // Claude needs a Claude-looking model id, because "gpt-5" is refused for Claude further
        // down.
        var model = new Model(client == Client.Claude ? "claude-sonnet" : "m1", "");
        // The address ends in /v1, which the constructor strips, so the expected URLs are the root
        // plus /v1/....
        var gateway = new Gateway("https://gw.example/v1", "k-1", apiKeyHeader, [model], client);
        var reply = new Reply(status, stream);
        using var http = new HttpClient(reply);
        // CancellationToken.None means the check here never times out.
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

    [Fact]
    public async Task ClaudeCheckSendsBothKeyHeadersAndPassesOnMessageStop()
    {
        // With apiKeyHeader false, Claude still gets both X-API-Key and the Bearer header. The
        // content-type assertion expects no charset parameter.
        var reply = await Verify(Client.Claude, "event: message_start\ndata: {\"type\":\"message_start\"}\n\ndata: {\"type\":\"message_stop\"}\n");
        Assert.Equal("https://gw.example/v1/messages", reply.Request!.RequestUri!.ToString());
        Assert.Equal("k-1", Assert.Single(reply.Request.Headers.GetValues("X-API-Key")));
        Assert.Equal("Bearer k-1", reply.Request.Headers.Authorization!.ToString());
        Assert.Equal("2023-06-01", Assert.Single(reply.Request.Headers.GetValues("anthropic-version")));
        Assert.NotEmpty(reply.Request.Headers.UserAgent);
        Assert.Equal("application/json", reply.Request.Content!.Headers.ContentType!.ToString());
    }

    [Fact]
    public async Task CodexCheckPostsResponsesAndPassesOnCompletedOrTheTokenCap()
    {
        // With apiKeyHeader true only X-API-Key is sent and Authorization stays null.
        var reply = await Verify(Client.Codex, "data: {\"type\":\"response.completed\"}\n", apiKeyHeader: true);
        Assert.Equal("https://gw.example/v1/responses", reply.Request!.RequestUri!.ToString());
        Assert.Equal("k-1", Assert.Single(reply.Request.Headers.GetValues("X-API-Key")));
        Assert.Null(reply.Request.Headers.Authorization);
        // An incomplete response cut off by max_output_tokens counts as success; this call passes
        // by not throwing.
        await Verify(Client.Codex, "data: {\"type\":\"response.incomplete\",\"response\":{\"incomplete_details\":{\"reason\":\"max_output_tokens\"}}}\n");
    }

    /// <summary>
    /// The failing rows, in order: a 401 status, an error object in a chunk despite [DONE], an
    /// event named error before message_stop, a Claude stream with [DONE] but no message_stop, a
    /// content_filter cutoff followed by completed, and a WorkBuddy stream that never ends with
    /// [DONE].
    /// </summary>
    [Theory]
    [InlineData(Client.OpenCode, "data: {\"choices\":[]}\n", HttpStatusCode.Unauthorized)]
    [InlineData(Client.Hermes, "data: {\"error\":{\"message\":\"no\"}}\ndata: [DONE]\n", HttpStatusCode.OK)]
    [InlineData(Client.Claude, "event: error\ndata: {\"type\":\"message_stop\"}\n", HttpStatusCode.OK)]
    [InlineData(Client.Claude, "data: [DONE]\n", HttpStatusCode.OK)]
    [InlineData(Client.Codex, "data: {\"type\":\"response.incomplete\",\"response\":{\"incomplete_details\":{\"reason\":\"content_filter\"}}}\ndata: {\"type\":\"response.completed\"}\n", HttpStatusCode.OK)]
    [InlineData(Client.WorkBuddy, "data: {\"choices\":[]}\n", HttpStatusCode.OK)]
    public async Task CheckFailsOnAnErrorStatusAnErrorEventOrAStreamWithoutSuccess(Client client, string stream, HttpStatusCode status)
    {
        await Assert.ThrowsAsync<SetupException>(() => Verify(client, stream, status));
    }

    [Fact]
    public void AddressIsNormalisedToTheServiceRoot()
    {
        Model[] models = [new("m1", "")];
        // The padded address with /api/v1/chat/completions/ is trimmed, loses its trailing slash
        // and protocol path, and keeps /api. The /v1/messages path is stripped here even for
        // OpenCode.
        Assert.Equal("https://gw.example/api", new Gateway(" https://gw.example/api/v1/chat/completions/ ", "k", false, models, Client.OpenCode).BaseUrl);
        Assert.Equal("https://gw.example", new Gateway("https://gw.example/v1/messages", "k", false, models, Client.OpenCode).BaseUrl);
        // DeepSeek's Codex contract targets the root, which also serves responses.
        var deepSeek = new Gateway("https://api.deepseek.com/responses", "k", false, models, Client.Codex);
        // For Codex, an address ending in /responses gives the bare root as ResponsesUrl. For
        // OpenCode the same address keeps /responses in BaseUrl.
        Assert.Equal("https://api.deepseek.com", deepSeek.ResponsesUrl);
        Assert.Equal("https://api.deepseek.com/responses", new Gateway("https://api.deepseek.com/responses", "k", false, models, Client.OpenCode).BaseUrl);
        // Spaces and line breaks are trimmed from the key and the ids, so " m1\r\n" becomes "m1".
        Assert.Equal("m1", new Gateway("https://gw.example", " k\n", false, [new(" m1\r\n", "")], Client.OpenCode).Models[0].Id);
    }

    /// <summary>
    /// Refused, in order: plain http, user info, a query, a fragment, no scheme, an empty key, a
    /// key with a space, a non-ASCII key, no models, a blank id, an id with a space, a duplicate
    /// id, a non-Claude id for Claude, and the API-key header for WorkBuddy.
    /// </summary>
    [Theory]
    [InlineData("http://gw.example", "k", "m1", Client.OpenCode, false)]
    [InlineData("https://user@gw.example", "k", "m1", Client.OpenCode, false)]
    [InlineData("https://gw.example?a=1", "k", "m1", Client.OpenCode, false)]
    [InlineData("https://gw.example#top", "k", "m1", Client.OpenCode, false)]
    [InlineData("gw.example", "k", "m1", Client.OpenCode, false)]
    [InlineData("https://gw.example", "", "m1", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k 1", "m1", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k\u00e9", "m1", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k", "", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k", "m1, ", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k", "m 1", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k", "m1,m1", Client.OpenCode, false)]
    [InlineData("https://gw.example", "k", "gpt-5", Client.Claude, false)]
    [InlineData("https://gw.example", "k", "m1", Client.WorkBuddy, true)]
    public void GatewayRefusesBadInput(string address, string key, string ids, Client client, bool apiKeyHeader)
    {
        // An empty string gives no models rather than one blank model, while "m1, " gives "m1" and
        // an id that is empty once trimmed.
        Model[] models = ids.Length == 0 ? [] : ids.Split(',').Select(id => new Model(id, "")).ToArray();
        Assert.Throws<SetupException>(() => new Gateway(address, key, apiKeyHeader, models, client));
    }

    [Fact]
    public void ClaudeModelWordsIgnoreCase()
    {
        // Both ids are kept: upper-case "OPUS" matches, and so does an "anthropic/" prefix.
        Assert.Equal(2, new Gateway("https://gw.example", "k", false, [new("Vendor-OPUS-4", ""), new("anthropic/x", "")], Client.Claude).Models.Count);
    }
}
