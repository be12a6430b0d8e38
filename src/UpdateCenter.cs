using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace HydroStudio;

/// <summary>
/// 更新中心：線上／離線更新之簽章核驗、授權維護期閘門、保險庫熱更新、安裝包暫存與原子切換。
/// 
/// <para>功能與加密特性：</para> 
/// <para>   1. 內建 Ed25519 公鑰驗證簽章與 SHA-256 雜湊雙重防偽</para> 
/// <para>   2. 基於「買斷維護期」之閘門：超出維護期之跨世代版本不予直接升級</para> 
/// <para>   3. 遇 Program Files 等唯讀安裝路徑，隱藏直接覆寫 EXE 更新按鈕</para> 
/// <para>   4. 自動回退（Auto-Heal）：主組件原子替換後三秒內自我健康檢核，失敗即自動還原舊版</para>
/// </summary> 
public sealed class UpdateCenter : IDisposable
{
    /// <summary>
    /// Path of a swap script written by RollbackToSlot or ExecuteAtomicUpgradeWithHealthGuardAsync
    /// when files could not be replaced while this process runs. It is static, so the last
    /// generated script wins across instances, and it stays set until LaunchPendingExitSwapScript
    /// consumes it.
    /// </summary>
    public static string PendingExitSwapScript { get; private set; }

    /// <summary>
    /// Starts the pending swap script in a hidden Windows PowerShell child and returns true once
    /// Process.Start has not thrown. It returns false when no script is set, the file no longer
    /// exists, or starting fails. The script itself waits for this process to exit, so this is
    /// meant to run as the application shuts down.
    /// </summary>
    public static bool LaunchPendingExitSwapScript()
    {
        var script = PendingExitSwapScript;
        if (string.IsNullOrEmpty(script) || !File.Exists(script))
        {
            return false;
        }

        // Cleared before launching so a second call cannot start the same script twice, even when
        // the launch below throws.
        PendingExitSwapScript = null;
        try
        {
            // Uses the absolute Windows PowerShell path under the System folder instead of relying
            // on a PATH lookup.
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Each argument goes through ArgumentList, so a script path containing spaces or
            // quotes needs no manual quoting; -File makes PowerShell run the file instead of
            // treating it as a command string.
            foreach (var a in new[]
                     {
                         "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File",
                         script
                     })
            {
                psi.ArgumentList.Add(a);
            }

            // Returns as soon as the process has started; the script records its own outcome in
            // last_swap.log beside the script file.
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the configured install directory is the folder this process was loaded from,
    /// meaning its binaries are in use and must be swapped by an after-exit script instead of a
    /// direct copy.
    /// </summary>
    private bool InstallDirectoryIsRunningProcess()
    {
        // Full-path normalisation and removal of trailing separators make a path ending in a
        // separator and one without compare equal; comparison ignores case as Windows paths do.
        static string Norm(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        try
        {
            return string.Equals(Norm(_options.InstallDirectory), Norm(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any path error yields false, which sends callers down the direct-copy route; copy
            // failures there still fall back to a script.
            return false;
        }
    }

    /// <summary>
    /// 64 hex characters, i.e. 32 bytes, the Ed25519 public-key length VerifyAndParseManifest
    /// demands. ApplyVaultHotUpdate compares the configured trusted key with this constant to
    /// decide whether the native core may hot-load the vault.
    /// </summary>
    public const string DefaultOfflineRootPublicKeyHex = "3c3f4b607d49ff53b5996d176988d76ada22d5a73e9769c8b5331b46426ce54e";

    /// <summary>
    /// Written into the format field by CreateSignedManifestJson; VerifyAndParseManifest also
    /// accepts two other literal ids and an absent format.
    /// </summary>
    public const string ManifestFormatId = "DalleRen-update-1";
    /// <summary>
    /// Format id written by CreateOfflineSignedBundleFile; ImportOfflineSignedBundleAsync also
    /// accepts the legacy id and the manifest id, the latter letting a bare signed manifest file be
    /// imported.
    /// </summary>
    public const string OfflineBundleFormatId = "DalleRen-offline-bundle-1";
    /// <summary>
    /// 離線更新套件舊版格式識別碼
    /// </summary>
    public const string LegacyOfflineBundleFormatId = "DalleRen-offline-update-1";
    /// <summary>
    /// Window passed to CancelAfter for the post-swap health check; a probe that observes its token
    /// and has not finished by then counts as failed and triggers a restore.
    /// </summary>
    public const int HealthCheckWindowMilliseconds = 3000; 

    /// <summary>
    /// The same GUID appears literally in the uninstall registry key written into the swap script,
    /// so both must change together.
    /// </summary>
    public const string InnoSetupAppId = "{51C3A4B1-87F0-4140-8DD7-8D997BA70504}";

    /// <summary>
    /// Display label used in the verification report when the local vault version is the built-in
    /// one.
    /// </summary>
    private const string BuiltinVaultVersionZh = "2026.01（內建基準庫）";

    /// <summary>
    /// Process-wide instance with default options; IsPresentationModeSuppressed raises StateChanged
    /// only on this instance, not on others created separately.
    /// </summary>
    public static UpdateCenter Shared { get; } = new UpdateCenter(new UpdateCenterOptions());

    private readonly UpdateCenterOptions _options;
    /// <summary>
    /// Short-timeout client (15 s) used for manifest requests.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Long-timeout client (30 min) used for vault and package downloads. When a custom handler is
    /// configured it is the same object as _http, which is why Dispose checks reference equality
    /// before disposing it.
    /// </summary>
    private readonly HttpClient _httpDownload;
    /// <summary>
    /// Replaced or cleared only while holding _syncLock.
    /// </summary>
    private System.Threading.Timer _backgroundTimer;
    private bool _disposed;
    private readonly object _syncLock = new();

    /// <summary>
    /// Static flag; the setter raises StateChanged only when the value actually changes, so
    /// assigning the same value again does not notify.
    /// </summary>
    private static bool _presentationModeSuppressed;
    public static bool IsPresentationModeSuppressed
    {
        get => _presentationModeSuppressed;
        set
        {
            if (_presentationModeSuppressed != value)
            {
                _presentationModeSuppressed = value;
                Shared.RaiseStateChanged();
            }
        }
    }

    /// <summary>
    /// Set only by a successful ProcessSignedManifestJson; a rejected manifest leaves the previous
    /// one in place.
    /// </summary>
    public UpdateManifest LatestVerifiedManifest { get; private set; }
    /// <summary>
    /// Set together with LatestVerifiedManifest and reused by DownloadAndStageOnlineUpdateAsync
    /// instead of re-checking, so it reflects the licence snapshot read at check time.
    /// </summary>
    public UpdateEntitlementDecision LatestDecision { get; private set; }
    /// <summary>
    /// StagedVersion and StagedPackageDir are set together by StageAppUpdatePackage, only after
    /// every check on the extracted files has passed.
    /// </summary>
    public string StagedVersion { get; private set; }
    public string StagedPackageDir { get; private set; }
    public DateTime? LastCheckedAt { get; private set; }
    /// <summary>
    /// Loaded from disk at construction and replaced after each failed health check, so a rollback
    /// from an earlier run is still visible.
    /// </summary>
    public AutoHealEventRecord LastAutoHealRecord { get; private set; }
    /// <summary>
    /// Raised synchronously on whatever thread changed the state, including timer and async
    /// continuation threads, so UI handlers must marshal themselves.
    /// </summary>
    public event Action StateChanged;

    /// <summary>
    /// Builds both HTTP clients through NetGuard. With a custom handler a single client on the
    /// update-check channel serves all requests; otherwise separate 15-second and 30-minute clients
    /// are created on the public-data channel.
    /// </summary>
    public UpdateCenter(UpdateCenterOptions options) 
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _http = _options.CustomHttpHandler != null
            ? NetGuard.CreateClient(TimeSpan.FromSeconds(15), _options.CustomHttpHandler, OutboundChannelKind.SoftwareUpdateCheck)
            : NetGuard.CreateClient(TimeSpan.FromSeconds(15), OutboundChannelKind.PublicHydroGeoDataQuery);
        _httpDownload = _options.CustomHttpHandler != null
            ? _http
            : NetGuard.CreateClient(TimeSpan.FromMinutes(30), OutboundChannelKind.PublicHydroGeoDataQuery);
        // Reading the last auto-heal record here lets listeners show a rollback that happened
        // during a previous run.
        LastAutoHealRecord = TryLoadLastAutoHealRecord();
    }

    internal UpdateCenterOptions Options => _options;

    private void RaiseStateChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Thin wrapper over the native bridge; returns the native result text, or null when the export
    /// is missing or the call fails.
    /// </summary>
    internal static string TryNativeLicenseSyncNow() => NativeUpdateBridge.TryLicenseSyncNow();

    // ---------------------------------------------------------
    // 後台輪詢排程
    // ---------------------------------------------------------
    public bool StartBackgroundSchedule(string serverUrl = null)
    {
        // Starts a timer that checks for updates 4 seconds after the call and then every 24 hours,
        // replacing any earlier timer. When the background gate refuses, any running schedule is
        // stopped and false is returned.
        if (!NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck))
        {
            StopBackgroundSchedule();
            return false;
        }

        lock (_syncLock)
        {
            _backgroundTimer?.Dispose();
            // Each tick re-tests the gate, so sealing later silences the schedule without the
            // timer being stopped.
            _backgroundTimer = new System.Threading.Timer(async _ =>
            {
                if (!NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck))
                {
                    return;
                }
                try
                {
                    // The async lambda runs as an async void timer callback; the empty catch keeps
                    // a failed check from escaping it and tearing down the process.
                    await CheckForUpdatesAsync(serverUrl, isBackground: true).ConfigureAwait(false);
                }
                catch
                {
                }
            }, null, TimeSpan.FromSeconds(4), TimeSpan.FromHours(24));
        }
        return true;
    }

    public void StopBackgroundSchedule()
    {
        // Disposing under the same lock as StartBackgroundSchedule prevents a concurrent start
        // from leaving a timer that nothing references.
        lock (_syncLock)
        {
            _backgroundTimer?.Dispose();
            _backgroundTimer = null;
        }
    }

    /// <summary>
    /// 授權續期／背景租約對時成功後呼叫。
    /// 比對伺服器保險庫版次與本機保險庫版次；伺服器較新時才檢查更新並下載套用保險庫差分包。
    /// <para>傳入 <paramref name="licenseOverride"/> 時避免與上層已讀之授權快照不一致。</para>
    /// </summary>
    public async Task<UpdateOperationResult> OnLeaseRenewedCheckVaultAsync(
        string serverVaultVersion,
        string serverBaseUrl = null,
        LocalLicenseSnapshot licenseOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Returns early without network access when the server vault version is known and not
        // newer than the local one; a blank server version always goes on to a full check. Only
        // when the verified manifest itself advertises a newer vault with a SHA-256 does it
        // download and apply the pack.
        if (!NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck))
        {
            return new UpdateOperationResult
            {
                Ok = false,
                ShortCircuitedBySealed = true,
                Message = NetGuard.Message
            };
        }

        // Example: server vault version 3.2 against local 3.2 compares as 0, so the method reports
        // the vault as current and never calls CheckForUpdatesAsync.
        var localSnap = licenseOverride ?? ReadCurrentLicenseSnapshot();
        if (!string.IsNullOrWhiteSpace(serverVaultVersion) &&
            CompareVersionStrings(serverVaultVersion, localSnap.VaultVersion) <= 0)
        {
            return new UpdateOperationResult
            {
                Ok = true,
                Message = UpdateCenterText.VaultAlreadyLatest(localSnap.VaultVersion)
            };
        }

        // Runs as a background check so the probe gate applies, and passes the override so the
        // gate decision uses the same licence snapshot as the comparison above.
        var checkRes = await CheckForUpdatesAsync(serverBaseUrl, isBackground: true, licenseOverride: licenseOverride,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (!checkRes.Ok || checkRes.Manifest == null)
        {
            return checkRes;
        }

        var manifest = checkRes.Manifest;
        if (!string.IsNullOrWhiteSpace(manifest.VaultVersion) &&
            CompareVersionStrings(manifest.VaultVersion, localSnap.VaultVersion) > 0 &&
            !string.IsNullOrWhiteSpace(manifest.VaultSha256))
        {
            try
            {
                var baseUrl = ResolveServerUrl(serverBaseUrl);
                var vaultUrl = ResolveDownloadUrl(baseUrl, manifest.VaultUrl, "/api/v1/updates/vault-pack");
                var vaultBytes = await FetchBytesIfUnsealedAsync(vaultUrl, cancellationToken).ConfigureAwait(false);
                var applyOk = ApplyVaultHotUpdate(manifest, manifest.RawSignedEnvelopeJson, vaultBytes, out var vaultApplyMessage);
                // Returns a copy of the check result carrying the vault outcome; Ok now reflects
                // whether the vault apply succeeded, not only whether the manifest check did.
                return checkRes with { Ok = applyOk, VaultHotApplied = applyOk, Message = vaultApplyMessage };
            }
            catch (Exception vaultEx)
            {
                return checkRes with { VaultHotApplied = false, Message = UpdateCenterText.VaultDeltaFailed(OsErrorText.Describe(vaultEx)) };
            }
        }

        return checkRes;
    }

    /// <summary>
    /// 向更新伺服器取得簽章更新清單。
    /// 
    /// <para>   1. 依序嘗試多個路由：/api/v1/updates/manifest、/v1/updates/manifest 等</para> 
    /// <para>   2. 首個成功回應即交由簽章核驗；全部失敗時回傳連線失敗，本機業務照常進行</para> 
    /// </summary>
    public async Task<UpdateOperationResult> CheckForUpdatesAsync(
        string serverBaseUrl = null,
        bool isBackground = false,
        LocalLicenseSnapshot licenseOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Background calls pass through the probe gate; foreground calls refuse only when NetGuard
        // is already sealed, and then point the user to offline bundles.
        if (isBackground)
        {
            if (!NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck))
            {
                return new UpdateOperationResult
                {
                    Ok = false,
                    ShortCircuitedBySealed = true,
                    Message = NetGuard.Message
                };
            }
        }
        else if (NetGuard.Sealed)
        {
            NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck);
            return new UpdateOperationResult { Ok = false, ShortCircuitedBySealed = true, Message = UpdateCenterText.SealedUseOfflineBundle };
        }

        var serverUrl = ResolveServerUrl(serverBaseUrl);

        // Routes are tried in this order and the first 2xx response is used; later routes are not
        // contacted after a success.
        var manifestPaths = new[]
        {
            "/api/v1/updates/manifest",
            "/v1/updates/manifest",
            "/v1/updates/manifest.json",
            "/api/v1/updates/manifest.json",
        };

        string manifestJson = null;
        Exception lastErr = null;
        foreach (var path in manifestPaths)
        {
            // Sealing can happen between attempts, so it is re-checked before every request.
            if (NetGuard.Sealed)
            {
                return new UpdateOperationResult { Ok = false, ShortCircuitedBySealed = true, Message = NetGuard.Message };
            }

            try
            {
                using var resp = await _http.GetAsync(serverUrl + path, cancellationToken).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    manifestJson = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    break;
                }

                // A non-success status is remembered so the final message shows the last failure
                // when every route fails.
                lastErr = new HttpRequestException(UpdateCenterText.ServerHttpStatus((int)resp.StatusCode));
            }
            catch (Exception ex)
            {
                lastErr = ex;
                // If the failure coincided with sealing, the remaining routes are skipped and the
                // blank body below produces the fetch-failure result.
                if (NetGuard.Sealed)
                {
                    break;
                }
            }
        }

