/*
 * Builds the edits that point a desktop client at a custom gateway, or undo them, across that
 * client's configuration files, and keeps a protected receipt of the original bytes beside the
 * target path. Prepare picks the client's file list, reads the current bytes, takes the original
 * snapshot from the receipt or from the current files, runs a per-client transform that returns
 * new bytes for each file, and returns only the changes that differ. Non-null settings apply the
 * gateway; null settings remove it and delete the receipt. The transforms share ParseJson and
 * EncodeJson, so a file whose JSON does not change keeps its exact bytes.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Misatra
{
    public sealed class ConfigurationFiles
    {
        /// <summary>
        /// Used both as the Claude profile file name and as the appliedId that marks that profile
        /// as active.
        /// </summary>
        public const string ProfileId = "1be8c9c6-da90-41e3-aef8-49c1ee88640d";
        public const string Provider = "misatra-desktop";
        public const string CodexProvider = "misatra_desktop_setup";
        static readonly JsonSerializerOptions JsonOptions =
            new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        /// <summary>
        /// Trailing commas and comments are accepted on input, but skipped comments are not carried
        /// into any file that gets rewritten.
        /// </summary>
        static readonly JsonDocumentOptions JsonInput =
            new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        readonly string path;
        /// <summary>
        /// Hidden sibling of the target, e.g. C:\app\config.json gives
        /// C:\app\.config.json.misatra-original.
        /// </summary>
        readonly string receipt;
        readonly Func<byte[], byte[]> protect, unprotect;
        /// <summary>
        /// For Claude the path is a directory that holds the files; for the other clients it is the
        /// file itself.
        /// </summary>
        public ConfigurationFiles(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
        {
            this.path = Path.GetFullPath(path);
            receipt = Path.Combine(Path.GetDirectoryName(this.path)!, "." + Path.GetFileName(this.path) + ".misatra-original");
            this.protect = protect;
            this.unprotect = unprotect;
        }
        public PreparedConfiguration Prepare(Client client, Gateway? settings, bool legacyOpenCode = false)
        {
            // WorkBuddy is only accepted when the chosen file is named models.json, compared
            // without regard to case.
            if (client == Client.WorkBuddy && !Path.GetFileName(path).Equals("models.json", StringComparison.OrdinalIgnoreCase)) throw new SetupException("请选择 WorkBuddy 正在使用的 models.json。");
            // The position of each file matters: transforms index current and original by it, and
            // a stored receipt must list the same number of files.
            var files = client switch
            {
                Client.Claude => new[] { Path.Combine(path, "configLibrary", ProfileId + ".json"), Path.Combine(path, "configLibrary", "_meta.json"), Path.Combine(path, "claude_desktop_config.json") },
                Client.Codex => new[] { path, Path.Combine(Path.GetDirectoryName(path)!, "misatra-model-catalog.json") },
                _ => new[] { path }
            };
            var preserved = Read(receipt);
            // Removal with no receipt has nothing to restore, so it yields no changes.
            if (settings is null && preserved is null) return new PreparedConfiguration(receipt, []);
            var current = files.Select(Read).ToArray();
            // On the first apply the current contents become the original snapshot; later calls
            // take the snapshot from the decrypted receipt instead.
            var memory = preserved is null
                ? new Receipt(current, null)
                : JsonSerializer.Deserialize<Receipt>(unprotect(preserved)) ?? throw new SetupException("恢复记录无法读取。");
            var original = memory.Original;
            if (original.Length != files.Length) throw new SetupException("恢复记录与当前应用配置不一致。");
            // Hermes removal stops if the binding read from the file differs from the one recorded
            // when the gateway was applied.
            if (client == Client.Hermes && settings is null && OtherConfigurations.HermesBinding(current[0]) != memory.HermesBinding)
                throw new SetupException("Hermes 的连接已另行修改。请在 Hermes 中核对当前配置。");
            var updated = client switch
            {
                Client.Claude => Claude(current, original, settings),
                Client.Codex => OtherConfigurations.Codex(current, original, settings, files[1]),
                Client.OpenCode => OpenCode(current, original, settings, legacyOpenCode),
                Client.OpenClaw => OpenClaw(current, original, settings),
                Client.WorkBuddy => WorkBuddy(current[0], original[0], settings),
                Client.Hermes => OtherConfigurations.Hermes(current, original, settings),
                _ => throw new SetupException("请在应用中配置 API Key。")
            };
            var changes = files.Select((file, i) => new FileChange(file, current[i], updated[i])).ToList();
            // Removal also clears the receipt, so a later apply takes a fresh snapshot.
            if (settings is null) changes.Add(new FileChange(receipt, preserved, null));
            else if (preserved is null || client == Client.Hermes)
            {
                var saved = new Receipt(original, client == Client.Hermes ? OtherConfigurations.HermesBinding(updated[0]) : null);
                // The receipt change goes first in the list, ahead of the files it describes.
                changes.Insert(0, new FileChange(receipt, preserved, protect(JsonSerializer.SerializeToUtf8Bytes(saved))));
            }
            // Unchanged pairs are dropped, e.g. removal when the files hold nothing owned leaves
            // only the receipt deletion.
            return new PreparedConfiguration(receipt, changes.Where(change => !Equal(change.Original, change.Updated)).ToArray());
        }
        private static byte[][] WorkBuddy(byte[]? current, byte[]? original, Gateway? settings)
        {
            JsonArray models;
            if (current is not null)
            {
                // A leading byte order mark is stripped before parsing.
                var text = Encoding.UTF8.GetString(current).TrimStart('\uFEFF');
                models = JsonNode.Parse(text, documentOptions: JsonInput) as JsonArray ?? throw new SetupException("WorkBuddy 的 models.json 须为模型列表。");
            }
            else models = [];
            // The count before pruning shows whether any owned entries were present.
            int inputCount = models.Count;
            // Maps each owned entry's name to its id so re-applying the same model name reuses its
            // id; scanning backward means the last entry in the file wins on duplicates.
            var identities = new Dictionary<string, string>(StringComparer.Ordinal);
            // Walking from the end lets RemoveAt run without skipping the next element.
            for (int i = models.Count - 1; i >= 0; i--)
            {
                if (models[i] is not JsonObject old) throw new SetupException("WorkBuddy 的 models.json 包含无效的模型记录。");
                if (old["id"] is JsonValue owned && owned.TryGetValue(out string? ownedId) && ownedId.StartsWith("misatra-workbuddy-", StringComparison.Ordinal))
                {
                    if (old["name"] is JsonValue name && name.TryGetValue(out string? label)) identities.TryAdd(label, ownedId);
                    models.RemoveAt(i);
                }
            }
            if (settings is null)
            {
                // Nothing owned was found, so the file is returned unchanged, including null when
                // it did not exist.
                if (inputCount == models.Count) return [current!];
                // When the file did not exist before and only owned entries were in it, the result
                // is null rather than an empty array.
                if (models.Count == 0 && original is null) return [null!];
            }
            else foreach (var item in settings.Models) models.Add(new JsonObject { ["id"] = identities.GetValueOrDefault(item.Id) ?? "misatra-workbuddy-" + Guid.NewGuid(), ["name"] = item.Id, ["vendor"] = "Custom", ["url"] = settings.CompatibleUrl + "/chat/completions", ["apiKey"] = settings.Key, ["supportsToolCall"] = true, ["supportsImages"] = false, ["supportsReasoning"] = false, ["useCustomProtocol"] = false });
            return [JsonSerializer.SerializeToUtf8Bytes(models, JsonOptions)];
        }
        /// <summary>
        /// True only when the gateway profile is the applied one and its stored key begins with the
        /// __sealed__: prefix.
        /// </summary>
        public bool ClaudeSealedKey()
        {
            var profile = ParseJson(Read(Path.Combine(path, "configLibrary", ProfileId + ".json")));
            var meta = ParseJson(Read(Path.Combine(path, "configLibrary", "_meta.json")));
            return meta["appliedId"]?.GetValue<string>() == ProfileId && (profile["inferenceGatewayApiKey"]?.GetValue<string>().StartsWith("__sealed__:", StringComparison.Ordinal) ?? false);
        }
        /// <summary>
        /// current and original hold the profile file, _meta.json and claude_desktop_config.json,
        /// in that order.
        /// </summary>
        private static byte[][] Claude(byte[][] current, byte[][] original, Gateway? settings)
        {
            var meta = ParseJson(current[1]);
            var config = ParseJson(current[2]);
            var entries = meta["entries"] as JsonArray ?? [];
            // Applied state and deployment mode are restored only if meta still points at the
            // gateway profile.
            bool applied = meta["appliedId"]?.GetValue<string>() == ProfileId;
            byte[]? updated;
            if (settings is null)
            {
                var preceding = ParseJson(original[1])["appliedId"]?.GetValue<string>();
                for (int i = entries.Count - 1; i >= 0; i--) if (entries[i]?["id"]?.GetValue<string>() == ProfileId) entries.RemoveAt(i);
                if (applied)
                {
                    // The previously applied profile is restored only while its entry still
                    // exists; otherwise appliedId is removed.
                    var restored = preceding is not null && entries.Any(e => e?["id"]?.GetValue<string>() == preceding);
                    if (restored) meta["appliedId"] = preceding;
                    else meta.Remove("appliedId");
                    // If deploymentMode is still 3p, the earlier value returns; it is removed when
                    // there was none, or when it was 3p but no earlier profile could be restored.
                    if (config["deploymentMode"]?.GetValue<string>() == "3p")
                    {
                        var previousMode = ParseJson(original[2])["deploymentMode"]?.GetValue<string>();
                        if (previousMode is null || (previousMode == "3p" && !restored)) config.Remove("deploymentMode");
                        else config["deploymentMode"] = previousMode;
                    }
                }
                // The entries array is removed when empty and _meta.json did not exist before the
                // apply.
                if (entries.Count == 0 && original[1] is null) meta.Remove("entries");
                // The profile file gets no content on removal.
                updated = null;
            }
            else
            {
                // An existing gateway entry is renamed rather than duplicated.
                var profileEntry = entries.OfType<JsonObject>().FirstOrDefault(e => e["id"]?.GetValue<string>() == ProfileId);
                if (profileEntry is null) entries.Add(new JsonObject { ["id"] = ProfileId, ["name"] = "自定义网关" });
                else profileEntry["name"] = "自定义网关";
                // A newly created array has to be attached to meta before it is serialized.
                if (meta["entries"] is null) meta["entries"] = entries;
                meta["appliedId"] = ProfileId;
                config["deploymentMode"] = "3p";
                updated = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    inferenceProvider = "gateway",
                    inferenceModels = "static",
                    inferenceGatewayBaseUrl = settings.BaseUrl,
                    inferenceGatewayApiKey = settings.Key,
                    inferenceGatewayAuthScheme = settings.UsesApiKeyHeader ? "x-api-key" : "bearer",
                    inferenceModelDetails = settings.Models.Select(m => new { name = m.Id, alias = m.Label })
                }, JsonOptions);
            }
            // Results follow the file order chosen in Prepare.
            return [updated!, EncodeJson(meta, original[1]), EncodeJson(config, original[2])];
        }
        private static byte[][] OpenCode(byte[][] current, byte[][] original, Gateway? settings, bool legacy)
        {
            var config = ParseJson(current[0]);
            if (settings is null)
            {
                // Both key forms are cleared so removal works whichever one was written.
                foreach (var field in new[] { "provider", "providers" }) RemoveProvider(config, field);
                RestoreModel(config, ParseJson(original[0]));
            }
            else
            {
                // The legacy form uses the provider key and keys models by id; the newer form uses
                // providers.
                var field = legacy ? "provider" : "providers";
                var providerModels = new JsonObject();
                for (int i = 0; i < settings.Models.Count; i++)
                {
                    var model = settings.Models[i];
                    var entry = new JsonObject { ["name"] = model.Label };
                    if (!legacy)
                    {
                        entry["modelID"] = model.Id;
                        // The newer form also sends a body that turns thinking off for each model.
                        entry["body"] = new JsonObject { ["thinking"] = new JsonObject { ["type"] = "disabled" } };
                    }
                    // Legacy keys models by id. The newer form numbers them: with two models the
                    // keys are model-1 and model-2, and the default becomes
                    // "misatra-desktop/model-1".
                    providerModels[legacy ? model.Id : "model-" + (i + 1)] = entry;
                }
                var sdk = new JsonObject { ["baseURL"] = settings.CompatibleUrl };
                var provider = new JsonObject { ["name"] = "自定义网关", ["models"] = providerModels };
                provider[legacy ? "npm" : "package"] = legacy ? "@ai-sdk/openai-compatible" : "@opencode/ai/providers/openai-compatible";
                provider[legacy ? "options" : "settings"] = sdk;
                // With the API-key header, legacy puts it in options and the newer form on the
                // provider itself; otherwise the key goes into the SDK object as apiKey.
                if (settings.UsesApiKeyHeader) (legacy ? sdk : provider)["headers"] = new JsonObject { ["x-api-key"] = settings.Key };
                else sdk["apiKey"] = settings.Key;
                Child(config, field)[Provider] = provider;
                config["model"] = "misatra-desktop/" + (legacy ? settings.Models[0].Id : "model-1");
            }
            return [EncodeJson(config, original[0])];
        }
        /// <summary>
        /// Child creates any missing containers, which the removal branch prunes again when they
        /// end up empty.
        /// </summary>
        private static byte[][] OpenClaw(byte[][] current, byte[][] original, Gateway? settings)
        {
            var config = ParseJson(current[0]);
            var models = Child(config, "models");
            var agents = Child(config, "agents");
            var defaults = Child(agents, "defaults");
            var catalogModels = Child(defaults, "models");
            // Every owned catalog entry is cleared in both branches, so models dropped from the
            // settings do not linger; ToArray fixes the key list before removal.
            foreach (var model in catalogModels.Select(m => m.Key).Where(IsOwnedModel).ToArray()) catalogModels.Remove(model);
            // The default model may be a plain string or an object with a primary field.
            var previousModel = defaults["model"];
            if (settings is null)
            {
                RemoveProvider(models, "providers");
                var before = ParseJson(original[0])["agents"]?["defaults"]?["model"];
                // An object holding only primary is swapped back whole; one with other keys keeps
                // them and only its primary is restored, taken from the original object or plain
                // value.
                if (previousModel is JsonObject selected && IsOwnedModel(selected["primary"]?.ToString()))
                {
                    var primary = before is JsonObject previous ? previous["primary"] : before;
                    if (selected.Count == 1) RestoreField(defaults, "model", before);
                    else RestoreField(selected, "primary", primary);
                }
                else if (previousModel is JsonValue && IsOwnedModel(previousModel.ToString())) RestoreField(defaults, "model", before);
                if (catalogModels.Count == 0) defaults.Remove("models");
                if (defaults.Count == 0) agents.Remove("defaults");
                if (agents.Count == 0) config.Remove("agents");
                if (models.Count == 0) config.Remove("models");
            }
            else
            {
                var entries = new JsonArray();
                foreach (var model in settings.Models)
                {
                    // Each model gets fixed context and token limits and the listed compatibility
                    // flags turned off.
                    entries.Add(new JsonObject { ["id"] = model.Id, ["name"] = model.Label, ["input"] = new JsonArray { "text" }, ["contextWindow"] = 32768, ["maxTokens"] = 8192, ["reasoning"] = false, ["compat"] = new JsonObject { ["supportsStore"] = false, ["supportsDeveloperRole"] = false, ["supportsReasoningEffort"] = false, ["supportsUsageInStreaming"] = false, ["maxTokensField"] = "max_tokens" } });
                    catalogModels["misatra-desktop/" + model.Id] = new JsonObject();
                }
                var provider = new JsonObject { ["baseUrl"] = settings.CompatibleUrl, ["api"] = "openai-completions", ["apiKey"] = settings.Key, ["models"] = entries };
                if (settings.UsesApiKeyHeader) provider["headers"] = new JsonObject { ["x-api-key"] = settings.Key };
                Child(models, "providers")[Provider] = provider;
                // A plain string model is replaced by an object, while an existing object keeps
                // its other keys and only gets a new primary.
                if (previousModel is JsonValue) defaults.Remove("model");
                Child(defaults, "model")["primary"] = "misatra-desktop/" + settings.Models[0].Id;
            }
            return [EncodeJson(config, original[0])];
        }
        /// <summary>
        /// E.g. misatra-desktop/gpt matches; misatra-desktop alone and null do not.
        /// </summary>
        static bool IsOwnedModel(string? model) => model?.StartsWith(Provider + "/", StringComparison.Ordinal) == true;
        static void RemoveProvider(JsonObject config, string field)
        {
            // The container is dropped only if the gateway was its last provider; other providers
            // stay.
            if (config[field] is JsonObject providers && providers.Remove(Provider) && providers.Count == 0) config.Remove(field);
        }
        static void RestoreModel(JsonObject config, JsonObject original)
        {
            if (IsOwnedModel(config["model"]?.ToString())) RestoreField(config, "model", original["model"]);
        }
        static void RestoreField(JsonObject target, string name, JsonNode? original)
        {
            // A missing original value means the key was absent before, so it is removed rather
            // than set to null.
            if (original is null) { target.Remove(name); return; }
            // The node is cloned because it belongs to another tree and a JsonNode cannot have two
            // parents.
            target[name] = original.DeepClone();
        }
        /// <summary>
        /// An object is returned as it is, a non-object value throws, and a missing or null value
        /// is replaced by a new empty object.
        /// </summary>
        static JsonObject Child(JsonObject root, string name) => root[name] switch { JsonObject value => value, JsonNode => throw new SetupException("现有配置中的 " + name + " 格式不匹配。"), _ => (JsonObject)(root[name] = new JsonObject()) };
        static JsonObject ParseJson(byte[]? data)
        {
            // Missing or empty files parse as an empty object, so transforms treat them like {}.
            if (data is null || data.Length == 0) return new JsonObject();
            // The strict decoder throws on invalid UTF-8 instead of substituting characters.
            var text = new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(text)) return new JsonObject();

            JsonNode? node;
            try { node = JsonNode.Parse(text, documentOptions: JsonInput); }
            catch (JsonException)
            {
                // Input System.Text.Json rejects is retried with Newtonsoft; dates stay plain
                // strings and nesting is capped at 64 levels.
                using var input = new Newtonsoft.Json.JsonTextReader(new StringReader(text)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None, MaxDepth = 64 };
                var loaded = Newtonsoft.Json.Linq.JObject.Load(input);
                // A further token after the object is rejected.
                if (input.Read()) throw new SetupException("现有配置须为单个 JSON 对象。");
                node = JsonNode.Parse(loaded.ToString(Newtonsoft.Json.Formatting.None));
            }
            // Arrays and scalars at the top level are rejected.
            return node as JsonObject ?? throw new SetupException("现有配置须为 JSON 对象。");
        }
        /// <summary>Preserves an existing JSON file byte-for-byte when no object changed.</summary>
        private static byte[] EncodeJson(JsonObject data, byte[]? original)
        {
            // If the JSON is equal, the original is returned, e.g. a file that did not exist and
            // still parses as {} stays null.
            if (JsonNode.DeepEquals(data, ParseJson(original))) return original!;
            return JsonSerializer.SerializeToUtf8Bytes(data, JsonOptions);
        }
        /// <summary>
        /// Null and an empty array are not equal, so creating an empty file still counts as a
        /// change.
        /// </summary>
        internal static bool Equal(byte[]? left, byte[]? right) => left == right || (left is not null && right is not null && left.AsSpan().SequenceEqual(right));
        internal static byte[]? Read(string file)
        {
            try
            {
                // Reparse points such as symbolic links are refused; a missing file or folder
                // reads as null.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new SetupException("请选用实际配置文件路径。");
                return File.ReadAllBytes(file);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// Original holds each file's bytes in Prepare's order, with null for files that did not
        /// exist; HermesBinding is set only for Hermes.
        /// </summary>
        private sealed record Receipt(byte[][] Original, string? HermesBinding);
    }
}
