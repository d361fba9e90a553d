/*
 * Shows an offered update in a fixed-size dialog: a bold line with the offered and current
 * versions, the release notes as read-only text, a hidden progress bar, a status line and three
 * buttons. Install closes nothing and only raises InstallRequested. The download state is set from
 * outside through BeginDownload, SetProgress and ShowDownloadError, and the last of these puts the
 * buttons back for another try. Skip and later close the dialog through their DialogResult values,
 * Ignore and Cancel, which ShowDialog returns.
 */
namespace Misatra.Windows;

/// <summary>
/// Offers an available update: install (raises InstallRequested), skip this version (closes with
/// Ignore) or later (Cancel).
/// </summary>
internal sealed class UpdateWindow : Form {
	private static readonly Color Navy = Color.FromArgb(16, 32, 57);
	private static readonly Color Accent = Color.FromArgb(23, 87, 174);
	private static readonly Color Border = Color.FromArgb(198, 211, 229);
	private readonly Button install = Action("立即更新", true);
	private readonly Button skip = Action("跳过此版本");
	private readonly Button later = Action("稍后");
	private readonly ProgressBar progress = new() { Dock = DockStyle.Top, Visible = false, Margin = new(0, 8, 0, 0) };
	private readonly Label status = new() { AutoSize = true, ForeColor = Navy, Margin = new(0, 8, 0, 0) };

	public event EventHandler? InstallRequested;

	public UpdateWindow(string current, string available, string? notesMarkdown) {
		Text = "AI 切号工具 更新";
		Font = new("Microsoft YaHei UI", 10F);
		AutoScaleDimensions = new(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new(480, 360);
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		BackColor = Color.White;
		var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(18) };
		layout.RowStyles.Add(new(SizeType.AutoSize));
		// The second row holds the notes and takes all the height the auto-sized rows leave.
		layout.RowStyles.Add(new(SizeType.Percent, 100));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.Controls.Add(new Label { AutoSize = true, ForeColor = Navy, Text = $"有新版本可用：{available}（当前 {current}）", Font = new(Font.FontFamily, 12F, FontStyle.Bold) });
		// Both line-ending forms become CRLF, which a multiline TextBox needs before it breaks a
		// line. Replacing only "\n" would turn an existing CRLF into CR CR LF. For example,
		// "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
		layout.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Text = (notesMarkdown ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n") });
		layout.Controls.Add(progress);
		layout.Controls.Add(status);
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Margin = new(0, 10, 0, 0) };
		// With right-to-left flow, install sits at the right edge and later sits leftmost.
		buttons.Controls.AddRange([install, skip, later]);
		layout.Controls.Add(buttons);
		Controls.Add(layout);
		install.Click += (_, _) => InstallRequested?.Invoke(this, EventArgs.Empty);
		skip.DialogResult = DialogResult.Ignore;
		later.DialogResult = DialogResult.Cancel;
		CancelButton = later;
		ActiveControl = install;
	}

	public void BeginDownload() {
		// Later stays enabled, so Cancel or Escape can still close the dialog during a download.
		install.Enabled = skip.Enabled = false;
		progress.Value = 0;
		progress.Visible = true;
		status.ForeColor = Navy;
		status.Text = "正在下载更新…";
	}

	/// <summary>
	/// ProgressBar throws outside its default 0 to 100 range, so values are clamped first: 130
	/// becomes 100 and -5 becomes 0.
	/// </summary>
	public void SetProgress(int percent) => progress.Value = Math.Max(0, Math.Min(100, percent));

	public void ShowDownloadError() {
		install.Enabled = skip.Enabled = true;
		progress.Visible = false;
		status.ForeColor = Color.Firebrick;
		status.Text = "更新下载失败。请检查网络后重试。";
	}

	private static Button Action(string text, bool primary = false) {
		var button = new Button { Text = text, AutoSize = true, MinimumSize = new(0, 34), Padding = new(10, 3, 10, 3), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
		button.BackColor = primary ? Accent : Color.White;
		button.ForeColor = primary ? Color.White : Navy;
		button.FlatAppearance.BorderColor = primary ? Accent : Border;
		return button;
	}
}
