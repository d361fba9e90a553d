/*
 * Runs ConfigurationFiles against real files in a new temporary folder. xUnit builds a fresh class
 * instance for each test and disposes it afterwards, so every test starts with an empty folder.
 * Each test prepares a change, either an apply from a Gateway or a restore from null, commits it,
 * and compares Snapshot results taken before and after. A restore must return every original byte
 * and remove every file the apply added, the receipt and any catalog included.
 */
using System.Text;
using System.Text.Json;

namespace Misatra.Tests;

public sealed class ConfigurationTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so concurrent runs never share a folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "misatra-" + Guid.NewGuid().ToString("N"));

    public ConfigurationTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    static Gateway Settings(Client client, string key = "k-1") =>
        new("https://gw.example", key, false, [new Model("claude-m1", "")], client);

    /// <summary>
    /// Protect and Unprotect pass the bytes through unchanged, so the receipt needs no Windows user
    /// key.
    /// </summary>
    ConfigurationFiles Files(string name) => new(Path.Combine(folder, name), data => data, data => data);

    /// <summary>
    /// Parent folders are created first, so nested names such as
    /// "Claude/claude_desktop_config.json" work.
    /// </summary>
    string Write(string name, string text)
    {
        var file = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>Every file below the folder with its bytes, the receipt included.</summary>
    Dictionary<string, byte[]> Snapshot() => Directory
        .EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .ToDictionary(file => file, File.ReadAllBytes);

    /// <summary>
    /// Path is what ConfigurationFiles receives (for Claude, a folder). Written is the file that is
    /// searched for expected, and legacy goes to Prepare. Non-legacy OpenCode is expected to write
    /// "model-1", while legacy keeps the raw id claude-m1.
    /// </summary>
    [Theory]
    [InlineData(Client.Claude, "Claude", "Claude/configLibrary/1be8c9c6-da90-41e3-aef8-49c1ee88640d.json", "\"inferenceGatewayApiKey\": \"k-1\"", false)]
    [InlineData(Client.Codex, "config.toml", "config.toml", "experimental_bearer_token = \"k-1\"", false)]
    [InlineData(Client.OpenCode, "opencode.json", "opencode.json", "\"model\": \"misatra-desktop/model-1\"", false)]
    [InlineData(Client.OpenCode, "opencode.json", "opencode.json", "\"model\": \"misatra-desktop/claude-m1\"", true)]
    [InlineData(Client.OpenClaw, "openclaw.json", "openclaw.json", "\"primary\": \"misatra-desktop/claude-m1\"", false)]
    [InlineData(Client.WorkBuddy, "models.json", "models.json", "\"url\": \"https://gw.example/v1/chat/completions\"", false)]
    [InlineData(Client.Hermes, "config.yaml", "config.yaml", "base_url: \"https://gw.example/v1\"", false)]
    public void ApplyWritesTheGatewayAndRestoreBringsTheOriginalsBack(Client client, string path, string written, string expected, bool legacy)
    {
        // Each app starts with a file of the user's own, in the form its writer gives it back; the
        // rest of its files do not exist yet.
        if (client == Client.Claude) Write("Claude/claude_desktop_config.json", "{\"mcpServers\": {}}");
        else if (client == Client.Codex) Write(path, "model = \"gpt-5\"\n");
        else if (client == Client.WorkBuddy) Write(path, JsonSerializer.Serialize(new[] { new { id = "mine", name = "own" } }, new JsonSerializerOptions { WriteIndented = true }));
        else if (client == Client.Hermes) Write(path, "model: old\nother: 1\n...\n");
        else Write(path, "{\"theme\": \"dark\", \"model\": \"own/model\"}");
        // This snapshot is the reference that the restore must reproduce byte for byte.
        var before = Snapshot();

        Files(path).Prepare(client, Settings(client), legacy).Commit();
        Assert.Contains(expected, File.ReadAllText(Path.Combine(folder, written)));
        // Codex also gets misatra-model-catalog.json beside config.toml, and the key comparison
        // below requires restore to delete it.
        if (client == Client.Codex) Assert.Contains("\"input_modalities\":[\"text\",\"image\"]", File.ReadAllText(Path.Combine(folder, "misatra-model-catalog.json")));

        Files(path).Prepare(client, null).Commit();
        var after = Snapshot();
        Assert.Equal(before.Keys.OrderBy(name => name), after.Keys.OrderBy(name => name));
        // The message shows the restored text, so a failed byte comparison prints what was left.
        foreach (var file in before) Assert.True(file.Value.SequenceEqual(after[file.Key]), Encoding.UTF8.GetString(after[file.Key]));
    }

    [Fact]
    public void SecondApplyKeepsTheFirstOriginals()
    {
        var file = Write("opencode.json", "{\"model\": \"own/model\"}");
        var original = File.ReadAllBytes(file);
        Files("opencode.json").Prepare(Client.OpenCode, Settings(Client.OpenCode)).Commit();
        // The second apply uses key k-2. Restore must still return the bytes from before the first
        // apply, not the file that apply wrote.
        Files("opencode.json").Prepare(Client.OpenCode, Settings(Client.OpenCode, "k-2")).Commit();
        Assert.Contains("k-2", File.ReadAllText(file));
        Files("opencode.json").Prepare(Client.OpenCode, null).Commit();
        Assert.Equal(original, File.ReadAllBytes(file));
    }

    [Fact]
    public void ReceiptRules()
    {
        // Restore is refused once Hermes's connection was edited after the apply.
        var hermes = Write("config.yaml", "model: old\n");
        Files("config.yaml").Prepare(Client.Hermes, Settings(Client.Hermes)).Commit();
        // Changing the key written by the apply counts as an edit, so the following restore must
        // throw at Prepare.
        File.WriteAllText(hermes, File.ReadAllText(hermes).Replace("k-1", "k-edited"));
        Assert.Throws<SetupException>(() => Files("config.yaml").Prepare(Client.Hermes, null));

        // A one-file receipt cannot be mapped onto Codex's two files.
        Files("config.toml").Prepare(Client.OpenCode, Settings(Client.OpenCode)).Commit();
        Assert.Throws<SetupException>(() => Files("config.toml").Prepare(Client.Codex, null));

        // The test expects a WorkBuddy apply against workbuddy.json, which nothing here creates,
        // to be refused at Prepare with earlier steps' files still present.
        Assert.Throws<SetupException>(() => Files("workbuddy.json").Prepare(Client.WorkBuddy, Settings(Client.WorkBuddy)));
    }

    [Fact]
    public void CommitWritesNothingWhenAFileChangedAfterPrepare()
    {
        var file = Write("openclaw.json", "{}");
        var change = Files("openclaw.json").Prepare(Client.OpenClaw, Settings(Client.OpenClaw));
        // The edit lands between Prepare and Commit. Commit must then throw, add no file and leave
        // the edit in place.
        File.WriteAllText(file, "{\"edited\": true}");
        var before = Snapshot();
        Assert.Throws<SetupException>(change.Commit);
        Assert.Equal(before.Keys, Snapshot().Keys);
        Assert.Equal("{\"edited\": true}", File.ReadAllText(file));
    }

    [Fact]
    public void RollbackRestoresWhatCommitWrote()
    {
        Write("openclaw.json", "{}");
        var before = Snapshot();
        var change = Files("openclaw.json").Prepare(Client.OpenClaw, Settings(Client.OpenClaw));
        change.Commit();
        // Rollback after a successful Commit must bring back the same file names and bytes as
        // before Prepare.
        change.Rollback();
        var after = Snapshot();
        Assert.Equal(before.Keys, after.Keys);
        Assert.Equal(before.Values, after.Values);
    }

    [Fact]
    public void ClaudeSealedKeyHoldsOnlyForTheAppliedProfileWithASealedKey()
    {
        var files = Files("Claude");
        files.Prepare(Client.Claude, Settings(Client.Claude)).Commit();
        // Just after the apply the key is still plain, so the check is false.
        Assert.False(files.ClaudeSealedKey());

        var profile = Path.Combine(folder, "Claude", "configLibrary", ConfigurationFiles.ProfileId + ".json");
        // Only the quoted key is swapped for a "__sealed__:" value, the form the ClientApp program
        // writes.
        File.WriteAllText(profile, File.ReadAllText(profile).Replace("\"k-1\"", "\"__sealed__:azE=\""));
        Assert.True(files.ClaudeSealedKey());

        var meta = Path.Combine(folder, "Claude", "configLibrary", "_meta.json");
        // This Replace depends on the exact spacing "\"appliedId\": \"" in the written _meta.json.
        // If that spacing changes, nothing is replaced and the assert fails.
        File.WriteAllText(meta, File.ReadAllText(meta).Replace("\"appliedId\": \"" + ConfigurationFiles.ProfileId, "\"appliedId\": \"other"));
        Assert.False(files.ClaudeSealedKey());
    }
}
