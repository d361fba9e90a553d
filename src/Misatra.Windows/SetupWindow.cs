/*
 * Lets the user pick one of the Client values, fill in an endpoint address, key, auth scheme,
 * config file, program location and model rows for it, then apply or reset that setup. The sidebar
 * list and the compact drop-down mirror each other's index, and only the list's change handler
 * calls RefreshClient, which clears the fields and restores any config path or program the user
 * picked earlier. Those picks live in two per-client dictionaries, so they survive switching apps
 * but not closing the window. Apply and reset both go through RunAsync, and the busy flag cancels
 * closing while it is set. ConfirmClaudeAsync starts Claude and waits for a sealed key, and if
 * none appears it rolls the change back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Misatra.Windows;

internal sealed partial class SetupWindow : Form {
	/// <summary>
	/// Width in logical 96-DPI pixels. ScaleLogical converts it before it is used, so at 144 DPI
	/// the sidebar is 312 pixels wide.
	/// </summary>
	private const int SidebarWidth = 208;
	/// <summary>
	/// Logical client width below which the sidebar is hidden and the compact picker row is shown.
	/// At 144 DPI the threshold is 744 * 144 / 96 = 1116 pixels.
	/// </summary>
	private const int CompactWidth = 744;

	private static readonly Color Navy = Color.FromArgb(16, 32, 57);
	private static readonly Color Accent = Color.FromArgb(23, 87, 174);
	private static readonly Color SecondaryText = Color.FromArgb(67, 84, 109);
	private static readonly Color Border = Color.FromArgb(198, 211, 229);
	/// <summary>
	/// Items are Client enum values, not strings. Names come from the Format handler and the
	/// owner-drawn DrawApplication.
	/// </summary>
	private readonly ListBox appList = new() { AccessibleName = "应用", Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
	/// <summary>
	/// Holds display names in the same enum order as appList, so an index in one picks the same
	/// client in the other.
	/// </summary>
	private readonly ComboBox compactPicker = new() { AccessibleName = "应用", DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right };
	private readonly TextBox address = new() { AccessibleName = "接口地址", Anchor = AnchorStyles.Left | AnchorStyles.Right };
	private readonly TextBox key = new() { AccessibleName = "API Key", UseSystemPasswordChar = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
	private readonly ComboBox auth = new() { AccessibleName = "认证方式", DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right };
	private readonly TextBox path = new() { AccessibleName = "配置文件路径", ReadOnly = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
	private readonly Button browse = ActionButton("选择文件");
	private readonly TextBox executable = new() { AccessibleName = "应用程序位置", ReadOnly = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
	private readonly Button browseExecutable = ActionButton("选择程序");
	private readonly Label title = new() { AccessibleName = "当前应用", AutoSize = true };
	private readonly Button officialDownload = ActionButton("官方下载");
	private readonly ContextMenuStrip downloadMenu = new();
	private readonly Label protocol = new() { AutoSize = true, ForeColor = SecondaryText };
	private readonly Label status = new() { AccessibleName = "操作状态", AutoSize = true, MinimumSize = new Size(0, 21), ForeColor = Navy, Margin = new(0, 0, 0, 6) };
	private readonly Button addModel = ActionButton("添加模型");
	private readonly Button removeModel = ActionButton("移除所选");
	private readonly Button apply = ActionButton("应用并重启", true);
	private readonly Button reset = ActionButton("恢复初始设置");
	/// <summary>
	/// Column 0 holds the model id and column 1 an optional display name. RefreshClient hides
	/// column 1 for WorkBuddy.
	/// </summary>
	private readonly DataGridView models = new() { AccessibleName = "模型列表", Dock = DockStyle.Top, Height = 150, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders, MultiSelect = false, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, GridColor = Border, SelectionMode = DataGridViewSelectionMode.CellSelect };
	private readonly TableLayoutPanel form = StackedTable();
	private readonly TableLayoutPanel pathRow = FieldTable();
	private readonly TableLayoutPanel executableRow = FieldTable();
	private readonly TableLayoutPanel compactRow = FieldTable();
	private readonly Label guidance = new() { AutoSize = true, Visible = false, Margin = new(0, 12, 0, 0), Text = "打开应用后，前往 Settings → Models → API Keys。" };
	private readonly TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
	private readonly TableLayoutPanel sidebar = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = new(14, 18, 14, 14), BackColor = Navy };
	/// <summary>
	/// Config file paths the user picked, per client. RefreshClient falls back to
	/// WindowsClients.ConfigurationPath when a client has none.
	/// </summary>
	private readonly Dictionary<Client, string> selectedPaths = [];
	/// <summary>
	/// Programs the user picked, per client. A missing entry shows as automatic detection in the
	/// executable box.
	/// </summary>
	private readonly Dictionary<Client, LaunchTarget> selectedApplications = [];
	/// <summary>
	/// Read by FormClosing to block closing and exposed through IsApplyingConfiguration.
	/// </summary>
	private bool busy;

	public SetupWindow() {
		SuspendLayout();
		Text = "AI 切号工具";
		var processPath = Environment.ProcessPath;
		// If extraction yields null, the form keeps its current icon.
		if (processPath is not null) Icon = Icon.ExtractAssociatedIcon(processPath) ?? Icon;
		StartPosition = FormStartPosition.CenterScreen;
		AutoScaleDimensions = new(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		Font = new("Microsoft YaHei UI", 10F);
		ClientSize = new(930, 660);
		MinimumSize = new(550, 390);
		BackColor = Color.White;
		// Absolute sidebar column; UpdateResponsiveLayout later sets its width to 0 or the scaled
		// SidebarWidth.
		layout.ColumnStyles.Add(new(SizeType.Absolute, SidebarWidth));
		layout.ColumnStyles.Add(new(SizeType.Percent, 100));
		layout.RowStyles.Add(new(SizeType.Percent, 100));
		Controls.Add(layout);
		BuildSidebar();
		BuildDetails();
		browse.Click += ChoosePath;
		browseExecutable.Click += ChooseExecutable;
		officialDownload.Click += (_, _) => {
			// With exactly one download the link opens directly. Otherwise the drop-down menu
			// opens below the button's right edge.
			var downloads = WindowsClients.OfficialDownloads(Selected);
			if (downloads.Length == 1) OpenOfficialDownload(downloads[0].Address);
			else downloadMenu.Show(officialDownload, new(officialDownload.Width, officialDownload.Height), ToolStripDropDownDirection.BelowLeft);
		};
		// The menu entries are built once from Cursor's download list, each capturing its own
		// address.
		foreach (var download in WindowsClients.OfficialDownloads(Client.Cursor))
			downloadMenu.Items.Add($"{download.Name} 官方下载", null, (_, _) => OpenOfficialDownload(download.Address));
		// The menu is not in any Controls collection, so it is disposed explicitly along with the
		// form.
		Disposed += (_, _) => downloadMenu.Dispose();
		addModel.Click += (_, _) => {
			// Rows.Add returns the new row's index. The new row's first cell is made current and
			// edited at once, so the user can type the model id straight away.
			var row = models.Rows.Add();
			models.CurrentCell = models.Rows[row].Cells[0];
			models.Focus();
			models.BeginEdit(true);
		};
		// At least one row is kept, so the grid never becomes empty through this button.
		removeModel.Click += (_, _) => { if (models.Rows.Count > 1 && models.CurrentRow is not null) models.Rows.Remove(models.CurrentRow); };
		models.RowsAdded += (_, _) => UpdateModelActions();
		models.RowsRemoved += (_, _) => UpdateModelActions();
		// Copies the index to the compact picker, then RefreshClient reloads every field for the
		// newly selected client.
		appList.SelectedIndexChanged += (_, _) => {
			compactPicker.SelectedIndex = appList.SelectedIndex;
			RefreshClient();
		};
		// Forwards the compact selection to the list, whose handler does the refresh.
		compactPicker.SelectedIndexChanged += (_, _) => appList.SelectedIndex = compactPicker.SelectedIndex;
		apply.Click += async (_, _) => await RunAsync(false);
		reset.Click += async (_, _) => await RunAsync(true);
		// Closing is refused while a configuration run is in progress.
		FormClosing += (_, e) => { if (busy) e.Cancel = true; };
		SizeChanged += (_, _) => UpdateResponsiveLayout();
		appList.FontChanged += (_, _) => UpdateResponsiveLayout();
		// Selecting the first client fires the list handler, which fills the fields before the
		// window is shown.
		appList.SelectedIndex = 0;
		UpdateResponsiveLayout();
		ResumeLayout(true);
	}

	/// <summary>
	/// Falls back to Claude when the list has no selection.
	/// </summary>
	private Client Selected => (Client?)appList.SelectedItem ?? Client.Claude;

	internal bool IsApplyingConfiguration => busy;

	/// <summary>
	/// Clamps the minimum size and the size to the screen's working area, then centres the window.
	/// For example, a 1280x600 working area turns a 930x660 window into 930x600, placed 175 pixels
	/// from the left.
	/// </summary>
	protected override void OnShown(EventArgs e) {
		var area = Screen.FromControl(this).WorkingArea;
		MinimumSize = new(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
		Size = new(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
		Location = new(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
		base.OnShown(e);
	}

	private void BuildSidebar() {
		sidebar.RowStyles.Add(new(SizeType.AutoSize));
		sidebar.RowStyles.Add(new(SizeType.Percent, 100));
		var header = new FlowLayoutPanel { AutoSize = true, Margin = new(0, 0, 0, 8) };
		// The logo appears only when the form has an icon.
		if (Icon is { } icon) {
			var logo = new PictureBox { Image = icon.ToBitmap(), Size = new(25, 25), SizeMode = PictureBoxSizeMode.Zoom, Margin = new(0, 0, 4, 0) };
			// ToBitmap creates a new image, so the picture box disposes it with itself.
			logo.Disposed += (_, _) => logo.Image?.Dispose();
			header.Controls.Add(logo);
		}
		header.Controls.Add(new Label { Text = "应用", AutoSize = true, ForeColor = Color.White, Margin = new(0, 5, 0, 0) });
		sidebar.Controls.Add(header, 0, 0);
		appList.BackColor = Navy;
		appList.ForeColor = Color.White;
		appList.Margin = Padding.Empty;
		appList.DrawMode = DrawMode.OwnerDrawFixed;
		appList.DrawItem += DrawApplication;
		appList.FormattingEnabled = true;
		// The list text becomes the client's display name instead of the enum name.
		appList.Format += (_, e) => { if (e.ListItem is Client client) e.Value = WindowsClients.Name(client); };
		// Both selectors are filled in one pass over the same enum order, which the index
		// mirroring depends on.
		foreach (Client client in Enum.GetValues<Client>()) { appList.Items.Add(client); compactPicker.Items.Add(WindowsClients.Name(client)); }
		sidebar.Controls.Add(appList, 0, 1);
		layout.Controls.Add(sidebar, 0, 0);
	}

	private void BuildDetails() {
		// Four rows: the compact picker, the heading, the scrollable form taking the remaining
		// height, and the footer.
		var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty, Padding = new(22, 17, 22, 14) };
		right.RowStyles.Add(new(SizeType.AutoSize));
		right.RowStyles.Add(new(SizeType.AutoSize));
		right.RowStyles.Add(new(SizeType.Percent, 100));
		right.RowStyles.Add(new(SizeType.AutoSize));
		AddField(compactRow, "应用", compactPicker);
		right.Controls.Add(compactRow, 0, 0);
		var heading = StackedTable();
		heading.ColumnCount = 2;
		heading.ColumnStyles.Add(new(SizeType.Percent, 100));
		heading.ColumnStyles.Add(new(SizeType.AutoSize));
		heading.Margin = new(0, 0, 0, 14);
		title.Font = new(Font.FontFamily, 18F, FontStyle.Bold);
		title.ForeColor = Navy;
		title.Anchor = AnchorStyles.Left;
		title.Margin = new(0, 0, 8, 0);
		officialDownload.Anchor = AnchorStyles.Right;
		officialDownload.Margin = Padding.Empty;
		officialDownload.AccessibleName = "官方下载";
		protocol.Margin = new(0, 3, 0, 0);
		heading.Controls.Add(title, 0, 0);
		heading.Controls.Add(officialDownload, 1, 0);
		heading.Controls.Add(protocol, 0, 1);
		heading.SetColumnSpan(protocol, 2);
		right.Controls.Add(heading, 0, 1);
		// The content table auto-sizes to its children, so the scroller shows scrollbars once the
		// form is taller than the space left.
		var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
		var content = StackedTable();
		content.Controls.Add(form);
		content.Controls.Add(guidance);
		scroller.Controls.Add(content);
		right.Controls.Add(scroller, 0, 2);
		BuildForm();

		var footer = StackedTable();
		footer.Margin = new(0, 12, 0, 0);
		footer.Controls.Add(status);
		var actions = ButtonRow(FlowDirection.RightToLeft);
		actions.Controls.Add(apply);
		actions.Controls.Add(reset);
		footer.Controls.Add(actions);
		// Caps the status label's width at the footer width so long messages wrap. The value stays
		// at least 1, because a width of 0 would remove the limit.
		footer.SizeChanged += (_, _) => {
			var width = Math.Max(1, footer.ClientSize.Width);
			if (status.MaximumSize.Width != width) status.MaximumSize = new(width, 0);
		};
		right.Controls.Add(footer, 0, 3);
		layout.Controls.Add(right, 1, 0);
	}

	private void BuildForm() {
		var fields = FieldTable();
		// Index 0 is Bearer, which RefreshClient selects for every client.
		auth.Items.AddRange(["Bearer", "x-api-key"]);
		AddField(fields, "接口地址", address);
		AddField(fields, "API Key", key);
		AddField(fields, "认证方式", auth);
		form.Controls.Add(fields);
		AddField(pathRow, "配置位置", PathPicker(path, browse));
		form.Controls.Add(pathRow);
		AddField(executableRow, "程序位置", PathPicker(executable, browseExecutable));
		form.Controls.Add(executableRow);
		form.Controls.Add(new Label { Text = "模型", ForeColor = Navy, AutoSize = true, Margin = new(0, 15, 0, 6) });
		models.Margin = Padding.Empty;
		models.EnableHeadersVisualStyles = false;
		models.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 242, 250);
		models.ColumnHeadersDefaultCellStyle.ForeColor = Navy;
		models.ColumnHeadersDefaultCellStyle.Padding = new(5, 4, 5, 4);
		models.DefaultCellStyle.Padding = new(5, 3, 5, 3);
		models.DefaultCellStyle.SelectionBackColor = Color.FromArgb(225, 237, 253);
		models.DefaultCellStyle.SelectionForeColor = Navy;
		// The fill weights split the grid's width about 57 to 43 between the two columns.
		models.Columns.Add(new DataGridViewTextBoxColumn { Name = "modelId", HeaderText = "Model ID", FillWeight = 57 });
		models.Columns.Add(new DataGridViewTextBoxColumn { Name = "modelName", HeaderText = "显示名称（选填）", FillWeight = 43 });
		form.Controls.Add(models);
		var rowButtons = ButtonRow(FlowDirection.LeftToRight);
		rowButtons.Margin = new(0, 6, 0, 2);
		rowButtons.Controls.Add(addModel);
		rowButtons.Controls.Add(removeModel);
		form.Controls.Add(rowButtons);
		form.Controls.Add(new Label { AutoSize = true, Text = "填写模型供应商提供的 Model ID。", ForeColor = SecondaryText, Margin = new(0, 4, 0, 5) });
	}

	private void DrawApplication(object? sender, DrawItemEventArgs e) {
		// Index is -1 when there is no item to draw.
		if (e.Index < 0) return;
		using var brush = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? Accent : Navy);
		e.Graphics.FillRectangle(brush, e.Bounds);
		// Text is inset by 8 logical pixels on both sides and ends with an ellipsis if it is too
		// long.
		var textBounds = Rectangle.Inflate(e.Bounds, -ScaleLogical(8), 0);
		TextRenderer.DrawText(e.Graphics, WindowsClients.Name((Client)appList.Items[e.Index]!), appList.Font, textBounds, Color.White,
			TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
		e.DrawFocusRectangle();
	}

	/// <summary>
	/// Scales by the current DPI. At 120 DPI, 8 becomes round(8 * 120 / 96) = 10.
	/// </summary>
	private int ScaleLogical(int pixels) => (int)Math.Round(pixels * CurrentAutoScaleDimensions.Width / 96D);

	private void UpdateResponsiveLayout() {
		// Compact mode is chosen only from the window width. At 96 DPI a 700-pixel client area is
		// compact and an 800-pixel one is not.
		var compact = ClientSize.Width < ScaleLogical(CompactWidth);
		var sidebarWidth = compact ? 0 : ScaleLogical(SidebarWidth);
		// The width is written only when it differs, so repeated resize events do not trigger
		// extra layouts.
		if (layout.ColumnStyles[0].Width != sidebarWidth) layout.ColumnStyles[0].Width = sidebarWidth;
		sidebar.Visible = !compact;
		compactRow.Visible = compact;
		// The row height follows the list font plus 15 logical pixels, so the list is recalculated
		// when its font changes as well as on resize.
		var rowHeight = appList.Font.Height + ScaleLogical(15);
		if (appList.ItemHeight != rowHeight) appList.ItemHeight = rowHeight;
	}

	private static TableLayoutPanel PathPicker(TextBox field, Button pick) {
		var panel = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
		panel.ColumnStyles.Add(new(SizeType.Percent, 100));
		panel.ColumnStyles.Add(new(SizeType.AutoSize));
		panel.RowStyles.Add(new(SizeType.AutoSize));
		panel.Controls.Add(field, 0, 0);
		panel.Controls.Add(pick, 1, 0);
		return panel;
	}

	/// <summary>
	/// Single-column table that grows and shrinks with its children and docks at the top.
	/// </summary>
	private static TableLayoutPanel StackedTable() => new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
	private static TableLayoutPanel FieldTable() {
		var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, Margin = Padding.Empty };
		// The label column is a fixed 108 pixels and is not passed through ScaleLogical.
		panel.ColumnStyles.Add(new(SizeType.Absolute, 108));
		panel.ColumnStyles.Add(new(SizeType.Percent, 100));
		return panel;
	}

	private static FlowLayoutPanel ButtonRow(FlowDirection direction) => new() { Dock = DockStyle.Top, FlowDirection = direction, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };

	/// <summary>
	/// The primary button has an accent fill with white text; the others are white with navy text
	/// and a border in the Border colour.
	/// </summary>
	private static Button ActionButton(string text, bool primary = false) {
		var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new(0, 34), Padding = new(10, 3, 10, 3) };
		button.FlatStyle = FlatStyle.Flat;
		button.BackColor = primary ? Accent : Color.White;
		button.ForeColor = primary ? Color.White : Navy;
		button.UseVisualStyleBackColor = false;
		button.FlatAppearance.BorderColor = primary ? Accent : Border;
		return button;
	}

	private static void AddField(TableLayoutPanel table, string label, Control input) {
		// New rows go at the current RowStyles count, so each call appends a row. This holds only
		// if rows are added to the table through this method.
		var row = table.RowStyles.Count;
		table.RowStyles.Add(new(SizeType.AutoSize));
		table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Navy, Margin = new(0, 7, 6, 7) }, 0, row);
		input.Margin = new(0, 5, 0, 5);
		table.Controls.Add(input, 1, row);
	}

	private void ChoosePath(object? sender, EventArgs args) {
		// Codex and WorkBuddy are limited to one exact file name, Hermes to YAML, and the rest to
		// JSON or JSONC.
		var filter = Selected == Client.Codex ? "Codex 配置文件|config.toml" :
			Selected == Client.WorkBuddy ? "WorkBuddy 模型配置文件|models.json" :
			Selected == Client.Hermes ? "Hermes 配置文件|*.yaml;*.yml" : "配置文件|*.json;*.jsonc";
		using var dialog = new OpenFileDialog { Title = "选择应用当前使用的配置文件", FileName = path.Text, Filter = filter };
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		// A typed-in name can get past the dialog filter, so Codex and WorkBuddy picks are checked
		// again by file name, ignoring case. Other clients accept any chosen file.
		var requiredName = Selected == Client.Codex ? "config.toml" : Selected == Client.WorkBuddy ? "models.json" : null;
		if (requiredName is not null && !Path.GetFileName(dialog.FileName).Equals(requiredName, StringComparison.OrdinalIgnoreCase)) {
			status.Text = $"请选择应用当前使用的 {requiredName}。";
			return;
		}
		// The pick is stored for the client and shown in the box in one step.
		selectedPaths[Selected] = path.Text = dialog.FileName;
	}

	private void ChooseExecutable(object? sender, EventArgs args) {
		using var dialog = new OpenFileDialog { Title = $"选择 {WindowsClients.Name(Selected)} 的程序文件", Filter = "应用程序|*.exe" };
		// Reopens the dialog on the previous choice for this client, if there is one.
		if (selectedApplications.TryGetValue(Selected, out var current)) dialog.FileName = current.Path;
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		var target = new LaunchTarget(dialog.FileName, false);
		// Rejects anything LaunchTarget does not treat as executable, as well as this tool's own
		// program.
		if (!target.IsExecutable || string.Equals(target.Path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) {
			status.Text = "请选择所选应用的 .exe 文件。";
			return;
		}
		selectedApplications[Selected] = target;
		executable.Text = target.Path;
		// Clears any earlier error once a valid program is chosen.
		status.Text = "";
	}

	private void RefreshClient() {
		var client = Selected;
		title.Text = WindowsClients.Name(client);
		var downloads = WindowsClients.OfficialDownloads(client);
		officialDownload.Text = downloads.Length == 1 ? downloads[0].Name + " 官方下载" : "官方下载 ▾";
		protocol.Text = WindowsClients.Protocol(client);
		status.Text = "";
		address.Clear();
		key.Clear();
		auth.SelectedIndex = 0;
		// Auth scheme selection is turned off for WorkBuddy and Hermes.
		auth.Enabled = client is not Client.WorkBuddy and not Client.Hermes;
		models.Columns[1].Visible = client != Client.WorkBuddy;
		models.Rows.Clear();
		// Starts each client with one empty model row and no highlighted cell.
		models.Rows.Add();
		models.ClearSelection();
		UpdateModelActions();
		// Claude has no config file picker; its path is display-only.
		browse.Visible = client != Client.Claude;
		path.Text = selectedPaths.GetValueOrDefault(client, WindowsClients.ConfigurationPath(client));
		// Without a chosen program the box shows a placeholder meaning automatic detection.
		executable.Text = selectedApplications.GetValueOrDefault(client)?.Path ?? "自动识别";
		// Cursor shows only the guidance text. The main button then opens the app, and reset is
		// hidden.
		var guide = client == Client.Cursor;
		form.Visible = !guide;
		guidance.Visible = guide;
		reset.Visible = !guide;
		apply.Text = guide ? "打开应用" : "应用并重启";
	}

	private void UpdateModelActions() {
		// Hermes cannot add model rows, which also disables removal. Elsewhere, removal needs more
		// than one row.
		addModel.Enabled = Selected != Client.Hermes;
		removeModel.Enabled = addModel.Enabled && models.Rows.Count > 1;
	}

	private void OpenOfficialDownload(string address) {
		// Shell execution hands the address to the system's default handler. A Win32Exception here
		// is shown as a red status message.
		try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
		catch (Win32Exception) { status.ForeColor = Color.Firebrick; status.Text = "无法打开浏览器。请检查系统的默认浏览器设置。"; }
	}

	/// <summary>
	/// Starts Claude and polls ClaudeSealedKey up to 80 times, 250 ms apart, for about 20 seconds,
	/// returning on the first success. On timeout or a listed error it stops Claude, rolls back the
	/// prepared change, tries to start Claude again and throws SetupException.
	/// </summary>
	private static async Task ConfirmClaudeAsync(ConfigurationFiles files, PreparedConfiguration change, LaunchTarget target) {
		try {
			target.Open();
			for (var attempt = 0; attempt < 80; attempt++) {
				if (files.ClaudeSealedKey()) return;
				await Task.Delay(250);
			}
		} catch (Exception error) when (error is Win32Exception or System.Runtime.InteropServices.COMException or IOException or JsonException) {
			// Fall through to the same rollback used when Claude does not emit a credential.
		}
		// The finally block runs the rollback even if stopping Claude throws.
		try { await WindowsClients.StopAsync(Client.Claude, target); }
		finally { change.Rollback(); }
		// Errors from the restart are swallowed so that the SetupException below is what the
		// caller sees.
		try { target.Open(); }
		catch (Exception error) when (error is Win32Exception or System.Runtime.InteropServices.COMException or IOException) { }
		throw new SetupException("Claude 未确认加密保存 Key，已恢复原配置。请升级 Claude 或使用应用内配置。");
	}
}
