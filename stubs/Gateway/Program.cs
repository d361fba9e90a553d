// Stand-in for an AI gateway: a local HTTPS service that speaks the three streaming protocols the
// tool checks (Anthropic Messages, OpenAI Responses, OpenAI-compatible Chat Completions).
// Options: --port, --key, --models (comma-separated), --cert and --certkey (PEM files).
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var key = settings["key"] ?? throw new ArgumentException("--key is required");
var models = (settings["models"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var certificate = X509Certificate2.CreateFromPemFile(settings["cert"]!, settings["certkey"]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, int.Parse(settings["port"] ?? "8443"), listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/v1/messages", (HttpContext context, JsonObject body) => Answer(context, body, "messages", reply => [
    new { type = "message_start", message = new { id = "msg_1", type = "message", role = "assistant", model = body["model"]?.ToString(), content = Array.Empty<object>() } },
    new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } },
    new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = reply } },
    new { type = "content_block_stop", index = 0 },
    new { type = "message_delta", delta = new { stop_reason = "end_turn" } },
    new { type = "message_stop" }
], named: true));
// Real OpenAI Responses streams carry more events between created and completed, such as output
// items and text done; this stub sends only one text delta.
app.MapPost("/v1/responses", (HttpContext context, JsonObject body) => Answer(context, body, "input", reply => [
    new { type = "response.created", response = new { id = "resp_1", status = "in_progress" } },
    new { type = "response.output_text.delta", delta = reply },
    new { type = "response.completed", response = new { id = "resp_1", status = "completed" } }
], named: true));
// OpenAI's Chat Completions stream ends its choices with a chunk carrying finish_reason; this stub
// sends a single chunk without one, then [DONE].
app.MapPost("/v1/chat/completions", (HttpContext context, JsonObject body) => Answer(context, body, "messages", reply => [
    new { id = "chat_1", @object = "chat.completion.chunk", choices = new[] { new { index = 0, delta = new { role = "assistant", content = reply } } } }
], named: false));
app.Run();

async Task Answer(HttpContext context, JsonObject body, string input, Func<string, object[]> events, bool named)
{
    var request = context.Request;
    var bearer = request.Headers.Authorization.ToString();
    if (bearer != "Bearer " + key && request.Headers["X-API-Key"].ToString() != key)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { error = new { type = "authentication_error", message = "invalid api key" } });
        return;
    }
    var model = body["model"]?.ToString();
    if (!models.Contains(model))
    {
        context.Response.StatusCode = 404;
        await context.Response.WriteAsJsonAsync(new { error = new { type = "not_found_error", message = $"model {model} is not served here" } });
        return;
    }
    context.Response.ContentType = "text/event-stream";
    // The reply repeats the last thing the caller said, so every answer comes from its request.
    var said = body[input] is JsonArray messages ? messages.LastOrDefault()?["content"]?.ToString() : body[input]?.ToString();
    foreach (var item in events($"{model}: {said}"))
    {
        var data = JsonSerializer.Serialize(item);
        var name = named ? $"event: {JsonNode.Parse(data)!["type"]}\n" : "";
        await context.Response.WriteAsync($"{name}data: {data}\n\n");
    }
    if (!named) await context.Response.WriteAsync("data: [DONE]\n\n");
}
