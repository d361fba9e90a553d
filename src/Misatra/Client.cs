using System.Text.Json;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Tomlyn;
using Tomlyn.Model;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Misatra;

/// <summary>
/// One value per assistant; OtherConfigurations rewrites the Codex and Hermes settings.
/// </summary>
public enum Client
{
    Claude,
    Codex,
    OpenCode,
    OpenClaw,
    WorkBuddy,
    Hermes,
    Cursor
}
