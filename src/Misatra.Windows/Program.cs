namespace Misatra.Windows;

using Velopack;

internal static class Program {
	[STAThread]
	private static void Main() {
		// Velopack's install, update and uninstall hooks run first and may exit here. Without this
		// call UpdateManager has no locator.
		VelopackApp.Build().Run();
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		using SetupWindow window = new();
		using WindowsUpdates updates = new(window);
		Application.Run(window);
	}
}
