/*
 * Applies a set of configuration file changes and tests an API gateway before those files are
 * written. FileChange writes one file by way of a temporary file and a replacing move, or deletes
 * it when given null. PreparedConfiguration commits its changes under a named mutex derived from
 * the receipt string, so concurrent instances for the same receipt take turns. Before each write
 * it checks that the file still holds its original bytes, reads it back afterwards, and restores
 * written files in reverse order on any failure. Gateway normalises and validates an address, key
 * and model list, then sends one streaming test request and scans its events for success.
 */
namespace Misatra;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;


/// <summary>
/// Write treats a null value as an absent file and deletes Path; Original and Updated follow the
/// same convention.
/// </summary>
internal sealed record FileChange(string Path, byte[]? Original, byte[]? Updated)
{
  public void Write(byte[]? value)
  {
    if (value is null)
    {
      File.Delete(Path);
      return;
    }
    // Keeping the temporary file beside the target keeps the final move inside one directory.
    string directory = System.IO.Path.GetDirectoryName(Path)!;
    Directory.CreateDirectory(directory);
    string temporary = System.IO.Path.Combine(
      directory,
      ".misatra-" + Guid.NewGuid().ToString("N")
    );
    try
    {
      // CreateNew fails rather than overwrite if the random name already exists.
      using (var stream = new FileStream(
        temporary,
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None
      ))
      {
        stream.Write(value);
        // Make the new inode durable before replacing the real file.
        stream.Flush(true);
      }
      // After a successful move the temporary name no longer exists, so the finally block only
      // removes a leftover file from a failed write.
      File.Move(temporary, Path, true);
    }
    finally
    {
      File.Delete(temporary);
    }
  }
}

public sealed class PreparedConfiguration
{
  readonly FileChange[] changes;
  readonly string lockName;
  /// <summary>
  /// Counts the changes from the start of the array that have been written; UndoWrites relies on
  /// that prefix.
  /// </summary>
  int completed;

  /// <summary>
  /// Every instance built from the same receipt gets the same mutex name; on Windows "c:\a" and
  /// "C:\A" both hash the upper-cased text.
  /// </summary>
  internal PreparedConfiguration(string receipt, FileChange[] changes)
  {
    this.changes = changes;
    // Windows paths are case-insensitive.
    string name = OperatingSystem.IsWindows()
      ? receipt.ToUpperInvariant()
      : receipt;
    lockName = "MisatraCloudSwitcher-" + Convert.ToHexString(
      SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name))
    );
  }

  public bool HasChanges => changes.Length > 0;

  /// <summary>
  /// The first pass checks every file before any is touched, so an early conflict leaves all files
  /// as they were; the check inside the loop catches edits made between writes.
  /// </summary>
  public void Commit() => WithWriteLock(() =>
  {
    foreach (var item in changes)
      EnsureUnchanged(item);
    try
    {
      foreach (var item in changes)
      {
        EnsureUnchanged(item);
        item.Write(item.Updated);
        // The counter rises before the read-back, so a file that fails verification is restored
        // too.
        completed++;
        if (!ConfigurationFiles.Equal(item.Updated, ConfigurationFiles.Read(item.Path)))
          throw new SetupException("写入后未能核对配置文件，已尝试恢复原配置。");
      }
    }
    catch
    {
      UndoWrites();
      throw;
    }
  });

  /// <summary>
  /// After a successful Commit the counter equals the change count, so this restores every file; a
  /// second call finds zero and does nothing.
  /// </summary>
  public void Rollback() => WithWriteLock(UndoWrites);

  static void EnsureUnchanged(FileChange item)
  {
    if (
      !ConfigurationFiles.Equal(item.Original, ConfigurationFiles.Read(item.Path))
    )
      throw new SetupException("配置文件刚刚被更新。请退出所选应用后重试。");
  }

  void WithWriteLock(Action operation)
  {
    // With no changes neither Commit nor Rollback runs its operation.
    if (!HasChanges)
      return;
    using var mutex = new Mutex(false, lockName);
    try
    {
      // A wait longer than two seconds gives up with an error instead of blocking.
      if (!mutex.WaitOne(TimeSpan.FromSeconds(2)))
        throw new SetupException("另一个切号工具窗口正在修改同一份配置，请稍后重试。");
    }
    catch (AbandonedMutexException)
    {
      // The operating system still grants ownership of an abandoned mutex.
    }
    try
    {
      operation();
    }
    finally
    {
      mutex.ReleaseMutex();
    }
  }

  void UndoWrites()
  {
    // Restores the last-written file first; an Original of null deletes a file that did not exist
    // before.
    while (completed > 0)
    {
      var item = changes[completed - 1];
      item.Write(item.Original);
      completed--;
    }
  }
}

