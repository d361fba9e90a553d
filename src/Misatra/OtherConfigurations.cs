/*
 * Points the configuration files of two clients at a custom gateway, or takes that change back out
 * when no gateway is given. Codex edits a TOML file and writes a second JSON file as a model
 * catalog. Hermes edits the `model` mapping of a single YAML document. When undoing, fields are
 * restored from the original file only while they still hold the values this code writes, so later
 * edits by the user survive. File contents travel as byte arrays, where null reads as empty text.
 * A null result means no file should exist.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Tomlyn;
using Tomlyn.Model;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Misatra;

internal static class OtherConfigurations
{
    /// <summary>
    /// Order matters: the loop in Codex pairs each name with the entry at the same index in its
    /// values array.
    /// </summary>
    private static readonly string[] CodexFields =
    [
        "model",
        "model_provider",
        "model_catalog_json",
        "model_reasoning_effort"
    ];

    /// <summary>
    /// HermesBinding hashes these fields in this order, so reordering them changes every digest.
    /// </summary>
    private static readonly string[] HermesFields =
    [
        "provider",
        "default",
        "base_url",
        "api_key"
    ];

    /// <summary>
    /// Slot 0 is the TOML text and slot 1 the catalog. With a gateway, it returns the edited TOML
    /// plus freshly built catalog JSON. Without one, it returns the restored TOML and the original
    /// catalog bytes.
    /// </summary>
    public static byte[][] Codex(byte[][] current, byte[][] original, Gateway? settings, string catalogPath)
    {
        var edited = Toml.ToModel(Text(current[0]));
        if (settings is null)
        {
            var unedited = Toml.ToModel(Text(original[0]));
            // The model is restored only while the provider still names ours, so a provider the
            // user picked later is kept.
            if (Value(edited, "model_provider") == ConfigurationFiles.CodexProvider)
            {
                RestoreTomlField(edited, unedited, "model");
                RestoreTomlField(edited, unedited, "model_provider");
            }

            if (Value(edited, "model_catalog_json") == catalogPath)
            {
                RestoreTomlField(edited, unedited, "model_catalog_json");
                // Effort is reset only when it is still "low" and the catalog path is still ours.
                if (Value(edited, "model_reasoning_effort") == "low")
                    RestoreTomlField(edited, unedited, "model_reasoning_effort");
            }

            // The `&&` chain stops early if our entry was absent. The whole table is dropped only
            // if removing our entry emptied it and the original had no such table.
            if (edited.TryGetValue("model_providers", out var edited_value)
                && edited_value is TomlTable edited_providers
                && edited_providers.Remove(ConfigurationFiles.CodexProvider)
                && edited_providers.Count == 0
                && !unedited.ContainsKey("model_providers"))
                edited.Remove("model_providers");

            return [EncodeToml(edited, original[0]), original[1]];
        }

        var provider = new TomlTable
        {
            ["name"] = "自定义网关",
            ["base_url"] = settings.ResponsesUrl,
            ["wire_api"] = "responses",
            ["requires_openai_auth"] = false,
            ["supports_websockets"] = false
        };
        // Header-style gateways get an x-api-key header. All others get a bearer token.
        if (settings.UsesApiKeyHeader) provider["http_headers"] = new TomlTable { ["x-api-key"] = settings.Key };
        else provider["experimental_bearer_token"] = settings.Key;

        if (!edited.TryGetValue("model_providers", out var modelProviders))
        {
            modelProviders = new TomlTable();
            edited["model_providers"] = modelProviders;
        }
        // An existing `model_providers` that is not a table is rejected rather than overwritten.
        if (modelProviders is not TomlTable providers)
            throw new SetupException("Codex 的模型供应商配置格式异常。");

        providers[ConfigurationFiles.CodexProvider] = provider;
        // This requires at least one model, and the first one becomes the default. Each value
        // lines up with CodexFields by index.
        object[] values = [settings.Models[0].Id, ConfigurationFiles.CodexProvider, catalogPath, "low"];
        for (var index = 0; index < CodexFields.Length; index += 1)
            edited[CodexFields[index]] = values[index];

        // Priority is the model's position in the list, so the third model gets 2.
        var models = settings.Models.Select((model, order) => new
        {
            slug = model.Id,
            display_name = model.Label,
            description = "自定义网关模型",
            base_instructions = "You are a helpful AI assistant.",
            default_reasoning_level = "low",
            supported_reasoning_levels = new[]
            {
                new { effort = "low", description = "Low" }
            },
            shell_type = "shell_command",
            apply_patch_tool_type = "list",
            input_modalities = new[] { "text", "image" },
            supports_search_tool = true,
            priority = order,
            supports_reasoning_summaries = false,
            support_verbosity = false,
            truncation_policy = new { mode = "tokens", limit = 10_000 },
            context_window = 32_768,
            max_context_window = 32_768,
            experimental_supported_tools = Array.Empty<string>()
        });
        return
        [
            EncodeToml(edited, original[0]),
            JsonSerializer.SerializeToUtf8Bytes(new { models })
        ];
    }

    /// <summary>
    /// Gives null both when the key is missing and when its value is not a string.
    /// </summary>
    private static string? Value(TomlTable source, string key) =>
        source.TryGetValue(key, out var value) ? value as string : null;

    private static void RestoreTomlField(TomlTable target, TomlTable original, string name)
    {
        if (original.TryGetValue(name, out var value)) target[name] = value;
        else target.Remove(name);
    }

    /// <summary>
    /// Returns null only when nothing is left and no file existed before. An emptied table over an
    /// existing file still encodes to text.
    /// </summary>
    private static byte[]? EncodeToml(TomlTable table, byte[]? original) =>
        table.Count == 0 && original is null
            ? null
            : Encoding.UTF8.GetBytes(Toml.FromModel(table));

    /// <summary>
    /// Returns null without a `model` mapping. Missing fields serialize as JSON null inside the
    /// array before hashing, and the digest is uppercase hex.
    /// </summary>
    public static string? HermesBinding(byte[] data)
    {
        var document = ReadYaml(data);
        if (!document.Children.TryGetValue("model", out var model_node) || model_node is not YamlMappingNode model)
            return null;

        var values = HermesFields
            .Select(name => model.Children.TryGetValue(name, out var value) ? value.ToString() : null);
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(values)));
    }

    public static byte[][] Hermes(byte[][] current, byte[][] original, Gateway? settings)
    {
        var document = ReadYaml(current[0]);
        var model_key = new YamlScalarNode("model");
        document.Children.TryGetValue(model_key, out var model_value);
        // An absent or scalar `model` entry becomes a new empty mapping.
        var model = model_value as YamlMappingNode ?? [];
        if (settings is null)
        {
            const string managedProvider = "custom";
            // If the provider is not "custom", the file is treated as not ours and returned
            // unchanged.
            if (!model.Children.TryGetValue("provider", out var provider) || provider.ToString() != managedProvider)
                return [current[0]];

            // original_value stays null when the original file is absent or has no `model` key.
            ReadYaml(original[0]).Children.TryGetValue(model_key, out var original_value);

            foreach (var name in HermesFields)
            {
                if (original_value is YamlMappingNode original_model
                    && original_model.Children.TryGetValue(name, out var value))
                    model.Children[name] = value;
                else
                    model.Children.Remove(name);
            }
            // If the mapping ended up empty, the original scalar value comes back; otherwise the
            // key is removed.
            if (model.Children.Count == 0)
            {
                if (original_value is YamlScalarNode)
                    document.Children[model_key] = original_value;
                else
                    document.Children.Remove(model_key);
            }
        }
        else
        {
            // Hermes supports bearer keys only, so header-style gateways are refused.
            if (settings.UsesApiKeyHeader) throw new SetupException("Hermes 使用 Bearer 认证。");
            // Absent, mapping and scalar values are accepted. A scalar is replaced by the new
            // mapping.
            if (model_value is not null and not YamlMappingNode and not YamlScalarNode)
                throw new SetupException("Hermes 的模型配置格式异常。");
            model.Children["provider"] = new YamlScalarNode("custom");
            model.Children["default"] = new YamlScalarNode(settings.Models[0].Id) { Style = ScalarStyle.DoubleQuoted };
            model.Children["base_url"] = new YamlScalarNode(settings.CompatibleUrl) { Style = ScalarStyle.DoubleQuoted };
            model.Children["api_key"] = new YamlScalarNode(settings.Key) { Style = ScalarStyle.DoubleQuoted };
            document.Children[model_key] = model;
        }

        // An empty document with no original file yields no file instead of an empty one.
        if (document.Children.Count == 0 && original[0] is null) return [null];
        using var writer = new StringWriter();
        new YamlStream(new YamlDocument(document)).Save(writer, false);
        return [Encoding.UTF8.GetBytes(writer.ToString())];
    }

    /// <summary>
    /// Blank text yields an empty mapping. More than one document, or a root that is not a mapping,
    /// throws.
    /// </summary>
    private static YamlMappingNode ReadYaml(byte[] data)
    {
        if (string.IsNullOrWhiteSpace(Text(data))) return [];
        var stream = new YamlStream();
        stream.Load(new StringReader(Text(data)));
        if (stream.Documents.Count != 1 || stream.Documents[0].RootNode is not YamlMappingNode document)
            throw new SetupException("Hermes 的配置须为单个 YAML 对象。");
        return document;
    }

    /// <summary>
    /// The decoder is strict, so invalid UTF-8 throws instead of being replaced. A leading
    /// byte-order mark is dropped.
    /// </summary>
    private static string Text(byte[] bytes) =>
        bytes is null
            ? ""
            : new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
}
