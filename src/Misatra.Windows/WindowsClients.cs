namespace Misatra.Windows;

using System.Diagnostics;

internal sealed record OfficialDownload(string Name, string Address);

/// <summary>
/// What the window knows of each desktop app: its name, where to get it, the protocol it is set up
/// for, where its configuration lives, where it is installed and how to stop it.
/// </summary>
internal static class WindowsClients {
	private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
	private static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	public static string Name(Client client) => client.ToString();

	public static OfficialDownload[] OfficialDownloads(Client client) => client switch {
		Client.Claude => [new("Claude", "https://claude.ai/download")],
		Client.Codex => [new("Codex", "https://openai.com/codex/")],
		Client.OpenCode => [new("OpenCode", "https://opencode.ai/download")],
		Client.OpenClaw => [new("OpenClaw", "https://openclaw.ai/")],
		Client.WorkBuddy => [new("WorkBuddy", "https://www.codebuddy.cn/work/")],
		Client.Hermes => [new("Hermes", "https://hermes-agent.nousresearch.com/")],
		_ => [new("Cursor", "https://cursor.com/download"), new("Cursor CLI", "https://cursor.com/cli")]
	};

	public static string Protocol(Client client) => client switch {
		Client.Claude => "Anthropic Messages 协议",
		Client.Codex => "OpenAI Responses 协议",
		Client.Cursor => "在 Cursor 应用内配置",
		_ => "OpenAI 兼容 Chat Completions 协议"
	};

	/// <summary>
	/// Claude's is the folder that holds claude_desktop_config.json and configLibrary; the others
	/// are files. Cursor is configured inside the app and has none.
	/// </summary>
	public static string ConfigurationPath(Client client) => client switch {
		Client.Claude => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"),
		Client.Codex => Path.Combine(Home, ".codex", "config.toml"),
		Client.OpenCode => Path.Combine(Home, ".config", "opencode", "opencode.json"),
		Client.OpenClaw => Path.Combine(Home, ".openclaw", "openclaw.json"),
		Client.WorkBuddy => Path.Combine(Home, ".workbuddy", "models.json"),
		Client.Hermes => Path.Combine(Home, ".hermes", "config.yaml"),
		_ => ""
	};

	/// <summary>
	/// The per-user install path and, for apps also sold as a package, the package family prefix
	/// and the process name the package runs under.
	/// </summary>
	private static (string? Executable, string? Package, string Process) Install(Client client) => client switch {
		Client.Claude => (Path.Combine(LocalData, "AnthropicClaude", "claude.exe"), "Claude_", "claude"),
		Client.Codex => (null, "OpenAI.Codex_", "Codex"),
		Client.OpenCode => (Path.Combine(LocalData, "Programs", "OpenCode", "OpenCode.exe"), null, "OpenCode"),
		Client.OpenClaw => (Path.Combine(LocalData, "Programs", "OpenClaw", "OpenClaw.exe"), null, "OpenClaw"),
		Client.WorkBuddy => (Path.Combine(LocalData, "Programs", "WorkBuddy", "WorkBuddy.exe"), null, "WorkBuddy"),
		Client.Hermes => (Path.Combine(LocalData, "Programs", "Hermes", "Hermes.exe"), null, "Hermes"),
		_ => (Path.Combine(LocalData, "Programs", "cursor", "Cursor.exe"), null, "Cursor")
	};

	/// <summary>
	/// The installed app behind "自动识别": the per-user install first, then a package, which opens
	/// through its AppsFolder identifier. Null when neither is found.
	/// </summary>
	public static LaunchTarget? Detect(Client client) {
		var install = Install(client);
		if (install.Executable is not null && File.Exists(install.Executable)) return new(install.Executable);
		string packages = Path.Combine(LocalData, "Packages");
		if (install.Package is null || !Directory.Exists(packages)) return null;
		string? family = Directory.EnumerateDirectories(packages, install.Package + "*").Select(Path.GetFileName).FirstOrDefault();
		return family is null ? null : new(family + "!App", true);
	}

	/// <summary>
	/// Asks every running copy of the app to close, waits up to five seconds, kills what is left
	/// and returns once all have exited. A file target matches by name and path; a packaged one by
	/// its process name.
	/// </summary>
	public static async Task StopAsync(Client client, LaunchTarget target) {
		string name = target.IsPackaged ? Install(client).Process : Path.GetFileNameWithoutExtension(target.Path);
		Process[] running = Process.GetProcessesByName(name).Where(process => target.IsPackaged || IsAt(process, target.Path)).ToArray();
		try {
			foreach (Process process in running) process.CloseMainWindow();
			await WaitForExitAsync(running, TimeSpan.FromSeconds(5));
			foreach (Process process in running)
				if (!process.HasExited) process.Kill();
			await WaitForExitAsync(running, TimeSpan.FromSeconds(10));
		} finally {
			foreach (Process process in running) process.Dispose();
		}
	}

	private static bool IsAt(Process process, string path) {
		try {
			return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? ""), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
		} catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) {
			// The process exited, or belongs to another user; neither is this user's app.
			return false;
		}
	}

	private static async Task WaitForExitAsync(Process[] processes, TimeSpan limit) {
		var watch = Stopwatch.StartNew();
		while (processes.Any(process => !process.HasExited) && watch.Elapsed < limit) await Task.Delay(100);
	}
}