        // A successful response with a blank body also counts as a failure; lastErr may then be
        // null, which selects the no-response message.
        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            return new UpdateOperationResult
            {
                Ok = false,
                Message = UpdateCenterText.ManifestFetchFailed(lastErr != null ? OsErrorText.Describe(lastErr) : UpdateCenterText.ServerNoResponse)
            };
        }

        // Verification, licence evaluation and caching of the result all happen in
        // ProcessSignedManifestJson.
        return ProcessSignedManifestJson(manifestJson, licenseOverride);
    }

    /// <summary>下載位元組；`NetGuard.Sealed` 時立即拋出例外</summary>
    private async Task<byte[]> FetchBytesIfUnsealedAsync(string url, CancellationToken ct)
    {
        // The whole response body is buffered in memory; non-2xx statuses throw through
        // EnsureSuccessStatusCode, and every caller turns such exceptions into a failed result.
        if (NetGuard.Sealed)
        {
            throw new HttpRequestException(NetGuard.Message);
        }

        using var resp = await _httpDownload.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 完整線上下載執行流程：先下載並套用保險庫熱更新，
    /// 之後若許可則下載程式更新包，進行 SHA-256 比對與執行檔結構檢查後暫存。
    /// </summary>
    public async Task<UpdateOperationResult> DownloadAndStageOnlineUpdateAsync(
        string serverBaseUrl = null,
        bool onlySameGenSecurityPatch = false,
        LocalLicenseSnapshot licenseOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Runs the vault update first and package staging second, returning at the first failure
        // with VaultHotApplied showing whether the vault step already ran. A vault already applied
        // is not undone if the package step later fails.
        if (NetGuard.Sealed)
        {
            NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck);
            return new UpdateOperationResult { Ok = false, ShortCircuitedBySealed = true, Message = NetGuard.Message };
        }

        // A cached manifest and decision are reused as they are; only when either is missing does
        // a fresh foreground check run and fill them in.
        if (LatestVerifiedManifest == null || LatestDecision == null)
        {
            var checkRes = await CheckForUpdatesAsync(serverBaseUrl, isBackground: false, licenseOverride: licenseOverride, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!checkRes.Ok || checkRes.Manifest == null || checkRes.Decision == null)
            {
                return checkRes;
            }
        }

        var manifest = LatestVerifiedManifest;
        var decision = LatestDecision;
        var baseUrl = ResolveServerUrl(serverBaseUrl);
        var notes = new List<string>();
        var vaultApplied = false;
        var appStaged = false;
        string stagedDir = null;

        // 1. 保險庫熱更新（僅限非同世代安全修補模式）
        if (!onlySameGenSecurityPatch && decision.AllowVaultHotUpdate && !string.IsNullOrWhiteSpace(manifest.VaultSha256))
        {
            // Without a vault SHA-256 in the manifest the vault is not downloaded at all, since
            // ApplyVaultHotUpdate would reject it; any failure here stops before the package step.
            try
            {
                var vaultUrl = ResolveDownloadUrl(baseUrl, manifest.VaultUrl, "/api/v1/updates/vault-pack");
                var vaultBytes = await FetchBytesIfUnsealedAsync(vaultUrl, cancellationToken).ConfigureAwait(false);
                if (!ApplyVaultHotUpdate(manifest, manifest.RawSignedEnvelopeJson, vaultBytes, out var vaultMsg))
                {
                    return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, Message = vaultMsg };
                }
                vaultApplied = true;
                notes.Add(vaultMsg);
            }
            catch (Exception vaultEx)
            {
                return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, Message = UpdateCenterText.VaultDownloadFailed(OsErrorText.Describe(vaultEx)) };
            }
        }

        // 2. 應用程式升級下載與靜態掃描
        var allowPackageDownload = onlySameGenSecurityPatch
            ? decision.AllowSameGenSecurityPatch
            : decision.AllowDirectAppUpgrade || decision.AllowSameGenSecurityPatch;

        // In patch-only mode only AllowSameGenSecurityPatch opens the download; otherwise either a
        // direct upgrade or a same-generation patch does.
        if (allowPackageDownload)
        {
            // The companion patch package is chosen when patch-only mode is requested or a direct
            // upgrade is refused, and only if the decision carries a patch; otherwise the
            // manifest's main package is used. Example: expired maintenance with a valid companion
            // patch gives AllowDirectAppUpgrade false and a non-null patch, so the patch URL and
            // hash are used.
            var useSecurityPatch = (onlySameGenSecurityPatch || !decision.AllowDirectAppUpgrade) && decision.AvailableSameGenPatch != null;
            var pkgUrl = useSecurityPatch ? decision.AvailableSameGenPatch.PackageUrl : manifest.PackageUrl;
            var pkgSha = useSecurityPatch ? decision.AvailableSameGenPatch.PackageSha256 : manifest.PackageSha256;

            // With no expected hash the package is skipped without an error, and the method can
            // still succeed on the vault step alone.
            if (!string.IsNullOrWhiteSpace(pkgSha))
            {
                try
                {
                    var updUrl = ResolveDownloadUrl(baseUrl, pkgUrl, "/api/v1/updates/package");
                    var pkgBytes = await FetchBytesIfUnsealedAsync(updUrl, cancellationToken).ConfigureAwait(false);
                    if (!StageAppUpdatePackage(manifest, decision, pkgBytes, out var stagedPath, out var stageMsg))
                    {
                        return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, VaultHotApplied = vaultApplied, Message = stageMsg };
                    }
                    appStaged = true;
                    stagedDir = stagedPath;
                    notes.Add(stageMsg);
                }
                catch (Exception pkgEx)
                {
                    return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, VaultHotApplied = vaultApplied, Message = UpdateCenterText.AppPackageDownloadFailed(OsErrorText.Describe(pkgEx)) };
                }
            }
        }
        else if (!vaultApplied)
        {
            // 既未核發可用之升級標的，也未應用資料層保險庫更新
            return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, Message = decision.Headline };
        }

        // Messages from each completed step are joined one per line; when no step produced one,
        // the decision headline is used.
        return new UpdateOperationResult
        {
            Ok = true,
            Manifest = manifest,
            Decision = decision,
            VaultHotApplied = vaultApplied,
            AppPackageStaged = appStaged,
            StagedDirectory = stagedDir,
            Message = notes.Count > 0 ? string.Join("\n", notes) : decision.Headline
        };
    }

    /// <summary>核驗簽章更新清單並依本機授權評估更新閘門</summary>
    public UpdateOperationResult ProcessSignedManifestJson(string rawJson, LocalLicenseSnapshot licenseOverride = null)
    {
        // A failed verification returns a rejection decision but leaves LatestVerifiedManifest and
        // LatestDecision untouched, so an earlier good result stays cached.
        if (!VerifyAndParseManifest(rawJson, _options.TrustedOfflinePublicKeyHex, out var manifest, out var error) || manifest == null)
        {
            var badDecision = new UpdateEntitlementDecision
            {
                Status = UpdateGateStatus.RejectedInvalidSignatureOrHash,
                AllowDirectAppUpgrade = false,
                HideDirectOverwriteUpgradeButton = true,
                Headline = UpdateCenterText.ManifestRejectedHeadline,
                DetailMessage = error
            };

            // The rejection decision disallows upgrade and hides the overwrite button, so a UI
            // bound to it offers nothing to install.
            return new UpdateOperationResult { Ok = false, Message = UpdateCenterText.ManifestSignatureFailed(error), Decision = badDecision };
        }

        var local = licenseOverride ?? ReadCurrentLicenseSnapshot();

        // 物理安裝路徑如果是 Program Files、C:\Windows 或安裝目錄只讀
        var isReadOnly = _options.ForceInstallDirectoryReadOnlyForTest || IsInstallDirectoryReadOnly(_options.InstallDirectory);

        // The gate sees the licence snapshot and whether the install folder is writable;
        // ForceInstallDirectoryReadOnlyForTest forces the read-only branch regardless of the real
        // folder.
        var decision = EvaluateEntitlementGate(local, manifest, isReadOnly);

        // Caching here is what lets DownloadAndStageOnlineUpdateAsync and the swap step reuse this
        // result; StateChanged follows so listeners see the new state.
        LatestVerifiedManifest = manifest;
        LatestDecision = decision;
        LastCheckedAt = DateTime.Now;
        RaiseStateChanged();
        return new UpdateOperationResult { Ok = true, Manifest = manifest, Decision = decision, Message = decision.Headline };
    }

    // ==========================================
    // 簽章與雜湊校驗
    // ==========================================
    public static bool VerifyAndParseManifest(string rawJson, string trustedPublicKeyHex, out UpdateManifest manifest, out string error)
    {
        // Checks in order: non-blank JSON, a 32-byte trusted key, an object root, an optional
        // signer key that must equal the trusted key, a 64-byte signature, and an accepted or
        // absent format. Only then is the signed section verified and parsed. Every failure sets a
        // message in error and returns false rather than throwing.
        manifest = null;
        error = "";
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            error = UpdateCenterText.ManifestEmpty;
            return false;
        }

        if (!Ed25519Crypto.TryFromHex(trustedPublicKeyHex, out var trustedPub) || trustedPub.Length != 32)
        {
            error = UpdateCenterText.TrustedKeyInvalid;
            return false;
        }

        try
        {
            using var outerDoc = JsonDocument.Parse(rawJson);
            var root = outerDoc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = UpdateCenterText.ManifestRootNotObject;
                return false;
            }

            // 回應若附簽署者公鑰，必須與內建可信根公鑰一致
            var signerHex = RootGetString(root, "signer_pub", "pubkey");
            if (!string.IsNullOrEmpty(signerHex))
            {
                // FixedTimeEquals returns false for arrays of different lengths, so a signer key
                // of the wrong size is also reported as a mismatch.
                if (!Ed25519Crypto.TryFromHex(signerHex, out var holderPub) || !CryptographicOperations.FixedTimeEquals(holderPub, trustedPub))
                {
                    error = UpdateCenterText.SignerKeyMismatch;
                    return false;
                }
            }

            var sigText = RootGetString(root, "signature", "sig");
            if (string.IsNullOrEmpty(sigText))
            {
                error = UpdateCenterText.SignatureMissing;
                return false;
            }

            // The signature may be 128 hex characters or base64 in the standard or URL-safe
            // alphabet, with or without padding.
            if (!TryDecodeSignature64(sigText, out var sigBytes))
            {
                error = UpdateCenterText.SignatureEncoding;
                return false;
            }

            var f = RootGetString(root, "format");
            if (!string.IsNullOrEmpty(f) && f != ManifestFormatId && f != "DalleRen-update-manifest-1" && f != "HGW-UPD-1")
            {
                error = UpdateCenterText.UnsupportedManifestFormat(f);
                return false;
            }

            JsonDocument manifestDoc = null;
            JsonElement manifestEl;

            // 先解出 payload（hex／base64）並以 Ed25519 驗章，驗章通過後才信任內層 manifest 欄位（雙來源交叉核對）
            var payloadEl = RootGetString(root, "payload");
            // When a payload is present it is the signed byte sequence, and the manifest is parsed
            // from those bytes, not from the outer manifest object.
            if (!string.IsNullOrEmpty(payloadEl))
            {
                if (!TryDecodeBytesFlexible(payloadEl, out var payloadBytes))
                {
                    error = UpdateCenterText.PayloadUndecodable;
                    return false;
                }
                if (!Ed25519Crypto.Verify(trustedPub, payloadBytes, sigBytes))
                {
                    error = UpdateCenterText.SignatureVerifyFailed;
                    return false;
                }
                // manifestDoc owns manifestEl from here on, so it must outlive
                // ParseVerifiedManifestElement; the using block below disposes it afterwards.
                manifestDoc = JsonDocument.Parse(payloadBytes);
                var innerRoot = manifestDoc.RootElement;
                manifestEl = innerRoot;
                // An outer manifest copy beside the payload is optional, but any version or
                // package hash it states must match the signed payload; empty outer fields are not
                // compared. Example: outer version 2.1 with payload version 2.0 rejects the
                // envelope even though the signature is valid.
                if (root.TryGetProperty("manifest", out var embedded) && embedded.ValueKind == JsonValueKind.Object)
                {
                    var outerVer = RootGetString(embedded, "version","app_version");
                    var innerVer = RootGetString(innerRoot, "version","app_version");
                    var outerSha = RootGetString(embedded, "package_sha256", "sha256");
                    var innerSha = RootGetString(innerRoot, "package_sha256", "sha256");
                    // && binds tighter than ||, so this reads as (outer version set and different)
                    // or (outer hash set and different, ignoring case).
                    var versionMismatch =
                        !string.IsNullOrEmpty(outerVer) && outerVer != innerVer
                        ||
                        !string.IsNullOrEmpty(outerSha)
                        &&
                        !string.Equals(outerSha, innerSha, StringComparison.OrdinalIgnoreCase);
                    if (versionMismatch)
                    {
                        manifestDoc.Dispose();
                        error = UpdateCenterText.OuterInnerMismatch;
                        return false;
                    }
                }
            }
            else if (root.TryGetProperty("manifest", out var embeddedOnly) && embeddedOnly.ValueKind == JsonValueKind.Object)
            {
                // 無 payload 時：以內層 manifest 原文或正規化 JSON 驗章，任一通過即可
                var rawInner = Encoding.UTF8.GetBytes(embeddedOnly.GetRawText());
                // Key-sorted compact rendering lets a signer sign a canonical form while the
                // envelope stores the object in any key order or spacing; the raw text is tried
                // first.
                var canonicalInner = Encoding.UTF8.GetBytes(CanonicalizeJsonElement(embeddedOnly));
                if (!Ed25519Crypto.Verify(trustedPub, rawInner, sigBytes) &&
                    !Ed25519Crypto.Verify(trustedPub, canonicalInner, sigBytes))
                {
                    error = UpdateCenterText.SignatureVerifyFailed;
                    return false;
                }

                // This element belongs to outerDoc, which stays alive until the end of the try
                // block.
                manifestEl = embeddedOnly;
            }
            else
            {
                error = UpdateCenterText.SignedSectionMissing;
                return false;
            }

            // manifestDoc is null on the embedded-only path; a using statement on null is allowed
            // and does nothing.
            using (manifestDoc)
            {
                manifest = ParseVerifiedManifestElement(manifestEl, rawJson, out error);
                return manifest != null;
            }
        }
        catch (JsonException je)
        {
            // Malformed JSON anywhere, including inside a decoded payload, ends here as a format
            // error instead of an exception.
            error = UpdateCenterText.ManifestJsonError(je.Message);
            return false;
        }
        catch (Exception ex)
        {
            error = UpdateCenterText.ManifestVerifyError(OsErrorText.Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// Turns a verified manifest element into UpdateManifest, applying defaults and field aliases;
    /// returns null with a message when the product differs or the version or build date is
    /// unusable.
    /// </summary>
    private static UpdateManifest ParseVerifiedManifestElement(JsonElement m, string rawEnvelopeJson, out string error)
    {
        error = "";
        // A missing product is treated as this product, so only an explicit different value is
        // rejected.
        var product = RootGetString(m, "product");
        if (string.IsNullOrEmpty(product))
        {
            product = "DalleRen";
        }

        if (!string.Equals(product, "DalleRen", StringComparison.Ordinal))
        {
            error = UpdateCenterText.ProductMismatch(product);
            return null;
        }

        var version = RootGetString(m, "version", "app_version");
        var buildDate = RootGetString(m, "build_date", "release_date");
        // The build date must be exactly yyyy-MM-dd because the entitlement gate compares dates as
        // ordinal strings.
        if (string.IsNullOrWhiteSpace(version) || !IsValidIsoDate(buildDate))
        {
            error = UpdateCenterText.VersionOrDateMissing;
            return null;
        }

        // Unrecognised or missing impact values fall back to Green. Matching ignores case after
        // trimming, and numeric levels must be JSON strings, since RootGetString ignores JSON
        // numbers.
        var impactStr = RootGetString(m, "impact_level", "numeric_impact", "level").Trim().ToLowerInvariant();
        var impact = impactStr switch
        {
            "green" or "綠標" or "0" => NumericImpactLevel.Green,
            "blue" or "藍標" or "1" => NumericImpactLevel.Blue,
            "orange" or "橘標" or "2" => NumericImpactLevel.Orange,
            _ => NumericImpactLevel.Green
        };

        var mutableUntil = RootGetString(m, "min_maintenance_until", "min_compatible_maintenance_until", "min_compatible_maintenance_date");
        // Without an explicit minimum maintenance date, the build date becomes the requirement.
        if (string.IsNullOrEmpty(mutableUntil))
        {
            mutableUntil = buildDate;
        }

        var isSamePatch = RootGetBool(m, "is_same_gen_security_patch", "is_security_patch", "same_generation_patch");
        var genBase = RootGetString(m, "generation_baseline_date", "target_generation_until");
        // A security patch without its own generation baseline inherits the minimum maintenance
        // date, which may itself be the build date.
        if (isSamePatch && string.IsNullOrEmpty(genBase))
        {
            genBase = mutableUntil;
        }

        SameGenSecurityPatchInfo companion = null;
        if (m.TryGetProperty("same_gen_patch", out var sg) && sg.ValueKind == JsonValueKind.Object)
        {
            companion = new SameGenSecurityPatchInfo
            {
                PatchVersion = RootGetString(sg, "version", "patch_version"),
                GenerationBaselineDate = RootGetString(sg, "generation_baseline_date", "min_maintenance_until"),
                PackageUrl = RootGetString(sg, "package_url", "url"),
                PackageSha256 = RootGetString(sg, "package_sha256", "sha256"),
                Summary = RootGetString(sg, "summary", "changelog")
            };
        }

        var sz0 = 0L;
        // Size is read only when it is a JSON number; a fractional or out-of-range value leaves 0.
        if (m.TryGetProperty("package_size", out var sizeEl) && sizeEl.ValueKind == JsonValueKind.Number)
        {
            sizeEl.TryGetInt64(out sz0);
        }

        // Hashes are lowercased; VerifySha256 compares decoded bytes, so case does not affect
        // matching. RawSignedEnvelopeJson keeps the complete outer envelope, which later goes to
        // the native vault loader and into staged_manifest.json.
        return new UpdateManifest
        {
            Product = product,
            Version = version,
            BuildDate = buildDate,
            ImpactLevel = impact,
            AffectedModules = RootGetStringList(m, "affected_modules"),
            AffectedClauses = RootGetStringList(m, "affected_clauses", "regulation_clauses"),
            MinMaintenanceUntil = mutableUntil,
            IsSameGenSecurityPatch = isSamePatch,
            GenerationBaselineDate = genBase,
            PackageSha256 = RootGetString(m, "package_sha256", "sha256").ToLowerInvariant(),
            PackageUrl = RootGetString(m, "package_url", "download_url"),
            PackageSize = sz0,
            VaultVersion = RootGetString(m, "vault_version"),
            VaultDate = RootGetString(m, "vault_date"),
            VaultSha256 = RootGetString(m, "vault_sha256").ToLowerInvariant(),
            VaultUrl = RootGetString(m, "vault_url"),
            NewRegulations = RootGetStringList(m, "new_regulations"),
            NewModules = RootGetStringList(m, "new_modules"),
            Changelog = RootGetString(m, "changelog", "notes", "release_notes"),
            CompanionSameGenPatch = companion,
            RawSignedEnvelopeJson = rawEnvelopeJson
        };
    }

    /// <summary>產生簽章封包：payload 與內層 manifest 為同一份 JSON</summary>
    /// <param name="privateSeed32">Ed25519 私鑰種子</param>
    /// <param name="manifestPayloadObj">`manifest` 子物件</param>
    /// <returns>格式化 UTF-8 JSON</returns>
    public static string CreateSignedManifestJson(ReadOnlySpan<byte> privateSeed32, JsonObject manifestPayloadObj)
    {
        // The payload is the compact JSON text of the object, hex-encoded, and the embedded
        // manifest is a deep clone of the same object, so the outer-versus-payload comparison in
        // VerifyAndParseManifest passes. Cloning also keeps the caller's node free of a parent,
        // since a JsonNode can belong to only one tree.
        var payloadBytes = Encoding.UTF8.GetBytes(manifestPayloadObj.ToJsonString());
        var pubKey = Ed25519Crypto.PublicKeyFromSeed(privateSeed32);
        var sig = Ed25519Crypto.Sign(privateSeed32, payloadBytes);
        var root = new JsonObject
        {
            ["format"] = ManifestFormatId,
            ["payload"] = Ed25519Crypto.ToHex(payloadBytes),
            ["signature"] = Ed25519Crypto.ToHex(sig),
            ["signer_pub"] = Ed25519Crypto.ToHex(pubKey),
            ["manifest"] = manifestPayloadObj.DeepClone()
        };
        // Indentation affects only the envelope; the signed bytes sit inside the hex payload, so
        // reformatting the file does not break the signature.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The actual hash is produced even when the expected one is unusable, so callers can always
    /// show both values; an expected value that does not decode to 32 bytes returns false.
    /// </summary>
    public static bool VerifySha256(ReadOnlySpan<byte> data, string expectedSha256Hex, out string actualSha256Hex)
    {
        var h = SHA256.HashData(data);
        actualSha256Hex = Ed25519Crypto.ToHex(h);
        if (!Ed25519Crypto.TryFromHex(expectedSha256Hex, out var wanted) || wanted.Length != 32)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(h, wanted);
    }

    /// <summary>
    /// Returns an empty string for a missing file, which callers treat as not found;
    /// FileShare.ReadWrite lets it hash files other processes hold open for writing.
    /// </summary>
    public static string ComputeFileSha256(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return "";
        }

        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var h = SHA256.HashData(fs);
        return Ed25519Crypto.ToHex(h);
    }

    /// <summary>
    /// A blank or missing directory counts as read-only, so the gate blocks instead of offering an
    /// in-place upgrade.
    /// </summary>
    public static bool IsInstallDirectoryReadOnly(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            return true;
        }

        try
        {
            var di = new DirectoryInfo(directoryPath);
            if ((di.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                return true;
            }

            // The decisive test is creating a uniquely named file; DeleteOnClose removes it when
            // the stream is disposed on return. Exceptions other than access and I/O errors
            // propagate to the caller.
            var probe = Path.Combine(directoryPath, $".dalleren_write_probe_{Guid.NewGuid():N}.tmp");
            using var _ = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (IOException)
        {
            return true;
        }
    }

    // ==========================================
    // 安全維護期授權核驗門
    // ==========================================
    public static UpdateEntitlementDecision EvaluateEntitlementGate(LocalLicenseSnapshot local, UpdateManifest manifest, bool isInstallDirReadOnly)
    {
        // Decisions are tried in a fixed order: nothing newer, then a read-only folder with a
        // newer app, then the perpetual-licence checks, then a general allow. All date checks use
        // ordinal string comparison, which matches calendar order only for the zero-padded
        // yyyy-MM-dd form validated elsewhere.
        var versionIsNewer = CompareVersionStrings(manifest.Version, local.AppVersion) > 0;
        var vaultIsNewer = !string.IsNullOrWhiteSpace(manifest.VaultVersion) &&
                           CompareVersionStrings(manifest.VaultVersion, local.VaultVersion) > 0;

        // Up-to-date requires both the app and the vault to be no newer; vaultIsNewer is false
        // whenever the manifest names no vault version.
        if (!versionIsNewer && !vaultIsNewer)
        {
            return new UpdateEntitlementDecision
            {
                Status = UpdateGateStatus.UpToDate,
                AllowDirectAppUpgrade = false,
                HideDirectOverwriteUpgradeButton = true,
                HidePersonalUpdateButton = isInstallDirReadOnly,
                AllowVaultHotUpdate = false,
                Headline = UpdateCenterText.UpToDateHeadline(local.AppVersion),
                DetailMessage = UpdateCenterText.NoUpgradeNeeded
            };
        }

        // Program Files 等唯讀目錄防火牆
        if (isInstallDirReadOnly && versionIsNewer)
        {
            // Only a newer app is blocked by a read-only folder; a vault-only update skips this
            // branch and is allowed further down, and even here the vault flag is kept.
            return new UpdateEntitlementDecision
            {
                Status = UpdateGateStatus.BlockedReadOnlyInstallDirectory,
                AllowDirectAppUpgrade = false,
                HideDirectOverwriteUpgradeButton = true, // 徹底移除直接覆蓋按鈕！
                HidePersonalUpdateButton = true,
                AllowVaultHotUpdate = vaultIsNewer,
                Headline = UpdateCenterText.ReadOnlyHeadline,
                DetailMessage = UpdateCenterText.ReadOnlyDetail,
                CrossGenNewRegulations = manifest.NewRegulations,
                CrossGenNewModules = manifest.NewModules
            };
        }

        // Maintenance dates matter only for a licensed perpetual licence with a valid yyyy-MM-dd
        // maintenance end; subscription, unlicensed or undated licences fall through to the
        // general allow.
        if (local.IsLicensed && local.Perpetual && IsValidIsoDate(local.MaintenanceUntil))
        {
            // Uses the build date when the minimum maintenance date is not a valid date, so the
            // comparison below never uses a malformed string.
            var mandatoryDate = IsValidIsoDate(manifest.MinMaintenanceUntil)
                ? manifest.MinMaintenanceUntil
                : manifest.BuildDate;

            // 1. 同世代安全修補：世代基準日 <= 維護期截止日，免費直接套用
            if (manifest.IsSameGenSecurityPatch && IsValidIsoDate(manifest.GenerationBaselineDate) &&
                string.CompareOrdinal(manifest.GenerationBaselineDate, local.MaintenanceUntil) <= 0)
            {
                // A same-generation patch whose baseline is on or before the maintenance end is
                // allowed whatever its build date; this branch is tested before the expiry block,
                // so it takes precedence.
                return new UpdateEntitlementDecision
                {
                    Status = UpdateGateStatus.GreenFreeUpgrade,
                    AllowDirectAppUpgrade = true,
                    HideDirectOverwriteUpgradeButton = false,
                    HidePersonalUpdateButton = false,
                    AllowSameGenSecurityPatch = true,
                    AllowVaultHotUpdate = vaultIsNewer,
                    PrimaryUpgradeButtonText = UpdateCenterText.SameGenPatchDownloadButton,
                    Headline = UpdateCenterText.SameGenPatchHeadline(manifest.Version),
                    DetailMessage = UpdateCenterText.SameGenPatchDetail(manifest.GenerationBaselineDate, local.MaintenanceUntil)
                };
            }

            // 2. 建置日或最低維護期要求晚於本機維護期截止日 → 不予直接升級
            if (string.CompareOrdinal(manifest.BuildDate, local.MaintenanceUntil) > 0
                ||
                string.CompareOrdinal(mandatoryDate, local.MaintenanceUntil) > 0)
            {
                // 若附帶之同世代安全修補仍在維護期內，則提供該修補
                SameGenSecurityPatchInfo visibleAlt = null;
                // The companion patch is offered only if it names a version newer than the
                // installed app and its baseline falls within maintenance; otherwise the block
                // offers nothing to install.
                var alt = manifest.CompanionSameGenPatch;
                if (alt != null
                    && !string.IsNullOrWhiteSpace(alt.PatchVersion)
                    && IsValidIsoDate(alt.GenerationBaselineDate)
                    && string.CompareOrdinal(alt.GenerationBaselineDate, local.MaintenanceUntil) <= 0
                    && CompareVersionStrings(alt.PatchVersion, local.AppVersion) > 0)
                {
                    visibleAlt = alt;
                }

                // The block also refuses the vault update, and ImportOfflineSignedBundleAsync
                // skips vault data for exactly this status.
                return new UpdateEntitlementDecision
                {
                    Status = UpdateGateStatus.BlockedPerpetualMaintenanceExpired,
                    AllowDirectAppUpgrade = false,
                    HideDirectOverwriteUpgradeButton = true,
                    HidePersonalUpdateButton = false,
                    AllowSameGenSecurityPatch = visibleAlt != null,
                    AllowVaultHotUpdate = false,
                    ShowKeepPerpetualOption = true,
                    ShowPurchaseMaintenanceOption = true,
                    AvailableSameGenPatch = visibleAlt,
                    CrossGenNewRegulations = manifest.NewRegulations,
                    CrossGenNewModules = manifest.NewModules,
                    Headline = UpdateCenterText.BlockedHeadline(manifest.Version, manifest.BuildDate, local.MaintenanceUntil),
                    DetailMessage = UpdateCenterText.BlockedDetail
                };
            }
        }

        // 其餘情況：維護期內之買斷授權或非買斷授權，開放升級
        return new UpdateEntitlementDecision
        {
            Status = UpdateGateStatus.GreenFreeUpgrade,
            AllowDirectAppUpgrade = versionIsNewer,
            HideDirectOverwriteUpgradeButton = !versionIsNewer,
            HidePersonalUpdateButton = false,
            AllowVaultHotUpdate = vaultIsNewer,
            PrimaryUpgradeButtonText = UpdateCenterText.FreeUpgradeButton,
            Headline = versionIsNewer ? UpdateCenterText.GreenAppHeadline(manifest.Version, manifest.ImpactBadgeTitle) : UpdateCenterText.GreenVaultHeadline(manifest.VaultVersion),
            DetailMessage = local.IsLicensed && local.Perpetual
                ? UpdateCenterText.GreenPerpetualDetail(manifest.BuildDate, local.MaintenanceUntil)
                : manifest.ImpactDescription,
            CrossGenNewRegulations = manifest.NewRegulations,
            CrossGenNewModules = manifest.NewModules
        };
    }

    // ==========================================
    // 保險庫差分熱更新 (Vault Hot Update)
    // ==========================================
    /// <summary>
    /// 套用保險庫更新位元組：先核對 <c>vault_sha256</c>，非 HGV1 二進位時須為 JSON 物件；
    /// 預設保險庫目錄且使用內建信任根時交由計算核心熱載入，否則寫入保險庫目錄下
    /// <c>vault_update.bin</c> 與 <c>vault_meta.json</c>（原子換檔，舊版封存於 archive）。
    /// 不涉及主程式執行檔覆蓋。
    /// </summary>
    public bool ApplyVaultHotUpdate(
        UpdateManifest verifiedManifest,
        string rawSignedManifestJson,
        ReadOnlySpan<byte> vaultBytes,
        out string message)
    {
        // Validates before touching disk: non-empty bytes, a vault hash in the manifest, a
        // matching SHA-256, and either the four-byte binary header with at least 28 bytes or a
        // JSON object. The bytes then go to a temporary file in the vault folder, which the native
        // core either accepts or which is renamed into place.
        if (vaultBytes.Length == 0)
        {
            message = UpdateCenterText.VaultEmpty;
            return false;
        }

        if (string.IsNullOrWhiteSpace(verifiedManifest.VaultSha256))
        {
            message = UpdateCenterText.VaultShaMissing;
            return false;
        }

        if (!VerifySha256(vaultBytes, verifiedManifest.VaultSha256, out var actualSha))
        {
            message = UpdateCenterText.VaultShaMismatch(verifiedManifest.VaultSha256, actualSha);
            return false;
        }

        // Data lacking the binary header must parse as a JSON object; any other root kind or a
        // parse error rejects it.
        if (!(vaultBytes.Length >= 28
            && vaultBytes[0] == 0x48 && vaultBytes[1] == 0x47 && vaultBytes[2] == 0x56 && vaultBytes[3] == 0x31))
        {
            try
            {
                using var vaultDoc = JsonDocument.Parse(vaultBytes.ToArray());
                if (vaultDoc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    message = UpdateCenterText.VaultStructureInvalid;
                    return false;
                }
            }
            catch
            {
                message = UpdateCenterText.VaultFormatInvalid;
                return false;
            }
        }

        try
        {
            var vaultDir = _options.VaultDirectory;
            var archiveRoot = Path.Combine(vaultDir, "archive");
            Directory.CreateDirectory(vaultDir);
            Directory.CreateDirectory(archiveRoot);

            const string metaName = "vault_meta.json";
            var binPath = Path.Combine(vaultDir, "vault_update.bin");
            var metaPath = Path.Combine(vaultDir, metaName);
            // The temporary file lives in the vault folder itself, so the later File.Move is a
            // rename on the same volume.
            var tmpBin = Path.Combine(vaultDir, $".staging_vault_{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(tmpBin, vaultBytes.ToArray());

            try
            {
                // 只有使用預設使用者資料目錄時，才走計算核心之保險庫熱載入；
                // 自訂保險庫目錄須以目錄下 vault_meta.json 為準。
                var isDefaultVaultDir = string.Equals(
                    Path.GetFullPath(vaultDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(UpdateCenterOptions.ResolveDefaultVaultDirectory()).TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);

                // 計算核心僅承認內建固定公鑰；自訂信任根之簽章材料不進入核心熱載
                var usesDefaultNativePublicRootKey = string.Equals(
                    _options.TrustedOfflinePublicKeyHex,
                    DefaultOfflineRootPublicKeyHex,
                    StringComparison.OrdinalIgnoreCase);

                // The native path is used only for the default vault folder with the built-in
                // trusted key, and only counts when the native call reports ok; otherwise the
                // files are written here. The temporary file is deleted in the finally block even
                // after native success, so the native call must be done with it when it returns.
                if (isDefaultVaultDir &&
                    usesDefaultNativePublicRootKey &&
                    NativeUpdateBridge.TryNotifyNativeVaultHotReload(rawSignedManifestJson, tmpBin))
                {
                    RaiseStateChanged();
                    message = UpdateCenterText.VaultAppliedCore(verifiedManifest.VaultVersion);
                    return true;
                }

                // Before overwriting, the current pair is copied into archive/<version> when its
                // recorded version differs from the incoming one; any archive error is ignored so
                // it cannot block the update.
                if (File.Exists(binPath) && File.Exists(metaPath))
                {
                    try
                    {
                        using var prevMetaDoc = JsonDocument.Parse(File.ReadAllText(metaPath));
                        var archiveSnapshotVersion = RootGetString(prevMetaDoc.RootElement, "vault_version");
                        if (!string.IsNullOrWhiteSpace(archiveSnapshotVersion) && !string.Equals(
                                archiveSnapshotVersion,
                                verifiedManifest.VaultVersion,
                                StringComparison.Ordinal))
                        {
                            // The slug keeps only ASCII letters, digits, '-', '.' and '_'; an
                            // empty slug means no archive copy is made.
                            var archiveSlug = SanitizeAsciiVaultSlug(archiveSnapshotVersion);
                            if (!string.IsNullOrEmpty(archiveSlug))
                            {
                                var archiveSlot = Path.Combine(archiveRoot, archiveSlug);
                                Directory.CreateDirectory(archiveSlot);
                                // Copies, not moves, so the current pair stays in place until the
                                // new files replace it below.
                                File.Copy(metaPath, Path.Combine(archiveSlot, metaName), overwrite: true);
                                File.Copy(binPath, Path.Combine(archiveSlot, "vault_update.bin"), overwrite: true);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // The vault date falls back to the manifest build date when the manifest gives
                // none.
                var vaultDate = string.IsNullOrEmpty(verifiedManifest.VaultDate)
                    ? verifiedManifest.BuildDate
                    : verifiedManifest.VaultDate;
                // The signed envelope is stored both as text and as parsed JSON; envelope text
                // that is not JSON throws here and is reported as a write failure.
                var metaObj = new JsonObject
                {
                    ["vault_version"] = verifiedManifest.VaultVersion,
                    ["vault_date"] = vaultDate,
                    ["vault_sha256"] = actualSha,
                    ["signed_manifest_json"] = rawSignedManifestJson,
                    ["signed_manifest"] = JsonNode.Parse(rawSignedManifestJson),
                    ["applied_at"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz",
                        CultureInfo.InvariantCulture)
                };
                var tmpMeta = Path.Combine(vaultDir, $".staging_meta_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(tmpMeta, metaObj.ToJsonString(new JsonSerializerOptions {WriteIndented = true}),
                    new UTF8Encoding(false));

                // The binary is moved into place before the metadata, so
                // ReadLocalVaultVersionAndDate never reports the new version while the old binary
                // is still there.
                File.Move(tmpBin, binPath, true);
                File.Move(tmpMeta, metaPath, true);
                RaiseStateChanged();
                message = UpdateCenterText.VaultAppliedUserDir(verifiedManifest.VaultVersion);
                return true;
            }
            finally
            {
                // Removes the temporary binary when it was not moved, for example after native
                // success or an exception.
                try
                {
                    if (File.Exists(tmpBin))
                    {
                        File.Delete(tmpBin);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            message = UpdateCenterText.VaultWriteFailed(OsErrorText.Describe(ex));
            return false;
        }
    }

    // ==========================================
    // 3. 安裝包暫存 (Stage App Update Package)
    // ==========================================
    /// <summary>
    /// 將應用程式更新包展開至暫存區，並進行完整性檢查：
    /// 
    /// <para>   - SHA-256 雜湊比對</para> 
    /// <para>   - 路徑邊界隔離 (Path Traversal Prevention)，嚴格限制解壓在暫存目錄內</para> 
    /// <para>   - 執行檔結構檢查 (MZ 魔數) 與既有 Authenticode 簽章檢查</para> 
    /// </summary>
    public bool StageAppUpdatePackage(
        UpdateManifest verifiedManifest,
        UpdateEntitlementDecision gateDecision,
        ReadOnlySpan<byte> packageBytes,
        out string stagedDir,
        out string message)
    {
        // Checks the gate, picks the expected hash, verifies it, then extracts into a fresh
        // uniquely named folder and scans every .exe and .dll inside. Any failure after the folder
        // is created deletes the folder, so a failed stage leaves nothing behind.
        stagedDir = "";
        if (!gateDecision.AllowDirectAppUpgrade && !gateDecision.AllowSameGenSecurityPatch)
        {
            message = UpdateCenterText.GateBlockedStaging;
            return false;
        }

        // Only when a direct upgrade is refused but a companion patch is allowed is the patch's
        // hash expected; otherwise the manifest's main package hash is.
        var effectiveSha = gateDecision.AllowSameGenSecurityPatch && !gateDecision.AllowDirectAppUpgrade &&
                           gateDecision.AvailableSameGenPatch != null
            ? gateDecision.AvailableSameGenPatch.PackageSha256
            : verifiedManifest.PackageSha256;

        if (string.IsNullOrWhiteSpace(effectiveSha))
        {
            message = UpdateCenterText.AppShaMissing;
            return false;
        }

        if (!VerifySha256(packageBytes, effectiveSha, out var actualSha))
        {
            message = UpdateCenterText.AppShaMismatch(effectiveSha, actualSha);
            return false;
        }


        // Example: version '2.3 rc' gives a folder named 'v_2.3_rc_' followed by 32 hex GUID
        // digits, so repeated stages of the same version never collide. The name and StagedVersion
        // come from the manifest's Version.
        var stageId = $"v_{SanitizeFileToken(verifiedManifest.Version)}_{Guid.NewGuid():N}";
        var outDir = Path.Combine(_options.StagingRootDirectory, stageId);
        try
        {
            Directory.CreateDirectory(outDir);

            ExtractAppPayloadToDirectory(packageBytes, outDir);

            // Extension matching ignores case; other files are not inspected.
            foreach (var file in Directory.EnumerateFiles(outDir, "*.*", SearchOption.AllDirectories)
                         .Where(p => p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                     p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                if (!VerifyExecutableBinarySanity(file, out var peInspectionError))
                {
                    TryDeleteDirectory(outDir);
                    message = UpdateCenterText.BinaryCheckFailed(Path.GetFileName(file), peInspectionError);
                    return false;
                }
            }

            // The full signed envelope is kept beside the staged files;
            // CopyDirectoryContentsAtomic and the swap script both skip this file when installing.
            File.WriteAllText(Path.Combine(outDir, "staged_manifest.json"), verifiedManifest.RawSignedEnvelopeJson,
                new UTF8Encoding(false));
            StagedVersion = verifiedManifest.Version;
            StagedPackageDir = outDir;
            stagedDir = outDir;
            RaiseStateChanged();
            message = UpdateCenterText.StagedReady(verifiedManifest.Version);
            return true;
        }
        catch (Exception ex)
        {
            TryDeleteDirectory(outDir);
            message = UpdateCenterText.StagingFailed(OsErrorText.Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// 支援真實 .zip 格式（PK 魔數）與舊有 JSON {files:{name:b64}} 格式
    /// </summary>
    private static void ExtractAppPayloadToDirectory(ReadOnlySpan<byte> packageBytes, string targetDir)
    {
        // The four-byte check is the standard ZIP local-file header signature; anything else is
        // parsed as JSON, and malformed JSON throws to the caller.
        if (packageBytes.Length >= 4 &&
            packageBytes[0] == 0x50 && packageBytes[1] == 0x4B && packageBytes[2] == 0x03 && packageBytes[3] == 0x04)
        {
            using var ms = new MemoryStream(packageBytes.ToArray());
            using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);

            // The trailing separator makes the prefix test exact: with a target of stage1, a
            // resolved path under stage10 does not start with stage1 plus a separator and is
            // refused.
            var fullTargetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries)
            {
                // Entries with an empty Name are directory entries; the files inside them arrive
                // as their own entries.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    // 目錄壓縮項目略過
                    continue;
                }

                // Resolving the full path collapses '..' segments, so an entry that climbs out of
                // the target folder fails the prefix test and aborts the extraction.
                var entryDest = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                if (!entryDest.StartsWith(fullTargetDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(UpdateCenterText.ZipSlip);
                }

                // Parent folders are created per entry because an archive need not contain
                // directory entries for them.
                Directory.CreateDirectory(Path.GetDirectoryName(entryDest)!);
                entry.ExtractToFile(entryDest, overwrite: true);
            }
        }
        else
        {
            using var doc = JsonDocument.Parse(packageBytes.ToArray());
            var root = doc.RootElement;
            // Accepts either a files object or a root object whose properties are themselves the
            // file map.
            var filesEl = root.TryGetProperty("files", out var fe) && fe.ValueKind == JsonValueKind.Object ? fe : root;
            var fullTargetDir = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var prop in filesEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                var dest = Path.GetFullPath(Path.Combine(targetDir, prop.Name));
                if (!dest.StartsWith(fullTargetDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(UpdateCenterText.PackagePathInvalid);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Each value is base64 file content; invalid base64 throws FormatException and
                // fails staging.
                var raw = Convert.FromBase64String(prop.Value.GetString() ?? "");
                File.WriteAllBytes(dest, raw);
            }
        }
    }

    /// <summary>
    /// Cheap structural check only: at least 64 bytes (the DOS header size), an 'MZ' start, and,
    /// when an Authenticode certificate can be read, a non-empty certificate hash.
    /// </summary>
    private static bool VerifyExecutableBinarySanity(string path, out string error)
    {
        error = "";
        var fi = new FileInfo(path);
        if (fi.Length < 64)
        {
            error = UpdateCenterText.BinaryTooSmall;
            return false;
        }

        Span<byte> mz = stackalloc byte[2];
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (fs.Read(mz) < 2 || mz[0] != 0x4D || mz[1] != 0x5A)
            {
                error = UpdateCenterText.NotPeImage;
                return false;
            }
        }

        // Authenticode 如既存簽章則查核（缺簽章不阻斷，因 SHA256 與 Ed25519 已覆蓋完整性）
        try
        {
            // CreateFromSignedFile throws CryptographicException for an unsigned file, which is
            // caught and accepted; other exceptions reach the caller.
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
            if (cert.GetCertHash().Length == 0)
            {
                error = UpdateCenterText.AuthenticodeInvalid;
                return false;
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // 未簽章或不支援之封裝
        }

        return true;
    }

    /// <summary>
    /// Reads every slot_* folder with a readable slot_meta.json; unreadable metadata skips that
    /// slot silently. The result is newest first, which RollbackToSlot and the pruning in
    /// BackupCurrentToRollbackSlot both rely on.
    /// </summary>
    public IReadOnlyList<RollbackSlotEntry> ListRollbackSlots()
    {
        var res = new List<RollbackSlotEntry>();
        if (!Directory.Exists(_options.RollbackRootDirectory))
        {
            return res;
        }

        foreach (var dir in Directory.EnumerateDirectories(_options.RollbackRootDirectory, "slot_*"))
        {
            var meta = Path.Combine(dir, "slot_meta.json");
            if (!File.Exists(meta))
            {
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(meta));
                var r = doc.RootElement;
                // A missing or unknown impact name leaves the enum's default value instead of
                // failing.
                Enum.TryParse<NumericImpactLevel>(RootGetString(r, "trigger_impact"), true, out var parsedLevel);

                res.Add(new RollbackSlotEntry
                {
                    SlotId = RootGetString(r, "slot_id"),
                    Version = RootGetString(r, "version"),
                    BuildDate = RootGetString(r, "build_date"),
                    BackedUpAt = RootGetString(r, "backed_up_at"),
                    ExeFileName = RootGetString(r, "exe_file_name") is string exe && exe.Length > 0 ? exe : "HydroStudio.exe",
                    ExeSha256 = RootGetString(r, "exe_sha256"),
                    CoreDllSha256 = RootGetString(r, "core_dll_sha256"),
                    TriggerImpact = parsedLevel,
                    SlotDirectory = dir
                });
            }
            catch
            {
            }
        }

        // Sorted by the backup timestamp text descending, then by slot id, whose UTC millisecond
        // stamp breaks ties in time order.
        return res.OrderByDescending(x => x.BackedUpAt, StringComparer.Ordinal).ThenByDescending(x => x.SlotId, StringComparer.Ordinal)
            .ToList();
    }

    // ==========================================
    // 原子切換、回滾備份更新機制
    // ==========================================
    /// <summary>
    /// 升級前 BackupCurrentToRollbackSlot
    /// 
    /// <para>   為目前安裝之程式檔產生一份備份，記錄版本資訊、主程式與計算核心之雜湊值，供回滾使用</para> 
    /// </summary>
    public RollbackSlotEntry BackupCurrentToRollbackSlot(string currentVersion, string currentBuildDate, NumericImpactLevel triggerImpact)
    {
        // Copies core application files into a new slot, writes metadata with hashes of the main
        // executable and the core DLL, then deletes slots beyond MaxRollbackSlots. The new slot is
        // complete before pruning, so the listing already includes it as the newest.
        Directory.CreateDirectory(_options.RollbackRootDirectory);

        // UTC with milliseconds keeps slot ids unique and ordinal-sortable; example: version '1.4
        // beta' yields slot_ plus 17 digits plus '_1.4_beta'.
        var slotStamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        var slotId = "slot_" + slotStamp + "_" + SanitizeFileToken(currentVersion);
        var slotDir = Path.Combine(_options.RollbackRootDirectory, slotId);
        var filesDir = Path.Combine(slotDir, "files");
        Directory.CreateDirectory(filesDir);

        var exeName = DetectPrimaryExecutableFileName(_options.InstallDirectory);
        // Files with the allowed extensions are copied, including those in subfolders, keeping
        // their relative paths.
        foreach (var src in EnumerateCoreApplicationFiles(_options.InstallDirectory))
        {
            var rel = Path.GetRelativePath(_options.InstallDirectory, src);
            var dst = Path.Combine(filesDir, rel);
            // Relative paths are kept so files in subfolders restore to the same place.
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
        }

        // If the install folder had no version stamp, one is built from the arguments so a
        // rollback restores a stamp matching the backed-up version.
        var versionStampDst = Path.Combine(filesDir, "dalleren_version.json");
        if (!File.Exists(versionStampDst))
        {
            var vObj = new JsonObject { ["version"] = currentVersion, ["build_date"] = currentBuildDate };
            File.WriteAllText(versionStampDst, vObj.ToJsonString(), new UTF8Encoding(false));
        }

        var exeSrc = Path.Combine(filesDir, exeName);
        var dllSrc = Path.Combine(filesDir, "hy_ffi.dll");

        // Hashes are taken from the copies inside the slot, the same files RollbackToSlot later
        // verifies; a missing file gives an empty hash, which RollbackToSlot treats as nothing to
        // check.
        var exeSha = ComputeFileSha256(exeSrc);
        var dllSha = ComputeFileSha256(dllSrc);
        var backedUpAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        var entry = new RollbackSlotEntry
        {
            SlotId = slotId,
            Version = currentVersion,
            BuildDate = currentBuildDate,
            BackedUpAt = backedUpAt,
            ExeFileName = exeName,
            ExeSha256 = exeSha,
            CoreDllSha256 = dllSha,
            TriggerImpact = triggerImpact,
            SlotDirectory = slotDir
        };

        var metaObj = new JsonObject
        {
            ["slot_id"] = entry.SlotId,
            ["version"] = entry.Version,
            ["build_date"] = entry.BuildDate,
            ["backed_up_at"] = entry.BackedUpAt,
            ["exe_file_name"] = entry.ExeFileName,
            ["exe_sha256"] = entry.ExeSha256,
            ["core_dll_sha256"] = entry.CoreDllSha256,
            ["trigger_impact"] = entry.TriggerImpact.ToString()
        };
        File.WriteAllText(Path.Combine(slotDir, "slot_meta.json"), metaObj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));

        // 僅保留設定數量之最新備份
        var all = ListRollbackSlots();
        // Slots from index MaxRollbackSlots onward are the oldest; deletion errors are ignored.
        for (var i = _options.MaxRollbackSlots; i < all.Count; i++)
        {
            TryDeleteDirectory(all[i].SlotDirectory);
        }

        RaiseStateChanged();
        return entry;
    }

    /// <summary>
    /// 退版到備份版本（未指定時取最新備份）
    /// </summary>
    public AtomicSwapResult RollbackToSlot(string slotId = null)
    {
        // Convenience overload that discards the script path; a deferred script is still recorded
        // in PendingExitSwapScript.
        return RollbackToSlot(slotId, out _);
    }

    /// <summary>
    /// Picks the newest slot when no id is given, checks the recorded hashes of the slot's
    /// executable and core DLL, then copies the slot over the install folder or, if that cannot be
    /// done now, writes an after-exit swap script. A deferred result reports Ok with
    /// DeferredUntilExit set.
    /// </summary>
    public AtomicSwapResult RollbackToSlot(string slotId, out string deferredBootstrapScriptPath)
    {
        deferredBootstrapScriptPath = null;
        var swatch = Stopwatch.StartNew();
        var slots = ListRollbackSlots();
        if (slots.Count == 0)
        {
            return new AtomicSwapResult { Ok = false, Message = UpdateCenterText.NoRollbackSlots };
        }

        // A given id must match exactly, case included.
        var selected = string.IsNullOrWhiteSpace(slotId) ? slots[0] : slots.FirstOrDefault(s => string.Equals(s.SlotId, slotId, StringComparison.Ordinal));
        if (selected == null)
        {
            return new AtomicSwapResult { Ok = false, Message = UpdateCenterText.SlotNotFound(slotId) };
        }

        var slotFilesDir = Path.Combine(selected.SlotDirectory, "files");
        if (!Directory.Exists(slotFilesDir))
        {
            return new AtomicSwapResult { Ok = false, Message = UpdateCenterText.SlotFolderMissing(selected.Version) };
        }

        // 切換前對預定還原之主程式與計算核心做雜湊核對
        var slotExePath = Path.Combine(slotFilesDir, selected.ExeFileName);
        // The hash check runs only when a hash was recorded and the file exists in the slot; a
        // missing file is not an error here.
        if (!string.IsNullOrEmpty(selected.ExeSha256) && File.Exists(slotExePath))
        {
            var actualExeSha = ComputeFileSha256(slotExePath);
            if (!string.Equals(actualExeSha, selected.ExeSha256, StringComparison.OrdinalIgnoreCase))
            {
                return new AtomicSwapResult { Ok = false, Message = UpdateCenterText.SlotExeHashMismatch(selected.ExeSha256, actualExeSha) };
            }
        }

        var slotDllPath = Path.Combine(slotFilesDir, "hy_ffi.dll");
        if (!string.IsNullOrEmpty(selected.CoreDllSha256) && File.Exists(slotDllPath))
        {
            if (!string.Equals(ComputeFileSha256(slotDllPath), selected.CoreDllSha256, StringComparison.OrdinalIgnoreCase))
            {
                return new AtomicSwapResult { Ok = false, Message = UpdateCenterText.SlotDllHashMismatch };
            }
        }

        // When this process runs from the install folder nothing is copied now; the script copies
        // the slot after exit and keeps it, since cleanSourceAfterSwap is false. The slot folder
        // also serves as the script's restore source.
        if (InstallDirectoryIsRunningProcess())
        {
            var bootstrapper = GenerateStandaloneSwapBootstrapperScript(
                slotFilesDir,
                _options.InstallDirectory,
                slotFilesDir,
                selected.Version,
                selected.BuildDate,
                cleanSourceAfterSwap: false);
            deferredBootstrapScriptPath = bootstrapper;
            PendingExitSwapScript = bootstrapper;
            swatch.Stop();
            return new AtomicSwapResult
            {
                Ok = true,
                DeferredUntilExit = true,
                ActiveVersionAfterSwap = selected.Version,
                ElapsedMilliseconds = swatch.Elapsed.TotalMilliseconds,
                Message = UpdateCenterText.RollbackDeferred(selected.Version)
            };
        }

        try
        {
            // A direct copy replaces files one at a time; files already replaced stay replaced if
            // a later one throws.
            CopyDirectoryContentsAtomic(slotFilesDir, _options.InstallDirectory);
            swatch.Stop();
            RaiseStateChanged();
            return new AtomicSwapResult
            {
                Ok = true,
                ActiveVersionAfterSwap = selected.Version,
                ElapsedMilliseconds = swatch.Elapsed.TotalMilliseconds,
                Message = UpdateCenterText.RolledBack(swatch.Elapsed.TotalSeconds, selected.Version, selected.BuildDate)
            };
        }
        catch (IOException)
        {
            // 目標目錄正被佔用：交付引導程序待主程式結束後替換
            var bootstrapper = GenerateStandaloneSwapBootstrapperScript(
                slotFilesDir,
                _options.InstallDirectory,
                slotFilesDir,
                selected.Version,
                selected.BuildDate);
            deferredBootstrapScriptPath = bootstrapper;
            PendingExitSwapScript = bootstrapper;
            swatch.Stop();
            return new AtomicSwapResult
            {
                Ok = true,
                DeferredUntilExit = true,
                ActiveVersionAfterSwap = selected.Version,
                ElapsedMilliseconds = swatch.Elapsed.TotalMilliseconds,
                Message = UpdateCenterText.RollbackDeferred(selected.Version)
            };
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied is handled like a locked file: the swap is deferred to a script with
            // the slot as both source and restore folder.
            var bootstrapper = GenerateStandaloneSwapBootstrapperScript(
                slotFilesDir,
                _options.InstallDirectory,
                slotFilesDir,
                selected.Version,
                selected.BuildDate);
            deferredBootstrapScriptPath = bootstrapper;
            PendingExitSwapScript = bootstrapper;
            swatch.Stop();
            return new AtomicSwapResult
            {
                Ok = true,
                DeferredUntilExit = true,
                ActiveVersionAfterSwap = selected.Version,
                ElapsedMilliseconds = swatch.Elapsed.TotalMilliseconds,
                Message = UpdateCenterText.RollbackDeferred(selected.Version)
            };
        }
    }

    /// <summary>
    /// 執行含健康檢核之原子升級。
    /// <para>1. 安裝前以 BackupCurrentToRollbackSlot 保留當前版本備份</para> 
    /// <para>2. 若安裝目錄即為執行中程式所在：產生引導腳本，待程式結束後交換</para> 
    /// <para>3. 否則直接替換檔案，並於三秒內進行健康檢核；失敗即還原舊版並記錄 AutoHealEvent</para> 
    /// </summary>
    public async Task<AtomicSwapResult> ExecuteAtomicUpgradeWithHealthGuardAsync(
        string stagedNewDir,
        string targetVersion,
        string currentVersion,
        string currentBuildDate,
        NumericImpactLevel impactLevel,
        Func<string, CancellationToken, Task<bool>> healthProbeOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Backs up first, then either defers to an after-exit script or copies the staged files,
        // stamps the version and runs a health check bounded by HealthCheckWindowMilliseconds; a
        // failed copy or check restores the backup. The elapsed time covers the whole operation,
        // backup included.
        var sw = Stopwatch.StartNew();
        if (!Directory.Exists(stagedNewDir))
        {
            return new AtomicSwapResult { Ok = false, ActiveVersionAfterSwap = currentVersion, Message = UpdateCenterText.StagedDirMissing };
        }

        // 1. 安裝前全量備份至回滾槽位
        var backupSlot = BackupCurrentToRollbackSlot(currentVersion, currentBuildDate, impactLevel);
        // The backup is taken even when the swap is deferred, so the script has a restore source.
        var backupFilesDir = Path.Combine(backupSlot.SlotDirectory, "files");

        if (InstallDirectoryIsRunningProcess())
        {
            // The script deletes the staged folder after a successful swap; the reported active
            // version stays the current one because nothing has changed yet. The build date comes
            // from the cached manifest, or today's local date when none is cached.
            PendingExitSwapScript = GenerateStandaloneSwapBootstrapperScript(
                stagedNewDir,
                _options.InstallDirectory,
                backupFilesDir,
                targetVersion,
                LatestVerifiedManifest?.BuildDate ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                currentVersion,
                cleanSourceAfterSwap: true);
            sw.Stop();
            RaiseStateChanged();
            return new AtomicSwapResult
            {
                Ok = true,
                DeferredUntilExit = true,
                ActiveVersionAfterSwap = currentVersion,
                ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds,
                Message = UpdateCenterText.UpgradeDeferredUntilExit(currentVersion, targetVersion)
            };
        }

        // 2. 寫入替換覆蓋安裝檔
        try
        {
            // Staged metadata files are skipped by the copy; any exception while copying or
            // stamping restores from the backup just taken.
            CopyDirectoryContentsAtomic(stagedNewDir, _options.InstallDirectory);

            // 更新內部版本號碼標籤
            var versionStampObj = new JsonObject { ["version"] = targetVersion, ["build_date"] = LatestVerifiedManifest?.BuildDate ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
            // Writing the stamp after the copy replaces any stamp shipped in the package, so
            // ReadLocalAppVersionAndBuildDate reports the target version.
            File.WriteAllText(Path.Combine(_options.InstallDirectory, "dalleren_version.json"), versionStampObj.ToJsonString(), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            // 檔案交換自身失敗，直接回滾覆蓋舊版
            TryRestoreFromBackupDir(backupFilesDir, _options.InstallDirectory);
            sw.Stop();
            return new AtomicSwapResult { Ok = false, AutoHealedRollback = true, ActiveVersionAfterSwap = currentVersion, ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds, Message = UpdateCenterText.DeployFailedRestored(OsErrorText.Describe(ex), currentVersion) };
        }

        // 3. 三秒健康檢核
        var healthCheckPassed = false;
        var failReason = "";
        var healthSw = Stopwatch.StartNew();

        try
        {
            // Linked to the caller's token, so both caller cancellation and the time window land
            // in the OperationCanceledException branch and are both reported as a timeout.
            using var healthCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            healthCts.CancelAfter(HealthCheckWindowMilliseconds);

            if (healthProbeOverride != null)
            {
                healthCheckPassed = await healthProbeOverride(_options.InstallDirectory, healthCts.Token).ConfigureAwait(false);
                if (!healthCheckPassed)
                {
                    // These reason strings are stored as they are in the auto-heal record and
                    // passed through UpdateCenterText.LocalizeHealReason for the message, so
                    // changing them affects both.
                    failReason = "新版啟動三秒內自我健康檢核回報異常或崩潰中止";
                }
            }
            else
            {
                // The default check looks at the token only at its start, so the window bounds
                // only probes that check the token themselves.
                healthCheckPassed = await DefaultHealthCheckInstalledBinariesAsync(_options.InstallDirectory, healthCts.Token).ConfigureAwait(false);
                if (!healthCheckPassed)
                {
                    failReason = "新版執行檔或計算核心動態連結庫健康自檢未通過";
                }
            }
        }
        catch (OperationCanceledException)
        {
            healthCheckPassed = false;
            failReason = "新版啟動健康自檢逾時（超過 3 秒無回應）";
        }
        catch (Exception ex)
        {
            healthCheckPassed = false;
            failReason = "新版啟動三秒內發生未處理異常：" + ex.Message;
        }

        healthSw.Stop();

        if (!healthCheckPassed)
        {
            // 健康檢核失敗：自動回退
            TryRestoreFromBackupDir(backupFilesDir, _options.InstallDirectory);

            // The record is written to last_auto_heal.json so the next start can show it; a failed
            // save is ignored but the in-memory copy is still set. Example: 1.23456 s elapsed is
            // stored as 1.235.
            var record = new AutoHealEventRecord
            {
                OccurredAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                FailedTargetVersion = targetVersion,
                RestoredVersion = currentVersion,
                FailureReason = failReason,
                ElapsedSeconds = Math.Round(sw.Elapsed.TotalSeconds, 3)
            };
            SaveAutoHealRecord(record);
            LastAutoHealRecord = record;
            sw.Stop();
            RaiseStateChanged();

            return new AtomicSwapResult
            {
                Ok = false,
                AutoHealedRollback = true,
                ActiveVersionAfterSwap = currentVersion,
                ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds,
                HealRecord = record,
                Message = UpdateCenterText.AutoHealed(targetVersion, UpdateCenterText.LocalizeHealReason(failReason), sw.Elapsed.TotalSeconds, currentVersion)
            };
        }

        // Success leaves the backup slot in place for a later manual rollback.
        sw.Stop();
        RaiseStateChanged();
        return new AtomicSwapResult
        {
            Ok = true,
            AutoHealedRollback = false,
            ActiveVersionAfterSwap = targetVersion,
            ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds,
            Message = UpdateCenterText.UpgradeDone(currentVersion, targetVersion)
        };
    }

    /// <summary>
    /// Passes when the main executable exists and looks like a PE image, the core DLL, if present,
    /// does too, and no crash flag file sits in the folder. It runs synchronously and wraps the
    /// result in a completed Task.
    /// </summary>
    private static Task<bool> DefaultHealthCheckInstalledBinariesAsync(string installDir, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var exeFileName = DetectPrimaryExecutableFileName(installDir);
        var exePath = Path.Combine(installDir, exeFileName);
        var dllPath = Path.Combine(installDir, "hy_ffi.dll");

        if (!File.Exists(exePath) || !VerifyExecutableBinarySanity(exePath, out _))
        {
            return Task.FromResult(false);
        }

        if (File.Exists(dllPath) && !VerifyExecutableBinarySanity(dllPath, out _))
        {
            return Task.FromResult(false);
        }

        // The flag file marks an install as bad; CopyDirectoryContentsAtomic clears an old flag
        // unless the new source carries one, so a package containing the flag fails this check.
        var corruptedFlag = Path.Combine(installDir, ".corrupted_startup_crash");
        if (File.Exists(corruptedFlag))
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Writes a PowerShell script into the staging root. It waits up to 120 s for this process and
    /// any process running the target executable to exit, copies the new files over, optionally
    /// stamps the version, and starts the program; if that exits non-zero within 3 s, the backup is
    /// restored. On success it updates matching uninstall registry entries and can delete the
    /// source folder. The script's name depends only on the version, so a later script for the same
    /// version overwrites it.
    /// </summary>
    public string GenerateStandaloneSwapBootstrapperScript(
        string sourceNewDir,
        string targetInstallDir,
        string rollbackBackupDir,
        string expectedVersion,
        string stampBuildDate = null,
        string restoredVersion = null,
        bool cleanSourceAfterSwap = false)
    {
        // Values are embedded in single-quoted PowerShell strings, where the only escape is a
        // doubled quote; example: a folder named it's becomes 'it''s'.
        static string EscPs(string s) => (s ?? "").Replace("'", "''");

        Directory.CreateDirectory(_options.StagingRootDirectory);
        var scriptPath = Path.Combine(_options.StagingRootDirectory, "dalleren_atomic_swap_" + SanitizeFileToken(expectedVersion) + ".ps1");
        var parentPid = Environment.ProcessId;
        // The executable name is resolved now against the current target folder and fixed into the
        // script.
        var exeFileName = DetectPrimaryExecutableFileName(targetInstallDir);

        var sb = new StringBuilder();
        sb.AppendLine("# DalleRen 輕量獨立原子更新引導程序（含雙版本備份與三秒啟動失敗防變磚自動回退）");
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine($"$ParentPid = {parentPid}");
        sb.AppendLine($"$SourceDir = '{EscPs(sourceNewDir)}'");
        sb.AppendLine($"$TargetDir = '{EscPs(targetInstallDir)}'");
        sb.AppendLine($"$BackupDir = '{EscPs(rollbackBackupDir)}'");
        sb.AppendLine($"$ExePath = Join-Path $TargetDir '{EscPs(exeFileName)}'");
        sb.AppendLine($"$NewVersion = '{EscPs(expectedVersion)}'");
        sb.AppendLine($"$StampDate = '{EscPs(stampBuildDate ?? "")}'");
        sb.AppendLine($"$RestoredVersion = '{EscPs(restoredVersion ?? "")}'");
        // Produces $true or $false, PowerShell's boolean variables.
        sb.AppendLine($"$CleanSource = ${(cleanSourceAfterSwap ? "true" : "false")}");
        // Same GUID as InnoSetupAppId plus the _is1 suffix; the registry is changed only where
        // InstallLocation equals the target folder, in either the per-user or the machine hive.
        sb.AppendLine("$UninstallKey = 'Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{51C3A4B1-87F0-4140-8DD7-8D997BA70504}_is1'");
        sb.AppendLine("$LogPath = Join-Path (Split-Path -Parent $MyInvocation.MyCommand.Path) 'last_swap.log'");
        sb.AppendLine("function Write-SwapLog($m) { try { Add-Content -LiteralPath $LogPath -Value ((Get-Date).ToString('s') + ' ' + $m) -Encoding UTF8 } catch {} }");
        sb.AppendLine("function Set-UninstallVersion($v) {");
        sb.AppendLine("    if (-not $v) { return }");
        sb.AppendLine("    foreach ($hive in 'HKCU:', 'HKLM:') {");
        sb.AppendLine("        try {");
        sb.AppendLine("            $k = Join-Path $hive $UninstallKey");
        sb.AppendLine("            if (-not (Test-Path -LiteralPath $k)) { continue }");
        sb.AppendLine("            $p = Get-ItemProperty -LiteralPath $k");
        sb.AppendLine("            if (-not $p.InstallLocation -or ($p.InstallLocation.TrimEnd('\\') -ine $TargetDir.TrimEnd('\\'))) { continue }");
        sb.AppendLine("            Set-ItemProperty -LiteralPath $k -Name DisplayVersion -Value $v");
        sb.AppendLine("            if ($p.DisplayName -like 'DalleRen*') { Set-ItemProperty -LiteralPath $k -Name DisplayName -Value ('DalleRen ' + $v) }");
        sb.AppendLine("        } catch {}");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        sb.AppendLine("# 等候本程式及同一資料夾之其他執行個體全部結束（至多 120 秒），再交換檔案");
        // If the wait runs out the copy still proceeds; a locked file then raises a terminating
        // error under ErrorActionPreference Stop, and the catch block restores the backup.
        sb.AppendLine("$deadline = (Get-Date).AddSeconds(120)");
        sb.AppendLine("while ((Get-Date) -lt $deadline) {");
        sb.AppendLine("    $busy = @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Id -eq $ParentPid -or ($_.Path -and ($_.Path -ieq $ExePath)) })");
        sb.AppendLine("    if ($busy.Count -eq 0) { break }");
        sb.AppendLine("    Start-Sleep -Milliseconds 250");
        sb.AppendLine("}");
        sb.AppendLine("try {");
        // Metadata files from staging and rollback slots are excluded, matching the exclusions in
        // CopyDirectoryContentsAtomic.
        sb.AppendLine("    Copy-Item -Path (Join-Path $SourceDir '*') -Destination $TargetDir -Recurse -Force -Exclude 'staged_manifest.json', 'slot_meta.json'");
        sb.AppendLine("    if ($StampDate) { [IO.File]::WriteAllText((Join-Path $TargetDir 'dalleren_version.json'), ('{\"version\":\"' + $NewVersion + '\",\"build_date\":\"' + $StampDate + '\"}')) }");
        sb.AppendLine("    Write-SwapLog \"swapped to $NewVersion\"");
        sb.AppendLine("    if (Test-Path $ExePath) {");
        sb.AppendLine("        $proc = Start-Process -FilePath $ExePath -WorkingDirectory $TargetDir -PassThru");
        // WaitForExit returns false when the program is still running after 3 s, which counts as
        // success; only an early exit with a non-zero code triggers the restore.
        sb.AppendLine("        if ($proc.WaitForExit(3000) -and $proc.ExitCode -ne 0) {");
        sb.AppendLine("            Copy-Item -Path (Join-Path $BackupDir '*') -Destination $TargetDir -Recurse -Force");
        sb.AppendLine("            Write-SwapLog \"new version exited with $($proc.ExitCode) within 3 s; restored $RestoredVersion\"");
        sb.AppendLine("            Start-Process -FilePath $ExePath -WorkingDirectory $TargetDir | Out-Null");
        sb.AppendLine("            exit 0");
        sb.AppendLine("        }");
        sb.AppendLine("    }");
        sb.AppendLine("    Set-UninstallVersion $NewVersion");
        sb.AppendLine("    if ($CleanSource) { Remove-Item -LiteralPath $SourceDir -Recurse -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("} catch {");
        sb.AppendLine("    Write-SwapLog (\"swap failed: \" + $_.Exception.Message + \"; restoring\")");
        sb.AppendLine("    Copy-Item -Path (Join-Path $BackupDir '*') -Destination $TargetDir -Recurse -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("    if (Test-Path $ExePath) { Start-Process -FilePath $ExePath -WorkingDirectory $TargetDir | Out-Null }");
        sb.AppendLine("}");

        // Saved with a byte-order mark because Windows PowerShell reads BOM-less scripts in the
        // system code page, which would misread the non-ASCII comment and any non-ASCII paths.
        File.WriteAllText(scriptPath, sb.ToString(), new UTF8Encoding(true));
        return scriptPath;
    }


    // ==========================================
    // 5. 離線聯動機制 (Vault + App Atomic Offline Bundle)
    // ==========================================
    /// <summary>
    /// 建立離線更新封包 JSON：內含簽章 Manifest，以及（如有）Base64 編碼之保險庫更新檔與程式更新 zip 封包。
    /// </summary>
    public static void CreateOfflineSignedBundleFile(
        string outputBundlePath,
        string signedManifestJson,
        byte[] vaultBundleBytes,
        byte[] appBundleBytes)
    {
        // Builds a JSON bundle with the signed manifest nested as an object and optional base64
        // vault and app payloads; null or empty arrays are left out. JsonNode.Parse throws when
        // the manifest text is not JSON.
        var root = new JsonObject
        {
            ["format"] = OfflineBundleFormatId,
            ["signed_manifest"] = JsonNode.Parse(signedManifestJson)
        };

        if (vaultBundleBytes != null && vaultBundleBytes.Length > 0)
        {
            root["vault_bundle_b64"] = Convert.ToBase64String(vaultBundleBytes);
        }

        if (appBundleBytes != null && appBundleBytes.Length > 0)
        {
            root["app_bundle_b64"] = Convert.ToBase64String(appBundleBytes);
        }

        // The output folder is created first so writing to a new location does not fail.
        var parent = Path.GetDirectoryName(Path.GetFullPath(outputBundlePath));
        Directory.CreateDirectory(parent!);
        File.WriteAllText(outputBundlePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    /// <summary>
    /// 讀取並套用離線更新封包（ZIP 或 JSON 格式）：
    /// <para>1. 驗證 Manifest 之 Ed25519 簽章並評估授權維護期閘門</para> 
    /// <para>2. 如含保險庫更新檔：執行熱更新（跨世代封鎖時略過）</para> 
    /// <para>3. 如含程式更新包：核驗並暫存，視需要立即執行含三秒健康檢核之原子切換</para> 
    /// </summary>
    public async Task<UpdateOperationResult> ImportOfflineSignedBundleAsync(
        string bundleFilePath,
        bool applyAppSwapImmediately = false,
        LocalLicenseSnapshot licenseOverride = null,
        Func<string, CancellationToken, Task<bool>> healthProbeOverride = null,
        CancellationToken cancellationToken = default)
    {
        // Reads the whole bundle into memory, accepting a ZIP with named entries or a JSON
        // document, then verifies the manifest and evaluates the gate before touching vault or app
        // files. Any read or decode error returns BundleUnreadable with nothing applied.
        if (string.IsNullOrWhiteSpace(bundleFilePath) || !File.Exists(bundleFilePath))
        {
            return new UpdateOperationResult { Ok = false, Message = UpdateCenterText.BundleNotFound };
        }

        string signedManifestJson;
        byte[] vaultBytes = null;
        byte[] appBytes = null;

        try
        {
            var rawBytes = await File.ReadAllBytesAsync(bundleFilePath, cancellationToken).ConfigureAwait(false);

            if (rawBytes.Length >= 4 &&
                rawBytes[0] == 0x50 && rawBytes[1] == 0x4B && rawBytes[2] == 0x03 && rawBytes[3] == 0x04)
            {
                using var ms = new MemoryStream(rawBytes);
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);

                // The manifest entry is matched by full path or by file name, so manifest.json in
                // any folder counts; the first match wins.
                var manifestEntry = zip.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName, "manifest.json", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "manifest.json", StringComparison.OrdinalIgnoreCase));
                if (manifestEntry == null)
                {
                    return new UpdateOperationResult { Ok = false, Message = UpdateCenterText.BundleNoManifest };
                }

                using (var sr = new StreamReader(manifestEntry.Open(), Encoding.UTF8))
                {
                    signedManifestJson = await sr.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                }

                // A file anywhere under vault/ is preferred; a vault_update.bin elsewhere is the
                // fallback.
                var vaultEntry = zip.Entries.FirstOrDefault(e =>
                    e.FullName.StartsWith("vault/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(e.Name));
                if (vaultEntry == null)
                {
                    vaultEntry = zip.Entries.FirstOrDefault(e =>
                        string.Equals(e.Name, "vault_update.bin", StringComparison.OrdinalIgnoreCase));
                }

                if (vaultEntry != null)
                {
                    using var vms = new MemoryStream();
                    await vaultEntry.Open().CopyToAsync(vms, cancellationToken).ConfigureAwait(false);
                    vaultBytes = vms.ToArray();
                }

                var appEntry = zip.Entries.FirstOrDefault(e =>
                    string.Equals(e.Name, "app_bundle.zip", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, "app.zip", StringComparison.OrdinalIgnoreCase));
                if (appEntry != null)
                {
                    using var ams = new MemoryStream();
                    await appEntry.Open().CopyToAsync(ams, cancellationToken).ConfigureAwait(false);
                    appBytes = ams.ToArray();
                }
            }
            else
            {
                using var doc = JsonDocument.Parse(rawBytes);
                var root = doc.RootElement;

                var formatId = RootGetString(root, "format");
                // An absent format is accepted, and so is the manifest format, so a signed
                // manifest saved on its own can be imported directly.
                if (!string.IsNullOrEmpty(formatId) &&
                    formatId != OfflineBundleFormatId &&
                    formatId != LegacyOfflineBundleFormatId &&
                    formatId != ManifestFormatId)
                {
                    return new UpdateOperationResult { Ok = false, Message = UpdateCenterText.UnsupportedBundleFormat(formatId) };
                }

                // signed_manifest may be a JSON string holding the envelope or the envelope object
                // itself; without the field, the whole file is treated as the envelope.
                if (root.TryGetProperty("signed_manifest", out var smEl))
                {
                    signedManifestJson = smEl.ValueKind == JsonValueKind.String
                        ? smEl.GetString() ?? ""
                        : smEl.GetRawText();
                }
                else
                {
                    signedManifestJson = Encoding.UTF8.GetString(rawBytes);
                }

                var vaultB64 = RootGetString(root, "vault_bundle_b64", "vault_b64");
                if (!string.IsNullOrEmpty(vaultB64))
                {
                    vaultBytes = Convert.FromBase64String(vaultB64);
                }

                var appB64 = RootGetString(root, "app_bundle_b64", "app_b64");
                if (!string.IsNullOrEmpty(appB64))
                {
                    appBytes = Convert.FromBase64String(appB64);
                }
            }
        }
        catch (Exception ex)
        {
            return new UpdateOperationResult { Ok = false, Message = UpdateCenterText.BundleUnreadable(OsErrorText.Describe(ex)) };
        }

        var manifestRes = ProcessSignedManifestJson(signedManifestJson, licenseOverride);
        if (!manifestRes.Ok || manifestRes.Manifest == null || manifestRes.Decision == null)
        {
            return manifestRes;
        }

        var manifest = manifestRes.Manifest;
        var decision = manifestRes.Decision;
        // Supplies the current app version and build date recorded when the swap runs immediately.
        var local = licenseOverride ?? ReadCurrentLicenseSnapshot();
        var notes = new List<string>();
        var vaultApplied = false;
        var appStaged = false;
        string stagedDir = null;

        if (vaultBytes != null && vaultBytes.Length > 0)
        {
            // Vault data is skipped, not failed, when the maintenance gate blocks; other statuses
            // pass the bytes to ApplyVaultHotUpdate, which applies its own hash check.
            if (decision.Status == UpdateGateStatus.BlockedPerpetualMaintenanceExpired)
            {
                notes.Add(UpdateCenterText.CrossGenVaultSkipped);
            }
            else
            {
                if (!ApplyVaultHotUpdate(manifest, signedManifestJson, vaultBytes, out var vaultMsg))
                {
                    return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, Message = UpdateCenterText.BundleVaultFailed(vaultMsg) };
                }

                vaultApplied = true;
                notes.Add(vaultMsg);
            }
        }

        if (appBytes != null && appBytes.Length > 0)
        {
            // The app package is refused when the gate allows neither a direct upgrade nor a
            // patch; a vault already applied stays applied.
            if (!decision.AllowDirectAppUpgrade && !decision.AllowSameGenSecurityPatch)
            {
                return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, VaultHotApplied = vaultApplied, Message = decision.Headline + "\n" + decision.DetailMessage };
            }

            if (!StageAppUpdatePackage(manifest, decision, appBytes, out var appStagedPath, out var stageMsg))
            {
                return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, VaultHotApplied = vaultApplied, Message = UpdateCenterText.BundleAppFailed(stageMsg) };
            }

            appStaged = true;
            stagedDir = appStagedPath;
            notes.Add(stageMsg);

            // The swap uses the freshly staged folder and the manifest's impact level, which ends
            // up in the backup slot's metadata.
            if (applyAppSwapImmediately)
            {
                var healthRes = await ExecuteAtomicUpgradeWithHealthGuardAsync(
                    appStagedPath,
                    manifest.Version,
                    local.AppVersion,
                    local.AppBuildDate,
                    manifest.ImpactLevel,
                    healthProbeOverride,
                    cancellationToken).ConfigureAwait(false);

                if (!healthRes.Ok)
                {
                    // A failed or auto-healed swap turns the whole import into a failure carrying
                    // the swap's message.
                    return new UpdateOperationResult { Ok = false, Manifest = manifest, Decision = decision, VaultHotApplied = vaultApplied, AppPackageStaged = false, Message = healthRes.Message };
                }

                notes.Add(healthRes.Message);
            }
        }

        return new UpdateOperationResult
        {
            Ok = true,
            Manifest = manifest,
            Decision = decision,
            VaultHotApplied = vaultApplied,
            AppPackageStaged = appStaged,
            StagedDirectory = stagedDir,
            Message = notes.Count > 0 ? string.Join("\n", notes) : decision.Headline
        };
    }

    /// <summary>
    /// Hashes the installed main executable (or the fallback DLL beside it) and the core DLL,
    /// collects licence, sealing and rollback facts, and renders a Markdown report whose last line
    /// is a SHA-256 of everything above it. With an output path the report is saved with a BOM and
    /// the native core is asked to write a companion .core.json file.
    /// </summary>
    public EnterpriseVerificationReport GenerateEnterpriseVerificationReport(
        string outputFilePath = null,
        LocalLicenseSnapshot licenseOverride = null)
    {
        var license = licenseOverride ?? ReadCurrentLicenseSnapshot();
        var primaryExe = DetectPrimaryExecutableFileName(_options.InstallDirectory);
        var exePath = Path.Combine(_options.InstallDirectory, primaryExe);
        if (!File.Exists(exePath))
        {
            var dllFallback = Path.Combine(_options.InstallDirectory, "HydroStudio.dll");
            if (File.Exists(dllFallback))
            {
                exePath = dllFallback;
            }
        }

        var dllPath = Path.Combine(_options.InstallDirectory, "hy_ffi.dll");
        var exeSha = ComputeFileSha256(exePath);
        var exeSize = File.Exists(exePath) ? new FileInfo(exePath).Length : 0L;
        var dllSha = ComputeFileSha256(dllPath);
        var dllSize = File.Exists(dllPath) ? new FileInfo(dllPath).Length : 0L;
        var vaultFile = Path.Combine(_options.VaultDirectory, "vault_update.bin");
        // Without a vault file on disk the column shows a fixed note instead of a hash.
        var vaultBundleSha = File.Exists(vaultFile) ? ComputeFileSha256(vaultFile) : "內建編譯封裝（隨核心庫驗證）";

        var reportIssueUtc = DateTimeOffset.Now;
        var issuedTs = reportIssueUtc.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        // The id joins today's local date with the first 8 hex digits of SHA-256 over the issue
        // timestamp and the machine code, upper-cased.
        var reportId = "HGW-QVR-" + DateTime.Now.ToString("yyyyMMdd") + "-" +
                       Ed25519Crypto.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(issuedTs + license.MachineCode))).Substring(0, 8)
                           .ToUpperInvariant();

        var orgNameZh = license.IsLicensed && !string.IsNullOrWhiteSpace(license.Licensee) ? license.Licensee : "（本機未具名／試用評估環境）";
        var tierNameZh = license.IsLicensed ? ReportTierNameZh(license.Tier) : "免費試用評估版";
        var vaultLabelZh = UpdateCenterText.IsBuiltinVaultVersion(license.VaultVersion) ? BuiltinVaultVersionZh : license.VaultVersion;

        var isSealed = NetGuard.Sealed;
        var isPolicyLocked = NetGuard.IsEnterprisePolicyLocked;
        var slots = ListRollbackSlots().Count;

        var sb = new StringBuilder();
        sb.AppendLine("# DalleRen 企業具名《軟體品質驗證報告（含雙雜湊指紋）》");
        sb.AppendLine();
        sb.AppendLine($"> **報告編號**：`{reportId}`  ");
        sb.AppendLine($"> **簽發查核時間**：{issuedTs}  ");
        sb.AppendLine($"> **受稽核具名機構／被授權人**：**{orgNameZh}**" + (string.IsNullOrWhiteSpace(license.Engineer) ? "" : "（簽證技師：" + license.Engineer + "）"));
        sb.AppendLine();
        sb.AppendLine("## 一、授權與高資安封閉環境核驗摘要");
        sb.AppendLine();
        sb.AppendLine("| 稽核項目 | 本機實測核驗結果 |");
        sb.AppendLine("| :--- | :--- |");
        sb.AppendLine($"| 具名機構（被授權人） | {orgNameZh} |");
        sb.AppendLine($"| 授權編號 | `{(string.IsNullOrWhiteSpace(license.LicenseNo) ? "N/A" : license.LicenseNo)}` |");
        sb.AppendLine($"| 授權方案等級 | {tierNameZh}{(license.Perpetual ? "（永久買斷，免費維護截止日：" + (string.IsNullOrEmpty(license.MaintenanceUntil) ? "未限制" : license.MaintenanceUntil) + "）" : "")} |");
        sb.AppendLine($"| 本機硬體機器碼 | `{license.MachineCode}` |");
        sb.AppendLine($"| 零外連封閉模式（NetGuard） | {(isSealed ? "✓ **已啟用（背景更新與對外連線 100% 物理斷路）**" : "一般連網模式（未啟用封閉隔離）")} |");
        sb.AppendLine($"| 企業鎖定封閉佈署組態 | {(isPolicyLocked ? "✓ 已由企業組態強制鎖定封閉模式" : "未鎖定")} |");
        sb.AppendLine($"| 本機雙版本回退保險箱 | 已就緒（目前保留 `{slots}` 個歷史穩定版本備份） |");
        sb.AppendLine();
        sb.AppendLine("## 二、雙雜湊密碼學完整性指紋（SHA-256 Dual Fingerprints）");
        sb.AppendLine();
        sb.AppendLine("| 核心組件 | 版本／建置基準 | 檔案大小（Bytes） | 即時實測 SHA-256 數位指紋 |");
        sb.AppendLine("| :--- | :--- | ---: | :--- |");
        sb.AppendLine($"| **1. 桌面主程式執行檔**（`{Path.GetFileName(exePath)}`） | `v{license.AppVersion}`（{license.AppBuildDate}） | {exeSize:N0} | `{(string.IsNullOrEmpty(exeSha) ? "（未偵測到實體檔）" : exeSha)}` |");
        sb.AppendLine($"| **2. 原生工程計算核心庫**（`hy_ffi.dll`） | `{license.CoreVersion}` | {dllSize:N0} | `{(string.IsNullOrEmpty(dllSha) ? "（未偵測到實體檔）" : dllSha)}` |");
        sb.AppendLine($"| **3. 加密法規與測站參考資料庫** | 版次 `{vaultLabelZh}`（{license.VaultDate}） | — | `{vaultBundleSha}` |");
        sb.AppendLine();
        sb.AppendLine("## 三、供應鏈驗章與防竄改稽核聲明");
        sb.AppendLine();
        sb.AppendLine("1. 本系統所有程式更新包與加密法規資料增量包，均經原廠離線根公鑰（Ed25519：`3c3f4b60...26ce54e`）數位簽章與 SHA-256 安全雜湊雙重核驗通過後方可載入。");
        sb.AppendLine("2. 上列雙雜湊指紋係對本機磁碟現行運作中之主程式執行檔與原生計算動態連結庫逐位元即時雜湊計算所得，可供資訊安全稽核人員與官方發佈清單交叉核對。");

        // The digest covers the text up to this point only; to re-check it, hash the report with
        // the trailing blank line, separator and digest line removed.
        var materialBefore = sb.ToString();
        var selfDigest = Ed25519Crypto.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(materialBefore)));
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine($"**報告內容防竄改檢核指紋（SHA-256）**：`{selfDigest}`");

        var finalMd = sb.ToString();
        string savedPath = null;
        if (!string.IsNullOrWhiteSpace(outputFilePath))
        {
            var outPath = Path.GetFullPath(outputFilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            File.WriteAllText(outPath, finalMd, new UTF8Encoding(true));
            // The native result is ignored; the Markdown file is kept whether or not the companion
            // file is produced.
            NativeUpdateBridge.TryGetNativeEnterpriseReportJson(outPath + ".core.json");
            savedPath = outPath;
        }

        return new EnterpriseVerificationReport
        {
            ReportId = reportId,
            GeneratedAt = issuedTs,
            OrganizationName = orgNameZh,
            EngineerName = license.Engineer,
            LicenseNo = license.LicenseNo,
            TierDisplayName = tierNameZh,
            MachineCode = license.MachineCode,
            SealedModeActive = isSealed,
            EnterprisePolicyLocked = isPolicyLocked,

            AppVersion = license.AppVersion,
            AppBuildDate = license.AppBuildDate,
            AppExecutablePath = exePath,
            AppExecutableSha256 = exeSha,
            AppExecutableSizeBytes = exeSize,

            CoreVersion = license.CoreVersion,
            CoreDllPath = dllPath,
            CoreDllSha256 = dllSha,
            CoreDllSizeBytes = dllSize,

            VaultVersion = license.VaultVersion,
            VaultDate = license.VaultDate,
            VaultBundleSha256 = vaultBundleSha,

            AvailableRollbackSlots = slots,
            ReportSelfSha256 = selfDigest,
            MarkdownContent = finalMd,
            SavedFilePath = savedPath
        };
    }

    /// <summary>
    /// Combines local version files with the native licence status JSON into a snapshot. A licensed
    /// status with a license object yields full details; otherwise a trial snapshot is returned,
    /// and a native or parse failure yields a trial snapshot without a machine code.
    /// </summary>
    public LocalLicenseSnapshot ReadCurrentLicenseSnapshot(bool refreshLicense = false)
    {
        var (appVersion, appBuildDate) = ReadLocalAppVersionAndBuildDate(_options.InstallDirectory);
        var (vaultVersion, vaultDate) = ReadLocalVaultVersionAndDate();

        string coreV = "";
        try
        {
            // The native version string is preferred; if the call throws, a label built from the
            // app version is used.
            coreV = Native.Version();
        }
        catch
        {
            coreV = "hy_ffi " + appVersion;
        }

        try
        {
            using var doc = JsonDocument.Parse(Native.LicenseStatus(refreshLicense));
            var r = doc.RootElement;
            // Only the exact status text 'licensed' counts as licensed.
            var licensed = RootGetString(r, "status") == "licensed";
            var today = RootGetString(r, "today");
            if (string.IsNullOrEmpty(today))
            {
                // Without a date from the native side, today is taken at a UTC+8 offset.
                today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            var vNative = RootGetString(r, "vault_version");
            var vNativeDate = RootGetString(r, "vault_date");
            // The native vault version wins only when it compares newer than the local file's
            // version, and its date replaces the local one only when present.
            if (!string.IsNullOrEmpty(vNative) && CompareVersionStrings(vNative, vaultVersion) > 0)
            {
                vaultVersion = vNative;
                if (!string.IsNullOrEmpty(vNativeDate))
                {
                    vaultDate = vNativeDate;
                }
            }

            var opMatrixQualityReportCap = false;
            // The capability flag from the native status and an enterprise tier each allow the
            // quality report on their own.
            if (r.TryGetProperty("capabilities", out var capsLocal) && capsLocal.ValueKind == JsonValueKind.Object)
            {
                opMatrixQualityReportCap = RootGetBool(capsLocal, "enterprise_quality_report");
            }

            if (licensed && r.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
            {
                // Tier falls back from license.tier to normalized_tier and finally to 'pro'.
                var tier = RootGetString(lic, "tier");
                if (string.IsNullOrEmpty(tier))
                {
                    tier = RootGetString(r, "normalized_tier");
                }

                if (string.IsNullOrEmpty(tier))
                {
                    tier = "pro";
                }

                var tierImpliesQualityReport = IsEnterpriseTier(tier);
                return new LocalLicenseSnapshot
                {
                    IsLicensed = true,
                    Tier = tier,
                    Perpetual = RootGetBool(lic, "perpetual"),
                    MaintenanceUntil = RootGetString(lic, "maintenance_until"),
                    Issued = RootGetString(lic, "issued"),
                    Expires = RootGetString(lic, "expires"),
                    Today = today,
                    Licensee = RootGetString(lic, "licensee"),
                    Engineer = RootGetString(lic, "engineer"),
                    LicenseNo = RootGetString(lic, "license_no"),
                    MachineCode = RootGetString(r, "machine_code"),
                    AppVersion = appVersion,
                    AppBuildDate = appBuildDate,
                    CoreVersion = coreV,
                    VaultVersion = vaultVersion,
                    VaultDate = vaultDate,
                    EnterpriseQualityReportAllowed = opMatrixQualityReportCap || tierImpliesQualityReport
                };
            }

            return new LocalLicenseSnapshot
            {
                IsLicensed = false,
                Tier = "trial",
                Today = today,
                MachineCode = RootGetString(r, "machine_code"),
                AppVersion = appVersion,
                AppBuildDate = appBuildDate,
                CoreVersion = coreV,
                VaultVersion = vaultVersion,
                VaultDate = vaultDate,
                EnterpriseQualityReportAllowed = false
            };
        }
        catch
        {
            return new LocalLicenseSnapshot
            {
                IsLicensed = false,
                Tier = "trial",
                Today = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                AppVersion = appVersion,
                AppBuildDate = appBuildDate,
                CoreVersion = coreV,
                VaultVersion = vaultVersion,
                VaultDate = vaultDate
            };
        }
    }

    /// <summary>
    /// Maps tier codes, trimmed and case-insensitive, to report labels; 'pro' and any unknown tier
    /// get the last label.
    /// </summary>
    private static string ReportTierNameZh(string tier) => (tier ?? "").Trim().ToLowerInvariant() switch
    {
        "trial" => "免費試用評估版（全功能視窗預覽）",
        "solo_hydro" => "專業單科版（水文水理套件）",
        "solo_geo" => "專業單科版（大地邊坡套件）",
        "firm" => "事務所團隊共享版（浮動共享席次）",
        "enterprise" or "advisor_10" or "corp" or "gov" or "enterprise_10" =>
            "大型顧問／公部門資安治理版（十席浮動或離線）",
        _ => "全功能旗艦版（全領域整合）"
    };

    /// <summary>判斷 tier 是否屬資安治理版</summary>
    public static bool IsEnterpriseTier(string tier)
    {
        // Same tier codes as the enterprise arm of ReportTierNameZh; input is trimmed and
        // lower-cased, and null counts as empty.
        var t = (tier ?? "").Trim().ToLowerInvariant();
        return t is "enterprise" or "gov" or "corp" or "enterprise_10" or "advisor_10";
    }

    /// <summary>
    /// Source order: vault_meta.json in the vault folder if it names a version, then the native
    /// core, then the built-in pair; a corrupt meta file falls through silently.
    /// </summary>
    public (string VaultVersion, string VaultDate) ReadLocalVaultVersionAndDate()
    {
        var metaPath = Path.Combine(_options.VaultDirectory, "vault_meta.json");
        if (File.Exists(metaPath))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
                var vv = RootGetString(doc.RootElement, "vault_version");
                var vd = RootGetString(doc.RootElement, "vault_date");
                if (!string.IsNullOrEmpty(vv))
                {
                    return (vv, vd);
                }
            }
            catch
            {
            }
        }

        var fromNative = NativeUpdateBridge.TryGetNativeVaultInfo();
        if (fromNative != null)
        {
            return fromNative.Value;
        }

        // The built-in pair is the last resort when neither the disk nor the native core reports a
        // version.
        return (UpdateCenterText.BuiltinVaultVersion, "2026-01-01");
    }

    /// <summary>
    /// Prefers the install folder's version stamp, with a fixed fallback date when build_date is
    /// empty; otherwise the assembly's informational version before any '+', then its three-part
    /// version, then 1.0.0. Example: '1.4.2+abc123' becomes '1.4.2'.
    /// </summary>
    public static (string AppVersion, string AppBuildDate) ReadLocalAppVersionAndBuildDate(string installDir)
    {
        var vp = Path.Combine(installDir, "dalleren_version.json");
        if (File.Exists(vp))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(vp));
                var ver = RootGetString(doc.RootElement, "version");
                var bd = RootGetString(doc.RootElement, "build_date");
                if (!string.IsNullOrEmpty(ver))
                {
                    return (ver, string.IsNullOrEmpty(bd) ? "2026-01-01" : bd);
                }
            }
            catch
            {
            }
        }

        var asm = typeof(UpdateCenter).Assembly;
        var infoVer = asm
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion?.Split('+')[0];
        var ver2 = infoVer ?? asm.GetName().Version?.ToString(3) ?? "1.0.0";

        // 以主程式檔案修改時間（UTC+8）估計建置日
        var appBuildDate = "2026-01-01";
        try
        {
            // The build date is estimated from the main executable's last-write time shifted by
            // eight hours, falling back to this assembly's file; any error keeps the fixed
            // default.
            var appAssembly = Path.Combine(installDir, DetectPrimaryExecutableFileName(installDir));
            if (!File.Exists(appAssembly))
            {
                appAssembly = asm.Location;
            }

            if (!string.IsNullOrEmpty(appAssembly) && File.Exists(appAssembly))
            {
                var wt = File.GetLastWriteTimeUtc(appAssembly).AddHours(8);
                appBuildDate = wt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }

        return (ver2, appBuildDate);
    }

    /// <summary>
    /// Only the last event is kept; a missing or unreadable file gives null, and a non-numeric
    /// elapsed_seconds reads as 0.
    /// </summary>
    private AutoHealEventRecord TryLoadLastAutoHealRecord()
    {
        try
        {
            var logPath = Path.Combine(_options.RollbackRootDirectory, "last_auto_heal.json");
            if (!File.Exists(logPath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(logPath));
            var r = doc.RootElement;
            return new AutoHealEventRecord
            {
                OccurredAt = RootGetString(r, "occurred_at"),
                FailedTargetVersion = RootGetString(r, "failed_target_version"),
                RestoredVersion = RootGetString(r, "restored_version"),
                FailureReason = RootGetString(r, "failure_reason"),
                ElapsedSeconds = r.TryGetProperty("elapsed_seconds", out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : 0
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the single last_auto_heal.json under the rollback root; write errors are ignored
    /// so a failed save never hides the rollback result.
    /// </summary>
    private void SaveAutoHealRecord(AutoHealEventRecord rec)
    {
        try
        {
            Directory.CreateDirectory(_options.RollbackRootDirectory);
            var logPath = Path.Combine(_options.RollbackRootDirectory, "last_auto_heal.json");
            var rootObj = new JsonObject
            {
                ["occurred_at"] = rec.OccurredAt,
                ["failed_target_version"] = rec.FailedTargetVersion,
                ["restored_version"] = rec.RestoredVersion,
                ["failure_reason"] = rec.FailureReason,
                ["elapsed_seconds"] = rec.ElapsedSeconds
            };
            File.WriteAllText(logPath, rootObj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prefers the named executable, then the same-named DLL, then the first top-level .exe found;
    /// when nothing is found or the folder is missing, the default executable name is returned so
    /// callers can still build a path.
    /// </summary>
    private static string DetectPrimaryExecutableFileName(string installDir)
    {
        if (File.Exists(Path.Combine(installDir, "HydroStudio.exe"))) return "HydroStudio.exe";
        if (File.Exists(Path.Combine(installDir, "HydroStudio.dll"))) return "HydroStudio.dll";
        return Directory.Exists(installDir) ? Directory.EnumerateFiles(installDir, "*.exe", SearchOption.TopDirectoryOnly).Select(Path.GetFileName).FirstOrDefault() ?? "HydroStudio.exe" : "HydroStudio.exe";
    }

    /// <summary>
    /// Lazily yields files in the folder and its subfolders with the listed extensions, skipping
    /// crash-flag and write-probe files; a missing folder yields nothing.
    /// </summary>
    private static IEnumerable<string> EnumerateCoreApplicationFiles(string installDir)
    {
        if (!Directory.Exists(installDir)) yield break;
        var allowedExts = new[] { ".exe", ".dll", ".json", ".config", ".pdb" };
        foreach (var file in Directory.EnumerateFiles(installDir, "*.*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var fileName = Path.GetFileName(file);
            if (fileName.StartsWith(".corrupted", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith(".dalleren_write_probe", StringComparison.OrdinalIgnoreCase))
                continue;
            if (allowedExts.Contains(ext))
                yield return file;
        }
    }

    /// <summary>
    /// Each file is copied to a temporary name beside its target and then renamed over it, so no
    /// single target file is left half-written; the folder as a whole is not replaced in one step.
    /// Metadata files are skipped, and a stale crash flag is removed unless the source brings one.
    /// </summary>
    private static void CopyDirectoryContentsAtomic(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        var corruptedFlag = Path.Combine(destDir, ".corrupted_startup_crash");
        if (File.Exists(corruptedFlag) && !File.Exists(Path.Combine(sourceDir, ".corrupted_startup_crash")))
        {
            File.Delete(corruptedFlag);
        }

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var fileName = Path.GetFileName(file);
            if (string.Equals(fileName, "slot_meta.json", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fileName, "staged_manifest.json", StringComparison.OrdinalIgnoreCase))
                continue;

            var rel = Path.GetRelativePath(sourceDir, file);
            var targetPath = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            var tempTarget = targetPath + ".swap_" + Guid.NewGuid().ToString("N") + ".tmp";
            File.Copy(file, tempTarget, overwrite: true);
            File.Move(tempTarget, targetPath, overwrite: true);
        }
    }

    /// <summary>
    /// Deletes the crash flag before copying the backup back; errors are swallowed so callers still
    /// report their rollback result.
    /// </summary>
    private static void TryRestoreFromBackupDir(string backupFilesDir, string targetInstallDir)
    {
        try
        {
            var flag = Path.Combine(targetInstallDir, ".corrupted_startup_crash");
            if (File.Exists(flag))
                File.Delete(flag);
            CopyDirectoryContentsAtomic(backupFilesDir, targetInstallDir);
        }
        catch { }
    }

    /// <summary>
    /// Recursive delete that ignores blank paths, missing folders and errors.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
        try { Directory.Delete(path, true); } catch { }
    }

    private static string ResolveServerUrl(string serverOverride)
    {
        // The argument overrides the DALLEREN_SERVER environment variable, which overrides the
        // built-in default. Trailing slashes are removed so that route paths join cleanly.
        if (!string.IsNullOrWhiteSpace(serverOverride)) return serverOverride.Trim().TrimEnd('/');
        var envSrv = Environment.GetEnvironmentVariable("DALLEREN_SERVER")?.Trim();
        if (!string.IsNullOrEmpty(envSrv)) return envSrv.TrimEnd('/');
        return "https://license-server.example";
    }

    /// <summary>
    /// Absolute http or https URLs are used as given; a blank value uses the default route; a
    /// relative value is joined with exactly one slash, so '/pkg/a.zip' and 'pkg/a.zip' both become
    /// the base plus '/pkg/a.zip'.
    /// </summary>
    private static string ResolveDownloadUrl(string baseUrl, string rawUrl, string defaultRelative)
    {
        if (string.IsNullOrWhiteSpace(rawUrl)) return baseUrl.TrimEnd('/') + defaultRelative;
        if (rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return rawUrl;
        return baseUrl.TrimEnd('/') + "/" + rawUrl.TrimStart('/');
    }

    /// <summary>
    /// Compares numeric components left to right, padding the shorter list with zeros, and only
    /// when all are equal falls back to an ordinal comparison of the trimmed strings. Example:
    /// '1.2.10' against '1.2.9' gives 10 &gt; 9, so positive; '1.2' against '1.2.0' ties
    /// numerically and the ordinal step makes the shorter string smaller.
    /// </summary>
    public static int CompareVersionStrings(string a, string b)
    {
        var pa = ParseVersionNumbers(a);
        var pb = ParseVersionNumbers(b);
        var c = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < c; i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            var t = x.CompareTo(y);
            if (t != 0)
            {
                return t;
            }
        }

        return string.CompareOrdinal((a ?? "").Trim(), (b ?? "").Trim());
    }

    /// <summary>
    /// The length check demands zero-padded parts; example: a single-digit month or day fails the
    /// 10-character test before any parsing.
    /// </summary>
    public static bool IsValidIsoDate(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Length != 10)
        {
            return false;
        }

        return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Characters other than letters, digits, '-', '.' and '_' become '_', and blank input becomes
    /// '0'; non-ASCII letters count as letters and are kept.
    /// </summary>
    private static string SanitizeFileToken(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "0";
        }

        return new string(s.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_').ToArray());
    }

    /// <summary>產生僅含 ASCII 之保險庫封存槽位名</summary>
    private static string SanitizeAsciiVaultSlug(string s)
    {
        // Like SanitizeFileToken but also replaces non-ASCII characters; example: 'v2 (α)' becomes
        // 'v2____'. Blank input returns an empty string.
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }

        return new string(
            s.Select(c =>
                    c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
                        ? c
                        : '_')
                .ToArray());
    }

    /// <summary>
    /// Hex is tried before base64; either decoding must give exactly 64 bytes, the Ed25519
    /// signature size.
    /// </summary>
    private static bool TryDecodeSignature64(string text, out byte[] sigBytes)
    {
        if (Ed25519Crypto.TryFromHex(text, out sigBytes) && sigBytes.Length == 64)
        {
            return true;
        }

        if (TryDecodeBase64Flexible(text, out sigBytes) && sigBytes.Length == 64)
        {
            return true;
        }

        sigBytes = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Hex first, then base64; any decoded length is accepted.
    /// </summary>
    private static bool TryDecodeBytesFlexible(string text, out byte[] data)
    {
        if (Ed25519Crypto.TryFromHex(text, out data))
        {
            return true;
        }

        return TryDecodeBase64Flexible(text, out data);
    }

    /// <summary>
    /// Maps URL-safe characters to the standard alphabet and restores missing padding. Example: 86
    /// unpadded characters (length mod 4 = 2) get '==' and decode to 64 bytes; a length with
    /// remainder 1 is left as is and fails to decode.
    /// </summary>
    private static bool TryDecodeBase64Flexible(string text, out byte[] data)
    {
        data = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            var padded = text.Trim().Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
            }

            data = Convert.FromBase64String(padded);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Produces compact JSON with object keys sorted ordinally at every level; array order and
    /// primitive values are written unchanged.
    /// </summary>
    private static string CanonicalizeJsonElement(JsonElement el)
    {
        using var buf = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buf))
        {
            WriteCanonicalElement(writer, el);
        }

        return Encoding.UTF8.GetString(buf.ToArray());
    }

    /// <summary>
    /// Output bytes follow this writer's default escaping, so a signer's canonical form must match
    /// these exact bytes, not merely be equivalent JSON.
    /// </summary>
    private static void WriteCanonicalElement(Utf8JsonWriter writer, JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var prop in el.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(prop.Name);
                    WriteCanonicalElement(writer, prop.Value);
                }

                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in el.EnumerateArray())
                {
                    WriteCanonicalElement(writer, item);
                }

                writer.WriteEndArray();
                break;
            default:
                el.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first key holding a JSON string; keys holding numbers,
    /// booleans or null are passed over, and a non-object element or no match gives an empty
    /// string, never null.
    /// </summary>
    private static string RootGetString(JsonElement el, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return "";
        }

        foreach (var k in keys)
        {
            if (el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
            {
                return v.GetString()?.Trim() ?? "";
            }
        }

        return "";
    }

    /// <summary>
    /// Returns the value of the first key holding a JSON boolean; a key of another type moves on to
    /// the next alias, and no match gives false.
    /// </summary>
    private static bool RootGetBool(JsonElement el, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var k in keys)
        {
            if (!el.TryGetProperty(k, out var v))
            {
                continue;
            }

            if (v.ValueKind == JsonValueKind.True)
            {
                return true;
            }

            if (v.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the first key holding an array and keeps only its non-blank string items, trimmed;
    /// otherwise returns an empty list.
    /// </summary>
    private static IReadOnlyList<string> RootGetStringList(JsonElement el, params string[] keys)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<string>();
        }

        foreach (var k in keys)
        {
            if (el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
            {
                return v.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()?.Trim() ?? "")
                    .Where(s => s.Length > 0)
                    .ToList();
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Idempotent; stops the schedule and disposes the download client only when it is a separate
    /// object from _http.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopBackgroundSchedule();
        _http.Dispose();
        if (!ReferenceEquals(_httpDownload, _http))
        {
            _httpDownload.Dispose();
        }
    }

    /// <summary>
    /// Loads the core DLL lazily and binds optional exports; each wrapper returns null or false
    /// when its export is missing or the call fails, so callers always keep a managed fallback.
    /// </summary>
    private static class NativeUpdateBridge
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FnFree(IntPtr p);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr FnNoArg();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr FnOneByte(IntPtr a);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr FnTwoBytes(IntPtr a, IntPtr b);

        /// <summary>
        /// Set before the load attempt, so a failed load is never retried for the life of the
        /// process.
        /// </summary>
        private static bool _probed;
        private static FnFree _hyFree;
        private static FnNoArg _hyLicenseSyncNow;
        private static FnNoArg _hyVaultInfoJson;
        private static FnTwoBytes _hyVaultApplyHotUpdate;
        private static FnOneByte _hyEnterpriseReportJson;

        /// <summary>
        /// Double-checked under InitLock so only one thread performs the load.
        /// </summary>
        private static void EnsureProbed()
        {
            if (_probed)
            {
                return;
            }

            lock (InitLock)
            {
                if (_probed)
                {
                    return;
                }

                _probed = true;
                try
                {
                    // A copy beside the application is loaded if present; otherwise the default
                    // search relative to this assembly is used.
                    var full = Path.Combine(AppContext.BaseDirectory, "hy_ffi.dll");
                    IntPtr handle = IntPtr.Zero;
                    if (File.Exists(full))
                    {
                        NativeLibrary.TryLoad(full, out handle);
                    }
                    else
                    {
                        NativeLibrary.TryLoad("hy_ffi.dll", typeof(UpdateCenter).Assembly, null, out handle);
                    }

                    if (handle == IntPtr.Zero)
                    {
                        return;
                    }

                    if (NativeLibrary.TryGetExport(handle, "hy_free", out var ptrFree))
                    {
                        _hyFree = Marshal.GetDelegateForFunctionPointer<FnFree>(ptrFree);
                    }

                    // Every string returned by the DLL must be released with hy_free, so without
                    // it no other export is bound.
                    if (_hyFree == null)
                    {
                        return;
                    }

                    if (NativeLibrary.TryGetExport(handle, "hy_license_sync_now", out var pSync))
                    {
                        _hyLicenseSyncNow = Marshal.GetDelegateForFunctionPointer<FnNoArg>(pSync);
                    }

                    if (NativeLibrary.TryGetExport(handle, "hy_vault_info_json", out var pVi))
                    {
                        _hyVaultInfoJson = Marshal.GetDelegateForFunctionPointer<FnNoArg>(pVi);
                    }

                    if (NativeLibrary.TryGetExport(handle, "hy_vault_apply_hot_update", out var pVa))
                    {
                        _hyVaultApplyHotUpdate = Marshal.GetDelegateForFunctionPointer<FnTwoBytes>(pVa);
                    }

                    if (NativeLibrary.TryGetExport(handle, "hy_enterprise_quality_report_json", out var pEr))
                    {
                        _hyEnterpriseReportJson = Marshal.GetDelegateForFunctionPointer<FnOneByte>(pEr);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the UTF-8 string into managed memory and always frees the native buffer, even if
        /// copying throws; a zero pointer returns null without calling free.
        /// </summary>
        private static string TakeNativeUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero || _hyFree == null)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUTF8(ptr);
            }
            finally
            {
                _hyFree(ptr);
            }
        }

        /// <summary>
        /// Returns the native sync result text, or null when the export is unbound or the call
        /// throws.
        /// </summary>
        public static string TryLicenseSyncNow()
        {
            EnsureProbed();
            if (_hyLicenseSyncNow == null)
            {
                return null;
            }

            try
            {
                return TakeNativeUtf8(_hyLicenseSyncNow());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the native vault JSON, accepting vault_version or version and vault_date or date;
        /// a missing version or any error gives null.
        /// </summary>
        public static (string Version, string Date)? TryGetNativeVaultInfo()
        {
            EnsureProbed();
            if (_hyVaultInfoJson == null)
            {
                return null;
            }

            try
            {
                var nat = TakeNativeUtf8(_hyVaultInfoJson());
                if (string.IsNullOrWhiteSpace(nat))
                {
                    return null;
                }

                using var doc = JsonDocument.Parse(nat);
                var r = doc.RootElement;
                var v = RootGetString(r, "vault_version", "version");
                var d = RootGetString(r, "vault_date", "date");
                if (!string.IsNullOrEmpty(v))
                {
                    return (v, d);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Passes the envelope text and the temporary pack path as UTF-8 strings in CoTaskMem,
        /// freed in finally. Success needs a JSON reply with ok set to true; anything else,
        /// including an empty reply, counts as refusal and sends the caller to the file-based path.
        /// </summary>
        public static bool TryNotifyNativeVaultHotReload(string signedManifestJson, string packPath)
        {
            EnsureProbed();
            if (_hyVaultApplyHotUpdate == null)
            {
                return false;
            }

            IntPtr pj = IntPtr.Zero;
            IntPtr pp = IntPtr.Zero;
            try
            {
                pj = Marshal.StringToCoTaskMemUTF8(signedManifestJson);
                pp = Marshal.StringToCoTaskMemUTF8(packPath);
                var res = TakeNativeUtf8(_hyVaultApplyHotUpdate(pj, pp));
                if (string.IsNullOrWhiteSpace(res))
                {
                    return false;
                }

                using var doc = JsonDocument.Parse(res);
                return doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (pj != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pj);
                }

                if (pp != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pp);
                }
            }
        }

        /// <summary>
        /// A blank path is passed as a zero pointer; the returned JSON text is freed through
        /// TakeNativeUtf8.
        /// </summary>
        public static string TryGetNativeEnterpriseReportJson(string outPath)
        {
            EnsureProbed();
            if (_hyEnterpriseReportJson == null)
            {
                return null;
            }

            var po = IntPtr.Zero;
            try
            {
                if (!string.IsNullOrEmpty(outPath))
                {
                    po = Marshal.StringToCoTaskMemUTF8(outPath);
                }

                return TakeNativeUtf8(_hyEnterpriseReportJson(po));
            }
            catch
            {
                return null;
            }
            finally
            {
                if (po != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(po);
                }
            }
        }

        /// <summary>
        /// Static readonly with an initializer, so it exists before EnsureProbed first locks it
        /// even though it is declared last.
        /// </summary>
        private static readonly object InitLock = new();
    }

    /// <summary>
    /// Strips a leading v, cuts at the first space, full-width or ASCII parenthesis or hyphen found
    /// after position 0, and splits on '.' and '_'; non-numeric parts become 0. Example: 'v2.1-rc'
    /// gives [2, 1], and blank input gives [0].
    /// </summary>
    internal static int[] ParseVersionNumbers(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return new[] { 0 };
        }

        var core = s.Trim().TrimStart('v', 'V');
        var cut = core.IndexOfAny(new[] { ' ', '（', '(', '-' });
        if (cut > 0)
        {
            core = core.Substring(0, cut);
        }

        return core.Split('.', '_').Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
    }
}
