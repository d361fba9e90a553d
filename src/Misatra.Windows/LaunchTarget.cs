/*
 * Opens a program either by file path through the shell or, when packaged, by app ID through
 * explorer's AppsFolder, and reads the file's version resource to flag particular old releases.
 */
namespace Misatra.Windows;

using System.Diagnostics;

internal sealed record LaunchTarget(string Path, bool IsPackaged = false) {
    public bool IsExecutable => !IsPackaged && System.IO.Path.GetExtension(Path).Equals(".exe", StringComparison.OrdinalIgnoreCase);
    public void Open() {
        if (IsPackaged) {
            // A packaged app has no file to run, so explorer receives Path as an AppsFolder app
            // ID.
            ProcessStartInfo start = new("explorer.exe") { UseShellExecute = false };
            start.ArgumentList.Add("shell:AppsFolder\\" + Path);
            using Process _ = Process.Start(start)!;
            return;
        }
        ProcessStartInfo item = new(Path) { UseShellExecute = true };
        // Only .exe paths run with their own folder as working directory.
        if (IsExecutable) item.WorkingDirectory = System.IO.Path.GetDirectoryName(Path) ?? "";
        using Process? process = Process.Start(item);
    }
    public bool IsLegacyOpenCode() => File.Exists(Path) && FileVersionInfo.GetVersionInfo(Path).ProductMajorPart == 1;
    public bool HasObsoleteClaude() => File.Exists(Path) && Version.TryParse(FileVersionInfo.GetVersionInfo(Path).ProductVersion, out Version? version) && version.Major > 0 && version < new Version(4, 4212, 0);
}
