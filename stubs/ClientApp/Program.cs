// Stand-in for the desktop AI apps that the tool configures, stops and restarts. One build is
// copied to each app's install path as <name>.exe and runs until it is stopped. Started as Claude
// it does what Claude does for the tool: when the applied gateway profile in Claude's
// configuration folder holds a plain inferenceGatewayApiKey, it stores the key sealed.
using System.Text;
using System.Text.Json.Nodes;

var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath!);
Console.WriteLine($"{name} stand-in started (pid {Environment.ProcessId})");
var library = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "configLibrary");
while (true)
{
    if (name.Equals("claude", StringComparison.OrdinalIgnoreCase))
        Seal();
    await Task.Delay(500);
}

void Seal()
{
    try
    {
        var applied = JsonNode.Parse(File.ReadAllText(Path.Combine(library, "_meta.json")))?["appliedId"]?.ToString();
        if (applied is null)
            return;
        var file = Path.Combine(library, applied + ".json");
        if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject profile
            || profile["inferenceGatewayApiKey"]?.ToString() is not { } key
            || key.StartsWith("__sealed__:", StringComparison.Ordinal))
            return;
        profile["inferenceGatewayApiKey"] = "__sealed__:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
        File.WriteAllText(file, profile.ToJsonString());
        Console.WriteLine($"sealed the key of profile {applied}");
    }
    catch (Exception error) when (error is IOException or System.Text.Json.JsonException)
    {
        // No profile yet, or one being written: look again on the next round.
    }
}