public sealed class SetupException(string message) : Exception(message);

public sealed record Model(string Id, string DisplayName)
{
  /// <summary>
  /// An Id of "m1" with DisplayName " Fast " is labelled "Fast"; a blank DisplayName falls back to
  /// "m1".
  /// </summary>
  public string Label => string.IsNullOrWhiteSpace(DisplayName)
    ? Id
    : DisplayName.Trim();
}

public sealed class Gateway
{
  public string BaseUrl { get; }
  public string Key { get; }
  public bool UsesApiKeyHeader { get; }
  public IReadOnlyList<Model> Models { get; }

  public Gateway(
    string address,
    string key,
    bool usesApiKeyHeader,
    IReadOnlyList<Model> models,
    Client client
  )
  {
    // Only an absolute https address without user info, query or fragment is accepted.
    if (
      !Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) ||
      uri.Scheme != "https" ||
      uri.UserInfo.Length > 0 ||
      uri.Query.Length > 0 ||
      uri.Fragment.Length > 0
    )
      throw new SetupException("请输入 HTTPS 接口地址。");
    var path = uri.AbsolutePath.TrimEnd('/');
    // Only the first matching suffix is removed: "/api/v1/chat/completions/" becomes "/api", while
    // "/v1/v1" becomes "/v1".
    foreach (var suffix in new[] { "/v1/chat/completions", "/v1/responses", "/v1/messages", "/v1" })
      if (path.EndsWith(suffix, StringComparison.Ordinal))
      {
        path = path[..^suffix.Length];
        break;
      }
    // Codex generates the /v1 and /responses suffixes. DeepSeek's documented
    // OpenAI/Codex contract therefore targets the service root.
    if (
      client == Client.Codex &&
      uri.Host == "api.deepseek.com" &&
      path == "/responses"
    )
      path = "";
    // BaseUrl keeps scheme, host and port plus the stripped path, with no trailing slash.
    BaseUrl = uri.GetLeftPart(UriPartial.Authority) + path;
    Key = key.Trim();
    // The key must be non-empty printable ASCII with no spaces or control characters.
    if (
      Key.Length == 0 ||
      Key.Any(c => c < '!' || c > '~')
    )
      throw new SetupException("请粘贴完整的 API Key。");
    if (client == Client.WorkBuddy && usesApiKeyHeader)
      throw new SetupException("WorkBuddy 自定义模型使用 Bearer 认证。");
    // Pasted IDs commonly carry trailing line endings; values must not.
    Models = models
      .Select(m => m with { Id = m.Id.Trim() })
      .ToArray();
    // Each ID must be non-empty, contain no whitespace and be unique under ordinal comparison.
    if (
      Models.Count == 0 ||
      Models.Any(m => m.Id.Length == 0 || m.Id.Any(char.IsWhiteSpace)) ||
      Models
        .Select(m => m.Id)
        .Distinct(StringComparer.Ordinal)
        .Count() != Models.Count
    )
      throw new SetupException("请填写供应商提供的 Model ID，每个 ID 填一行。");
    // For Claude every ID must contain at least one of these words, ignoring case.
    if (
      client == Client.Claude &&
      Models.Any(m => !new[] {
        "claude", "anthropic", "sonnet", "opus", "haiku"
      }.Any(s => m.Id.Contains(s, StringComparison.OrdinalIgnoreCase)))
    )
      throw new SetupException("请填写供应商提供的、适用于 Claude 桌面版的 Model ID。");
    UsesApiKeyHeader = usesApiKeyHeader;
  }

  public string CompatibleUrl => BaseUrl + "/v1";
  public string ResponsesUrl =>
    new Uri(BaseUrl).Host == "api.deepseek.com" ? BaseUrl : CompatibleUrl;

  public async Task VerifyAsync(Client client, Model model)
  {
    // Redirects are not followed and no cookies are kept; the 20-second limit covers sending and
    // reading the whole stream.
    using var http = new HttpClient(
      new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }
    );
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
    await VerifyAsync(
      client,
      model,
      http,
      timeout.Token
    );
  }

  internal async Task VerifyAsync(
    Client client,
    Model model,
    HttpClient http,
    CancellationToken cancellationToken
  )
  {
    // Codex posts to "responses", Claude to "v1/messages", and every other client to
    // "chat/completions".
    static (HttpMethod method, string path, object body) Request(
      Client client,
      Model model
    )
    {
      return client switch
      {
        Client.Codex => (
          HttpMethod.Post,
          "responses",
          new
          {
            model = model.Id,
            input = "reply OK",
            stream = true,
            store = false,
            max_output_tokens = 64
          }
        ),
        not Client.Claude => (
          HttpMethod.Post,
          "chat/completions",
          new
          {
            model = model.Id,
            messages = new[] {
              new {
                role = "user",
                content = "reply OK"
              }
            },
            stream = true,
            max_tokens = 64
          }
        ),
        _ => (
          HttpMethod.Post,
          "v1/messages",
          new
          {
            model = model.Id,
            max_tokens = 16,
            stream = true,
            messages = new[] {
              new {
                role = "user",
                content = "Reply with exactly: OK"
              }
            }
          }
        )
      };
    }
    var test = Request(client, model);
    var endpoint = client switch
    {
      Client.Claude => BaseUrl,
      Client.Codex => ResponsesUrl,
      _ => CompatibleUrl
    };
    using var request = new HttpRequestMessage(
      test.method,
      new Uri(
        $"{endpoint.TrimEnd('/')}/{test.path}"
      )
    );
    request.Headers.UserAgent.ParseAdd(Shared.UserAgent);
    // Claude gets the key in both header styles plus a fixed protocol version; other clients get
    // the one header chosen by UsesApiKeyHeader.
    if (client == Client.Claude)
    {
      request.Headers.TryAddWithoutValidation("X-API-Key", Key);
      request.Headers.TryAddWithoutValidation(
        "Authorization",
        "Bearer " + Key
      );
      request.Headers.TryAddWithoutValidation(
        "anthropic-version",
        "2023-06-01"
      );
    }
    else
    {
      request.Headers.Add(
        UsesApiKeyHeader ? "X-API-Key" : "Authorization",
        UsesApiKeyHeader ? Key : "Bearer " + Key
      );
    }
    // Replaces the content type JsonContent sets so that no charset parameter is sent.
    var contentType = MediaTypeHeaderValue.Parse("application/json");
    contentType.CharSet = null;
    request.Content = JsonContent.Create(test.body);
    request.Content.Headers.ContentType = contentType;
    using var response = await http.SendAsync(request, cancellationToken);
    if (response.StatusCode != HttpStatusCode.OK)
      throw new SetupException("接口没有通过接入测试。请在明确接口地址后检查 Key、权限和可用模型。");
    using var reader = new StreamReader(
      await response.Content.ReadAsStreamAsync(cancellationToken)
    );
    // Reads until an event reports success or failure; a stream ending without success falls
    // through to the error.
    while (await reader.ReadLineAsync(cancellationToken) is { } line)
    {
      if (ReadStreamEvent(client, line, out var failed))
        return;
      if (failed)
        break;
    }
    throw new SetupException("接口没有通过接入测试。请在明确接口地址后检查 Key、权限和可用模型。");
  }

  internal static bool ReadStreamEvent(
    Client client,
    string line,
    out bool failed
  )
  {
    // Returns true only for a success event; failed is set for an error, and a line that is
    // neither keeps reading going.
    failed = false;
    line = line.Trim();
    string? eventName = null;
    JsonObject? frame = null;
    if (line.StartsWith("event:"))
      eventName = line[6..].Trim();
    if (line.StartsWith("data:"))
    {
      var data = line[5..].Trim();
      // "[DONE]" is success only for chat-completions clients; Claude and Codex must send their
      // own completion events.
      if (data == "[DONE]")
        return client is not Client.Claude and not Client.Codex;
      try
      {
        frame = JsonNode.Parse(data) as JsonObject;
      }
      catch (JsonException)
      {
        // Data that is not JSON is ignored rather than treated as failure.
        return false;
      }
      // A data frame's "type" replaces any name taken from an "event:" line.
      eventName = (frame?["type"] as JsonValue)?.ToString();
    }
    failed =
      eventName is "error" or "response.failed" ||
      frame?["error"] is not null;
    if (failed)
      return false;
    if (
      client == Client.Codex &&
      eventName == "response.incomplete" &&
      frame is not null
    )
    {
      var details = (frame["response"] as JsonObject)?["incomplete_details"] as JsonObject;
      // Hitting the 64-token output cap still proves the model answered; a reason of
      // "content_filter", or none, fails.
      failed = details?["reason"]?.ToString() != "max_output_tokens";
      return !failed;
    }
    if (client == Client.Claude && eventName == "message_stop")
      return true;
    return client == Client.Codex && eventName == "response.completed";
  }
}
