using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Misatra.Windows;

internal sealed partial class SetupWindow {
	/// <summary>
	/// Applies the form to the selected app, or with restore undoes the last apply from the
	/// receipt, then restarts the app. Cursor only opens. Expected failures end as a red status
	/// line.
	/// </summary>
	private async Task RunAsync(bool restore) {
		if (busy) return;
		var client = Selected;
		var name = WindowsClients.Name(client);
		busy = true;
		apply.Enabled = reset.Enabled = false;
		status.ForeColor = Navy;
		try {
			models.EndEdit();
			var rows = models.Rows.Cast<DataGridViewRow>().Select(row => new Model(row.Cells[0].Value as string ?? "", row.Cells[1].Value as string ?? "")).ToArray();
			// The form is checked before the app is looked for; Cursor has no form.
			var gateway = restore || client == Client.Cursor ? null : new Gateway(address.Text, key.Text, auth.SelectedIndex == 1, rows, client);
			// The chosen program wins over the detected one.
			var target = selectedApplications.GetValueOrDefault(client) ?? WindowsClients.Detect(client);
			if (target is null) throw new SetupException($"未找到 {name}。请点击“选择程序”指定它的程序文件。");
			if (client == Client.Cursor) {
				target.Open();
				status.Text = $"已打开 {name}。";
				return;
			}
			var files = new ConfigurationFiles(path.Text, Protect, Unprotect);
			PreparedConfiguration change;
			if (gateway is null) {
				change = files.Prepare(client, null);
				if (!change.HasChanges) {
					status.Text = $"{name} 没有需要恢复的设置。";
					return;
				}
			} else {
				foreach (var model in gateway.Models) {
					status.Text = $"正在测试 {model.Id}…";
					await gateway.VerifyAsync(client, model);
				}
				if (client == Client.Claude && target.HasObsoleteClaude()) throw new SetupException("当前 Claude 版本过旧，不支持自定义网关。请先升级 Claude。");
				change = files.Prepare(client, gateway, client == Client.OpenCode && target.IsLegacyOpenCode());
				if (!change.HasChanges) {
					status.Text = $"{name} 已在使用这些设置，无需修改。";
					return;
				}
			}
			status.Text = $"正在重启 {name}…";
			await WindowsClients.StopAsync(client, target);
			change.Commit();
			if (!restore && client == Client.Claude) {
				status.Text = "正在等待 Claude 加密保存 Key…";
				await ConfirmClaudeAsync(files, change, target);
			} else target.Open();
			status.Text = restore ? $"已恢复 {name} 的初始设置并重启。" : $"已应用到 {name} 并重启。";
		} catch (Exception error) when (Message(error) is { } message) {
			status.ForeColor = Color.Firebrick;
			status.Text = message;
		} finally {
			busy = false;
			apply.Enabled = reset.Enabled = true;
		}
	}

	/// <summary>
	/// The status line for an expected failure; null lets any other exception through.
	/// </summary>
	private static string? Message(Exception error) => error switch {
		SetupException => error.Message,
		HttpRequestException => "无法连接接口。请检查网络和接口地址。",
		OperationCanceledException => "接口测试超时。请检查网络和接口地址。",
		Win32Exception => "无法启动或停止所选应用。请检查程序位置。",
		IOException or UnauthorizedAccessException => "无法读写配置文件。请检查文件权限后重试。",
		CryptographicException => "恢复记录无法解密。",
		JsonException or Newtonsoft.Json.JsonException or Tomlyn.TomlException or YamlDotNet.Core.YamlException or DecoderFallbackException or InvalidOperationException => "现有配置文件无法解析。请检查文件内容。",
		_ => null
	};

	private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
	private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
