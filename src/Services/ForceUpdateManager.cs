/*
 * Decides whether the app must lock behind a force-update overlay by merging two signals: the
 * force_update result that AppUpdateManager passes to ApplyCheckResult, and HTTP 426 responses
 * passed to OnUpgradeRequired. Start must run once first. It restores the last required minimum
 * version from a per-user registry value, hooks API address changes and firmware flow completion,
 * and schedules checks. Every state change goes through Set, which updates IsRequired,
 * MinimumVersion and ReleaseNotes under a lock and raises Changed only when a value differs. The
 * registry value keeps a required update in force across restarts until the running version
 * reaches it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MELLEBEX.Services
{
    /// <summary>
    /// 彙整所有 force_update 訊號來源，決定是否先鎖定應用程式畫面：
    ///   1. /app-update/latest 回傳 force_update=true
    ///   2. HTTP 426 Upgrade Required（最低版本守門）
    /// 皆未啟動時，強制更新遮罩不顯示。
    /// 前端遮罩統一沿用後端 API 回傳的 latest_version / minimum_version。
    /// </summary>
    public sealed class ForceUpdateManager
    {
        /// <summary>
        /// Created eagerly and shared app-wide; the private constructor below blocks other
        /// instances.
        /// </summary>
        private static readonly ForceUpdateManager s_instance = new();
        public static ForceUpdateManager Instance => s_instance;

        /// <summary>
        /// Key under HKEY_CURRENT_USER; the value name inside it depends on the API environment
        /// (see CacheValueName).
        /// </summary>
        private const string RegPath = @"SOFTWARE\MELLEBEX\ForceUpdate";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
        /// <summary>
        /// Throttle window measured against AppUpdateManager's last attempt, so checks started
        /// elsewhere also count toward it.
        /// </summary>
        private static readonly TimeSpan MinCheckGap = TimeSpan.FromSeconds(60);

        private Timer? _timer;
        private bool _started;
        /// <summary>
        /// Used as an atomic flag through Interlocked: 0 when idle, 1 while an HTTP 426 recheck
        /// task runs.
        /// </summary>
        private int _recheckRunning;
        private bool _firmwareUiFlowActive;
        /// <summary>
        /// Guards _started in Start and the three state properties written in Set.
        /// </summary>
        private readonly object _lock = new();

        private ForceUpdateManager() { }

        /// <summary>目前是否需要強制更新（任一訊號來源成立）。</summary>
        public bool IsRequired { get; private set; }

        /// <summary>需要更新時的最低版本。</summary>
        public string MinimumVersion { get; private set; } = "";

        /// <summary>後端回傳的更新說明文字。</summary>
        public string ReleaseNotes { get; private set; } = "";

        /// <summary>
        /// Ai9 強制 FW 更新畫面啟動期間設為 true，期間壓制 App 升級這層遮罩（以該畫面自己的 UI 為主，
        /// App 版本夠而 FW 版本不夠時不應蓋掉 FW 更新畫面的進度條、按鈕、錯誤文字）。
        /// </summary>
        public bool FirmwareUiFlowActive
        {
            get => _firmwareUiFlowActive;
            set
            {
                // Writes that don't change the value raise nothing, so repeated toggles from the
                // firmware screen don't make subscribers re-render.
                if (_firmwareUiFlowActive == value) return;
                _firmwareUiFlowActive = value;
                Changed?.Invoke();
            }
        }

        /// <summary>實際是否該顯示強制更新遮罩（效果用，僅供遮罩自身 UI 綁定；寫業務判斷請一律用 IsRequired）。</summary>
        public bool ShouldShowOverlay => IsRequired && !_firmwareUiFlowActive && !FirmwareUpdateService.IsFlowRunning;

        /// <summary>IsRequired / FirmwareUiFlowActive / ShouldShowOverlay 有變時觸發，UI 端訂閱以更新遮罩顯示。</summary>
        public event Action? Changed;

        /// <summary>App 啟動時呼叫一次，負責背景自動檢查。</summary>
        public void Start()
        {
            // The flag check and set happen under the lock, so concurrent callers subscribe the
            // handlers and create the timer only once.
            lock (_lock)
            {
                if (_started) return;
                _started = true;
            }

            // Applies the cached minimum version right away, so the overlay can show before any
            // network check finishes.
            LoadFromCache();

            // A new API address selects a different cache value, so the cache is reloaded and a
            // check runs past the throttle.
            AppConfig.ApiBaseUrlChanged += () =>
            {
                LoadFromCache();
                _ = CheckNowAsync(bypassThrottle: true);
            };

            // ShouldShowOverlay reads FirmwareUpdateService.IsFlowRunning, so subscribers must
            // recompute it when that flow ends.
            FirmwareUpdateService.FlowFinished += () =>
            {
                Changed?.Invoke();
            };

            // The first timer tick comes only after CheckInterval (4 hours); the call below covers
            // the check at startup.
            _timer = new Timer(_ => _ = CheckNowAsync(), null, CheckInterval, CheckInterval);
            _ = CheckNowAsync();
        }

        /// <summary>主畫面每次變成前台時呼叫，用 throttle 避免過度觸發。</summary>
        public void OnWindowBecameVisible()
        {
            _ = CheckNowAsync(bypassThrottle: false);
        }

        /// <summary>
        /// Example: if AppUpdateManager last attempted a check 30 seconds ago, the 60-second gap is
        /// not yet met and this returns an already-completed task without contacting the server.
        /// </summary>
        public Task CheckNowAsync(bool bypassThrottle = false)
        {
            if (!bypassThrottle && DateTime.UtcNow - AppUpdateManager.Instance.LastCheckAttemptUtc < MinCheckGap)
                return Task.CompletedTask;
            return AppUpdateManager.Instance.CheckForUpdateAsync();
        }

        /// <summary>AppUpdateManager 取得 /app-update/latest 回應後呼叫，合併 App 端強制更新訊號。</summary>
        internal void ApplyCheckResult(bool forceUpdate, string? minimumVersion, string? latestVersion, string? releaseNotes)
        {
            // A negative answer also deletes the cached minimum, so the next start does not lock
            // the app again from an old value.
            if (!forceUpdate)
            {
                ClearCache();
                Set(false, "", "");
                return;
            }
            // 後端未提供 minimum_version 時，沿用 latest_version，確保遮罩仍可正確顯示目標版本（避免「空白無法更新」）。
            string resolvedMinimum = string.IsNullOrWhiteSpace(minimumVersion) ? (latestVersion ?? "") : minimumVersion!;
            // The resolved value is cached before Set, so a restart restores the same lock.
            SaveCache(resolvedMinimum);
            Set(true, resolvedMinimum, releaseNotes ?? "");
        }

        /// <summary>HTTP 426（最低版本守門）觸發時呼叫，重新抓一次最新版本資訊確認。</summary>
        internal void OnUpgradeRequired(string? headerMinimumVersion)
        {
            AppFileLogger.Write("INFO", $"[ForceUpdate] 收到 HTTP 426（最低版本 {headerMinimumVersion ?? "?"}），重新檢查更新");
            // Only one recheck runs at a time; a 426 arriving while one is in flight is only
            // logged.
            if (Interlocked.CompareExchange(ref _recheckRunning, 1, 0) != 0) return;
            _ = Task.Run(async () =>
            {
                try
                {
                    // This check normally reaches ApplyCheckResult, which may already have set
                    // IsRequired before the fallback below runs.
                    await AppUpdateManager.Instance.CheckForUpdateAsync().ConfigureAwait(false);
                    // 即便上面的網路請求因故未更新 IsRequired，HTTP 426 本身就是硬訊號（後端明確拒絕目前版本），一律視為需要更新。
                    if (!IsRequired && !string.IsNullOrWhiteSpace(headerMinimumVersion)
                        && AppVersion.Compare(AppVersion.Current, headerMinimumVersion!) < 0)
                    {
                        // Example: with current version 1.2.0 and header 1.3.0, Compare is
                        // negative, so 1.3.0 is cached and the lock is set.
                        SaveCache(headerMinimumVersion!);
                        Set(true, headerMinimumVersion!, "");
                    }
                }
                catch { }
                finally
                {
                    // Resets the flag even when the check throws, so a later 426 can start a new
                    // recheck.
                    Interlocked.Exchange(ref _recheckRunning, 0);
                }
            });
        }

        /// <summary>讀取上次快取的最低版本並套用。</summary>
        private void LoadFromCache()
        {
            // A missing key, missing value or registry error all yield null and leave the app
            // unlocked.
            string? cached = ReadCache();
            if (string.IsNullOrWhiteSpace(cached))
            {
                Set(false, "", "");
                return;
            }
            // 若使用者已更新到快取中的最低版本（或更新），快取已失效，直接清掉。
            if (AppVersion.Compare(AppVersion.Current, cached) >= 0)
            {
                ClearCache();
                Set(false, "", "");
                return;
            }
            Set(true, cached, "");
        }

        /// <summary>
        /// Changed is raised outside the lock and can fire on the thread-pool task started in
        /// OnUpgradeRequired, so subscribers must not assume the UI thread.
        /// </summary>
        private void Set(bool required, string minimumVersion, string releaseNotes)
        {
            bool changed;
            lock (_lock)
            {
                // Computed under the same lock as the writes, so concurrent callers compare
                // against a consistent snapshot.
                changed = IsRequired != required || MinimumVersion != minimumVersion || ReleaseNotes != releaseNotes;
                IsRequired = required;
                MinimumVersion = minimumVersion;
                ReleaseNotes = releaseNotes;
            }
            // Identical results, such as every periodic check returning the same answer, skip the
            // log line and the event.
            if (!changed) return;
            AppFileLogger.Write("INFO", required
                ? $"[ForceUpdate] 需要強制更新，最低版本 {minimumVersion}（目前 {AppVersion.Current}）"
                : "[ForceUpdate] 不需要強制更新");
            Changed?.Invoke();
        }

        // 依環境分開快取，避免後端託管切換（Staging / Prod）時沿用舊鍵值。
        private static string CacheValueName =>
            string.Equals(AppConfig.ApiBaseUrl, "https://staging-account.almevik.com", StringComparison.OrdinalIgnoreCase)
                ? "MinVersion_staging"
                : "MinVersion_prod";

        private static string? ReadCache()
        {
            // Read-only open; any registry exception counts as no cache.
            try { using var key = Registry.CurrentUser.OpenSubKey(RegPath, false); return key?.GetValue(CacheValueName) as string; }
            catch { return null; }
        }

        private static void SaveCache(string minimumVersion)
        {
            try
            {
                // CreateSubKey opens the key or creates it if it is missing.
                using var key = Registry.CurrentUser.CreateSubKey(RegPath);
                key?.SetValue(CacheValueName, minimumVersion, RegistryValueKind.String);
            }
            catch { }
        }

        private static void ClearCache()
        {
            // A missing value is not an error here, and other failures are swallowed, so clearing
            // never throws.
            try { using var key = Registry.CurrentUser.OpenSubKey(RegPath, true); key?.DeleteValue(CacheValueName, throwOnMissingValue: false); }
            catch { }
        }
    }
}
