using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace MELLEBEX.Services;

/// <summary>
/// The app's own update, driven by the server:
/// GET /api/update/windows/{device_type}/ gives {"version","release_notes","force_update","minimum_version"}
/// (404 = nothing published), and .../download/ the zip of the new build.
/// Idle → Available → Downloading → Installing, or → Failed.
/// </summary>
public sealed class AppUpdateManager : INotifyPropertyChanged
{
    public static AppUpdateManager Instance { get; } = new();

    private const string DeviceType = "MELLEBEX";
    private readonly object _lock = new();
    private CancellationTokenSource? _downloadCts;
    private AppUpdateState _state = new AppUpdateState.Idle();

    private AppUpdateManager() { }

    /// <summary>When set, PropertyChanged is raised on this queue.</summary>
    public DispatcherQueue? DispatcherQueue { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AppUpdateState State
    {
        get { lock (_lock) return _state; }
        private set
        {
            lock (_lock) _state = value;
            var queue = DispatcherQueue;
            if (queue != null && !queue.HasThreadAccess)
                queue.TryEnqueue(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State))));
            else
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }
    }

    /// <summary>Stamped when any check starts.</summary>
    public DateTime LastCheckAttemptUtc { get; private set; }

    /// <summary>Never throws: a failed background check leaves the state as it was.</summary>
    public async Task CheckForUpdateAsync()
    {
        try { await CheckForUpdateOrThrowAsync().ConfigureAwait(false); }
        catch (Exception ex) { AppFileLogger.Write("ERROR", $"[AppUpdate] check failed: {ex.Message}"); }
    }

    /// <summary>Like CheckForUpdateAsync, but network and server errors reach the caller.</summary>
    public async Task CheckForUpdateOrThrowAsync()
    {
        LastCheckAttemptUtc = DateTime.UtcNow;
        using var http = CreateClient();
        using var resp = await http.GetAsync($"{AppConfig.ApiBaseUrl}/api/update/windows/{DeviceType}/").ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            ForceUpdateManager.Instance.ApplyCheckResult(false, null, null, null);
            if (State is AppUpdateState.Available) State = new AppUpdateState.Idle();
            return;
        }
        if (!resp.IsSuccessStatusCode)
            throw ServerErrorDescriber.HttpStatusError("App update", resp.StatusCode, body);

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        string? version = Str(root, "version");
        string? notes = Str(root, "release_notes");
        string? minimum = Str(root, "minimum_version");
        // A forced release locks only an app older than its minimum (or its version without one).
        bool force = root.TryGetProperty("force_update", out var f) && f.ValueKind == JsonValueKind.True
            && AppVersion.Compare(AppVersion.Current, string.IsNullOrWhiteSpace(minimum) ? version ?? "" : minimum) < 0;
        ForceUpdateManager.Instance.ApplyCheckResult(force, minimum, version, notes);

        if (State is AppUpdateState.Downloading or AppUpdateState.Installing) return;
        State = !string.IsNullOrEmpty(version) && AppVersion.Compare(version, AppVersion.Current) > 0
            ? new AppUpdateState.Available(version, notes)
            : new AppUpdateState.Idle();
    }

    /// <summary>Fire-and-forget: progress and the outcome arrive as state changes.</summary>
    public void DownloadAndInstall()
    {
        if (State is not AppUpdateState.Available available)
        {
            State = new AppUpdateState.Failed("No update is available.");
            return;
        }
        var cts = new CancellationTokenSource();
        lock (_lock) _downloadCts = cts;
        _ = Task.Run(() => DownloadAndInstallAsync(available.Version, cts.Token));
    }

    public void CancelDownload()
    {
        lock (_lock) _downloadCts?.Cancel();
    }

    private async Task DownloadAndInstallAsync(string version, CancellationToken ct)
    {
        var workDir = Path.Combine(Path.GetTempPath(), "MELLEBEX_update", version);
        try
        {
            State = new AppUpdateState.Downloading(0);
            Directory.CreateDirectory(workDir);
            var zipPath = Path.Combine(workDir, "update.zip");

            using (var http = CreateClient(Timeout.InfiniteTimeSpan))
            using (var resp = await http.GetAsync($"{AppConfig.ApiBaseUrl}/api/update/windows/{DeviceType}/download/",
                       HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw ServerErrorDescriber.HttpStatusError("App update download", resp.StatusCode,
                        await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                long? total = resp.Content.Headers.ContentLength;
                await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var dst = File.Create(zipPath);
                var buffer = new byte[81920];
                long received = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    received += n;
                    if (total > 0) State = new AppUpdateState.Downloading((double)received / total.Value);
                }
            }

            State = new AppUpdateState.Installing();
            var extractDir = Path.Combine(workDir, "files");
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(zipPath, extractDir);
            StartInstaller(extractDir);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            State = new AppUpdateState.Idle();
        }
        catch (Exception ex)
        {
            AppFileLogger.Write("ERROR", $"[AppUpdate] install failed: {ex.Message}");
            State = new AppUpdateState.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Hands the extracted build to a script that waits for this process to end, copies the files
    /// over the install folder and starts the app again; then the app exits.
    /// </summary>
    private void StartInstaller(string sourceDir)
    {
        var appDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var exe = Environment.ProcessPath ?? Path.Combine(appDir, "MELLEBEX.exe");
        var script = Path.Combine(Path.GetDirectoryName(sourceDir)!, "install.cmd");
        File.WriteAllText(script,
            "@echo off\r\n" +
            $":wait\r\ntasklist /FI \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 >nul & goto wait)\r\n" +
            $"xcopy /E /Y /Q \"{sourceDir}\\*\" \"{appDir}\\\"\r\n" +
            $"start \"\" \"{exe}\"\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
        });
        var queue = DispatcherQueue;
        if (queue != null) queue.TryEnqueue(() => Microsoft.UI.Xaml.Application.Current.Exit());
        else Environment.Exit(0);
    }

    private static HttpClient CreateClient(TimeSpan? timeout = null)
    {
        var http = ApiHttp.Create(timeout);
        var token = AuthManager.Instance.Token;
        if (!string.IsNullOrEmpty(token))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", token);
        return http;
    }

    private static string? Str(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;
}
