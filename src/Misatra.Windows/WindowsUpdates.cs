/*
 * Checks a signed web feed for newer Velopack releases and offers them in a dialog over the setup
 * window. For an installed build, checks run when the window is shown and every four hours, and a
 * version the user chose to skip is not offered again. SignedWindowsUpdateSource verifies the
 * feed's RSA signature, channel and assets before Velopack sees them, and downloads packages in 8
 * MiB ranges checked against their expected offsets and lengths.
 */
namespace Misatra.Windows;

using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

internal sealed class WindowsUpdates : IDisposable {
    private const string UpdatePreferences = @"Software\Misatra\CloudSwitcher\Updates";
    private readonly SetupWindow window;
    private readonly UpdateManager manager;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = (int)TimeSpan.FromHours(4).TotalMilliseconds };
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set before the first await, so a timer tick during a running check or an open dialog returns
    /// at once instead of stacking a second prompt.
    /// </summary>
    private bool checking;

    public WindowsUpdates(SetupWindow window) {
        this.window = window;
        string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        string channel = "win-" + architecture;
        manager = new UpdateManager(new SignedWindowsUpdateSource(architecture), new UpdateOptions { ExplicitChannel = channel }, null);
        // Without a Velopack install, no check is ever scheduled and the timer never starts.
        if (!manager.IsInstalled) return;
        window.Shown += async (_, _) => await CheckAsync();
        timer.Tick += async (_, _) => await CheckAsync();
        timer.Start();
    }

    private async Task CheckAsync() {
        if (checking || !CanPrompt()) return;
        checking = true;
        try {
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            // Rechecked because the window may have been hidden, closed or started applying
            // configuration while the feed was fetched.
            if (update is null || !CanPrompt()) return;
            VelopackAsset release = update.TargetFullRelease;
            string version = release.Version!.ToString();
            if (Equals(Registry.GetValue(@"HKEY_CURRENT_USER\" + UpdatePreferences, "SkippedVersion", null), version)) return;
            using UpdateWindow prompt = new(manager.CurrentVersion?.ToString() ?? Application.ProductVersion, version, release.NotesMarkdown);
            prompt.InstallRequested += async (_, _) => {
                prompt.BeginDownload();
                // Created on the UI thread, so download reports reach SetProgress on that thread.
                Progress<int> progress = new(prompt.SetProgress);
                try {
                    await manager.DownloadUpdatesAsync(update, value => ((IProgress<int>)progress).Report(value), lifetime.Token);
                    // Disposal cancels lifetime, so a closing app does not restart into the
                    // update.
                    if (!lifetime.IsCancellationRequested) manager.ApplyUpdatesAndRestart(release);
                } catch (Exception ex) {
                    Trace.WriteLine("Windows update failed: " + ex.GetType().Name);
                    if (!prompt.IsDisposed) prompt.ShowDownloadError();
                }
            };
            // Only Ignore records the version as skipped; other dialog results store nothing.
            if (prompt.ShowDialog(window) == DialogResult.Ignore) {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(UpdatePreferences)!;
                key.SetValue("SkippedVersion", version);
            }
        } catch (Exception ex) {
            Trace.WriteLine("Windows update check failed: " + ex.GetType().Name);
        } finally {
            checking = false;
        }
    }

    private bool CanPrompt() => !lifetime.IsCancellationRequested && !window.IsDisposed && window.Visible && !window.IsApplyingConfiguration;
    /// <summary>
    /// Cancelling lifetime also aborts a running download and makes CanPrompt false for any check
    /// still awaiting.
    /// </summary>
    public void Dispose() { timer.Dispose(); lifetime.Cancel(); lifetime.Dispose(); }
}

internal sealed class SignedWindowsUpdateSource(string architecture) : SimpleWebSource(UpdateFeed(architecture)) {
    private sealed record Envelope(string Payload, string Signature);
    private sealed record Manifest(string Channel, string Releases);
    /// <summary>
    /// Redirect responses are not followed, and buffered reads such as the signed feed are capped
    /// at 1 MiB.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) {
        Timeout = TimeSpan.FromSeconds(20),
        MaxResponseContentBufferSize = 1 << 20
    };
    /// <summary>
    /// The trailing slash lets relative URIs such as packages/ resolve inside the architecture
    /// folder rather than replacing it.
    /// </summary>
    private static string UpdateFeed(string architecture) => (typeof(SignedWindowsUpdateSource).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "UpdateBaseUrl")?.Value ?? "https://203.0.113.10").TrimEnd('/') + "/updates/windows-" + architecture + "/";
    public override async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset release, string localFile, Action<int>? progress, CancellationToken cancelToken) {
        using FileStream output = new(localFile, FileMode.Create, FileAccess.Write, FileShare.None);
        const int chunkSize = 8 << 20;
        // Example: a 20971520-byte package is fetched as 0–8388607, 8388608–16777215, then
        // 16777216–20971519, and the loop stops once the file length equals the size.
        for (long offset = 0; release.Size == 0 || offset < release.Size; offset += chunkSize) {
            long end = release.Size == 0 ? offset + chunkSize - 1 : Math.Min(release.Size - 1, offset + chunkSize - 1);
            await DownloadRangeAsync(new Uri(BaseUri, "packages/" + release.FileName), output, offset, end, release.Size, cancelToken);
            progress?.Invoke(release.Size == 0 ? 1 : (int)((output.Length * 100) / release.Size));
            if (release.Size == 0 || output.Length == release.Size) break;
        }
        output.Flush();
    }
    private static async Task DownloadRangeAsync(Uri uri, FileStream output, long start, long end, long size, CancellationToken cancelToken) {
        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
        // Each range gets its own three-minute limit, still cancelled early by the caller's token.
        budget.CancelAfter(TimeSpan.FromMinutes(3));
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.Range = new RangeHeaderValue(start, end);
        using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token);
        response.EnsureSuccessStatusCode();
        // A server that ignores Range may answer the first request with 200 and the whole file;
        // that is accepted only at offset 0, with the full size expected.
        bool full = start == 0 && response.StatusCode == HttpStatusCode.OK;
        ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
        long expectedLength = full ? size : end - start + 1;
        // Otherwise the reply must be 206 with a Content-Range matching the requested bounds and
        // total size; the Content-Length check applies in both cases, since && binds tighter than
        // ||.
        if (!full && (response.StatusCode != HttpStatusCode.PartialContent || range is null || range.From != start || range.To != end || range.Length != size) || response.Content.Headers.ContentLength != expectedLength) throw new InvalidDataException("Invalid Windows update response length or range.");
        await response.Content.CopyToAsync(output, budget.Token);
        // A short body would leave the next range writing at the wrong offset, so the stream
        // position must land exactly at the range end.
        if (output.Position != start + expectedLength) throw new IOException("Incomplete Windows update range.");
    }
    public override async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null) {
        if (channel != "win-" + architecture) throw new InvalidDataException("Unexpected Windows update architecture.");
        byte[] signed = await Http.GetByteArrayAsync(new Uri(BaseUri, "confirmed.signed.json"));
        using Stream resource = typeof(SignedWindowsUpdateSource).Assembly.GetManifestResourceStream("WindowsUpdatePublicKey.pem") ?? throw new InvalidOperationException("Windows update public key is missing.");
        using StreamReader reader = new(resource);
        return VerifyFeed(signed, channel, await reader.ReadToEndAsync());
    }
    internal static VelopackAssetFeed VerifyFeed(byte[] signed, string channel, string publicKey) {
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(signed) ?? throw new InvalidDataException("Invalid signed update feed.");
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        // The signature covers the decoded payload bytes, so the manifest is parsed only after
        // they verify.
        if (!rsa.VerifyData(payload, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Invalid update signature.");
        Manifest? manifest = JsonSerializer.Deserialize<Manifest>(payload);
        // The signed channel ties the feed to one architecture, so a valid feed for the other
        // build is refused.
        if (manifest?.Channel != channel) throw new InvalidDataException("Update feed channel does not match this build.");
        VelopackAssetFeed feed = VelopackAssetFeed.FromJson(manifest!.Releases);
        // Every asset must be a full package with positive size, a 64-character hex SHA-256 and a
        // .nupkg name of only ASCII letters, digits, '-', '.' and '_', so no slash can lead
        // outside packages/; one bad asset rejects the whole feed.
        foreach (VelopackAsset asset in feed.Assets)
            if (asset.PackageId != "SollaZa" || asset.Type != VelopackAssetType.Full || asset.Size <= 0
                || asset.SHA256 is not { Length: 64 } || asset.SHA256.Any(c => !Uri.IsHexDigit(c))
                || !asset.FileName.EndsWith(".nupkg", StringComparison.Ordinal)
                || asset.FileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
                throw new InvalidDataException("Invalid Windows update asset.");
        return feed;
    }
}
