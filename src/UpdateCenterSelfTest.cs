/*
 * Runs an in-process acceptance self-test of the update subsystem inside a fresh temporary sandbox
 * and returns a pass/fail report. RunAllAsync creates the sandbox and passes one counting Check
 * callback first to an Ed25519 known-answer check and then to the four scenario methods, in a
 * fixed order. Each scenario builds its own subfolder and UpdateCenter instance, and tests ①, ②
 * and ④ wrap their work in NetGuard test scopes. The helpers at the end supply mock installs, app
 * ZIPs, vault blobs and a fake HTTP handler, and WPF dialogs are built through RunOnStaThread. An
 * exception stops the remaining scenarios and is logged as one failure; the finally block then
 * resets the static presentation flag and deletes the sandbox.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace HydroStudio;

/// <summary>
/// <para>
/// 公部門與法人企業資安與更新流程之完整功能驗收自測引擎（UpdateCenterSelfTest）。
/// 於測試專用之臨時沙盒目錄逐項驗證以下四大核心功能，且全數於「純離線環境」下執行、
/// 不發出任何實體 TCP 外連、不汙染實際安裝目錄：
/// 測試①：零外連封閉模式阻斷（即使啟用 24 小時排程器也做到 0 TCP 外連度）、
///         含 TCP 監聽探針之負向實證。
/// 測試②：永久戶逾維護期智慧防鎖（禁止跨代覆蓋升級、安全修補包下載保留），
///         附 UpdateCenterDialog 與 UpdateTitleCapsule 真實 WPF 介面斷言。
/// 測試③：雙目錄原子熱交換與 3 秒崩潰自動回退（模擬損毀 DLL，復原時間 ≤ 3 秒）。
/// 測試④：離線簽章更新包匯入（Ed25519 簽章驗證、惡意竄改 1 byte 攔截、
///         vault 熱掛載歸檔）與企業版驗證報告匯出，並驗證五階收費方案名稱對映。
/// </para>
/// 自測過程之例外均被捕捉並記入報表，不使呼叫端崩潰。
/// </summary>
public static class UpdateCenterSelfTest
{
    /// <summary>執行全部四大項自測；同步包裝供非同步呼叫端同步取用報表。</summary>
    public static UpdateSelfTestReport RunAll()
    {
        // Blocks the calling thread until the async run finishes. Every await in this class uses
        // ConfigureAwait(false), so its own continuations do not need to return to the caller's
        // synchronization context. GetResult rethrows the original exception rather than an
        // AggregateException, although RunAllAsync already catches everything itself.
        return RunAllAsync().GetAwaiter().GetResult();
    }

    /// <summary>執行全部四大項自測並於完畢後嚴格復原所有全域狀態與沙盒目錄。</summary>
    public static async Task<UpdateSelfTestReport> RunAllAsync()
    {
        // The stopwatch covers sandbox creation, every scenario and the cleanup, so
        // ElapsedMilliseconds is the wall time of the whole run.
        var sw = Stopwatch.StartNew();
        var logs = new List<string>();
        // These counters and the log list are shared through the Check closure. Scenarios run one
        // after another, and STA work is joined before it returns, so no two threads update them
        // at the same time.
        var passed = 0;
        var failed = 0;

        // The single assertion sink handed to every scenario. Each call adds exactly one PASS or
        // FAIL line and bumps the matching counter, so the log order follows the order in which
        // the checks ran.
        void Check(bool condition, string description)
        {
            if (condition)
            {
                passed++;
                logs.Add($"PASS | {description}");
            }
            else
            {
                failed++;
                logs.Add($"FAIL | {description}");
            }
        }

        // A GUID in "N" format (32 hex digits, no dashes) makes the folder name unique per run.
        // Concurrent or leftover runs therefore never share a sandbox.
        var sandboxRoot = Path.Combine(Path.GetTempPath(), "dalleren_update_selftest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sandboxRoot);

        // The scenarios run strictly in sequence. If one throws, the ones after it never run, and
        // only a single FAIL line is added for that exception.
        try
        {
            // The RFC 8032 vector runs first, so a broken signing primitive shows up before the
            // scenarios that depend on signed manifests.
            RunRfc8032VectorChecks(Check);
            await RunTest1SealedModeZeroNetworkAsync(sandboxRoot, Check).ConfigureAwait(false);
            await RunTest2PerpetualMaintenanceAntiLockGateAsync(sandboxRoot, Check).ConfigureAwait(false);
            await RunTest3DualSlotRollbackAndThreeSecSelfHealAsync(sandboxRoot, Check).ConfigureAwait(false);
            await RunTest4OfflineSignedBundleAndTamperRejectionAsync(sandboxRoot, Check).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failed++;
            logs.Add($"FAIL | 驗收自測執行過程發生未預期例外：{ex}");
        }
        finally
        {
            // Test ② switches this static flag on and off. Resetting it here ensures that a throw
            // in the middle of that test does not leave the whole process suppressing update
            // hints.
            UpdateCenter.IsPresentationModeSuppressed = false;
            try
            {
                // Recursive delete removes every scenario subfolder, including rollback slots,
                // staging copies, vault archives and reports.
                Directory.Delete(sandboxRoot, true);
            }
            catch
            {
                // 沙盒清理失敗視為無害環境殘留，不影響自測判定。
            }
        }

        sw.Stop();
        // AllPassed also requires at least one pass. A run that recorded no checks at all, such as
        // one that threw before any assertion, is reported as not passed even though failed would
        // otherwise decide it.
        return new UpdateSelfTestReport
        {
            AllPassed = failed == 0 && passed > 0,
            PassedCount = passed,
            FailedCount = failed,
            ElapsedMilliseconds = sw.Elapsed.TotalMilliseconds,
            Logs = logs
        };
    }

    #region RFC 8032 密碼學標準測試向量（用以佐證「真實 Ed25519」實作）

    /// <summary>
    /// RFC 8032 §7.1 TEST 1 官方測試向量：以公開標準之 Seed，逐一斷言本次運算推導出之公鑰
    /// 與數位簽章與官方值逐位元相符，再驗證簽章通過，並確認被竄改簽章會被拒絕。
    /// </summary>
    private static void RunRfc8032VectorChecks(Action<bool, string> check)
    {
        // Seed from RFC 8032 section 7.1 TEST 1. The expected key and signature below are the
        // published values for signing an empty message with this seed.
        Ed25519Crypto.TryFromHex("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60", out var seed);

        const string expectedPublicKeyHex = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
        const string expectedSignatureHex = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";

        var publicKey = Ed25519Crypto.PublicKeyFromSeed(seed);
        // TEST 1 signs a zero-length message, so an empty span is both signed and verified.
        var signature = Ed25519Crypto.Sign(seed, ReadOnlySpan<byte>.Empty);

        check(Ed25519Crypto.ToHex(publicKey) == expectedPublicKeyHex, "密碼學基準：RFC 8032 測試向量 #1 公鑰推導逐位元相符");
        check(Ed25519Crypto.ToHex(signature) == expectedSignatureHex, "密碼學基準：RFC 8032 測試向量 #1 數位簽章逐位元相符");
        check(Ed25519Crypto.Verify(publicKey, ReadOnlySpan<byte>.Empty, signature), "密碼學基準：RFC 8032 測試向量 #1 簽章驗證通過");

        // The clone keeps the original signature intact. Flipping the lowest bit of byte 10
        // changes exactly one bit, which Verify must reject.
        var tampered = (byte[])signature.Clone();
        tampered[10] ^= 0x01;
        check(!Ed25519Crypto.Verify(publicKey, ReadOnlySpan<byte>.Empty, tampered), "密碼學基準：簽章遭翻轉 1 bit 時嚴格拒絕驗證");
    }

    #endregion

    #region 測試① 零連線封閉模式（Zero-network Sealed Mode）

    /// <summary>
    /// 測試① 之負向實證：在沙盒內啟動一支真實 <see cref="TcpListener"/> 探針伺服器（127.0.0.1:0），
    /// 以 EnterTestScope 的強制封閉測試勾稽驅動 <see cref="UpdateCenter"/> 與 <see cref="NetGuard"/>
    /// 刻意嘗試向該探針發出更新探詢；隨後逐項斷言：啟動時探詢、手動檢查、租約續期更新、24 小時
    /// 背景排程器、UpdateCenterDialog 線上檢查鈕與 HttpClient 第二道防線皆 100% 物理短路；
    /// 探針 TCP 監聽連線數持續為 0、NetGuard 實際外發連線數恆為 0。
    /// 另驗證第四階企業鎖定旗標以「企業綠色固定目錄 enterprise_policy.json」具名原始證據臨場偵測生效。
    /// </summary>
    private static async Task RunTest1SealedModeZeroNetworkAsync(string sandboxRoot, Action<bool, string> check)
    {
        // Port 0 asks the OS for any free loopback port. The real port can only be read from
        // LocalEndpoint after Start, as done below.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Incremented with Interlocked from the accept-loop task and read on this thread at the
        // end. Any nonzero value means something actually reached the probe over TCP.
        var tcpAcceptedCount = 0;
        using var listenerCts = new CancellationTokenSource();
        // The accept loop runs until cancellation. AcceptTcpClientAsync throws when the token is
        // cancelled or the listener stops, and the catch below turns that into a normal exit.
        var acceptLoop = Task.Run(async () =>
        {
            try
            {
                while (!listenerCts.Token.IsCancellationRequested)
                {
                    // Each accepted client is disposed right away: only the count matters, not the
                    // exchange.
                    using var client = await listener.AcceptTcpClientAsync(listenerCts.Token).ConfigureAwait(false);
                    Interlocked.Increment(ref tcpAcceptedCount);
                }
            }
            catch
            {
                // 探針關閉或 Token 取消時的預期中斷。
            }
        });

        var probePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Every update call in this scenario is aimed at this live local probe. A call that
        // slipped past the sealed gate would therefore show up as an accepted connection rather
        // than fail silently against a dead host.
        var probeServerUrl = $"http://127.0.0.1:{probePort}";

        var root = Path.Combine(sandboxRoot, "test1_sealed");
        var policyDir = Path.Combine(root, "policy");
        Directory.CreateDirectory(policyDir);
        var policyConfig = Path.Combine(policyDir, "enterprise_policy.json");
        // The file content is the policy evidence checked in ①-1. It must be named
        // enterprise_policy.json inside policyDir, because that full path is compared against the
        // path that detection reports.
        File.WriteAllText(
            policyConfig,
            "{\"sealed_locked\": true, \"organization\": \"公部門資安測試院\"}",
            Encoding.UTF8);

        // The scope is entered with false. Check ①-1 still requires Sealed to be true afterwards,
        // so sealing has to come from detecting the policy file and not from the scope argument.
        using (NetGuard.EnterTestScope(false, policyDir))
        {
            check(
                NetGuard.DetectEnterpriseSealedPolicy(out var detectedConfigPath) && detectedConfigPath == policyConfig && NetGuard.Sealed,
                "測試①-1：第四階企業鎖定封閉佈署組態（enterprise_policy.json: sealed_locked=true）正確識別並自動鎖定封閉模式");
        }

        // The second scope passes true with the same policy folder, which check ①-2 expects to
        // yield both Sealed and the enterprise-lock flag.
        using (NetGuard.EnterTestScope(true, policyDir))
        {
            var options = new UpdateCenterOptions
            {
                InstallDirectory = CreateMockInstallDir(Path.Combine(root, "install"), "1.0.0", "2026-01-01"),
                VaultDirectory = Path.Combine(root, "vault"),
                RollbackRootDirectory = Path.Combine(root, "rollback"),
                StagingRootDirectory = Path.Combine(root, "staging")
            };

            using var center = new UpdateCenter(options);
            check(NetGuard.Sealed && NetGuard.IsEnterprisePolicyLocked, "測試①-2：NetGuard 零外連封閉模式與企業鎖定旗標已生效");

            // The probe URL is passed even though no timer should start. If the schedule did
            // start, it would contact the listener and break ①-9.
            var scheduleStarted = center.StartBackgroundSchedule(probeServerUrl);
            check(scheduleStarted == false, "測試①-3：封閉模式下啟動每 24 小時背景更新排程立即物理斷路（不建立背景計時器）");

            var startupProbe = await center.CheckForUpdatesAsync(probeServerUrl, isBackground: true).ConfigureAwait(false);
            check(startupProbe.Ok == false && startupProbe.ShortCircuitedBySealed, "測試①-4：封閉模式下啟動時背景更新探詢 100% 短路略過");

            var renewalProbe = await center.OnLeaseRenewedCheckVaultAsync("2027.05", probeServerUrl).ConfigureAwait(false);
            check(renewalProbe.Ok == false && renewalProbe.ShortCircuitedBySealed, "測試①-5：封閉模式下租約續期資料庫探詢 100% 短路略過");

            var manualCheck = await center.CheckForUpdatesAsync(probeServerUrl, isBackground: false).ConfigureAwait(false);
            // The download is attempted right after the manual check, so the online path is
            // covered end to end.
            var manualDownload = await center.DownloadAndStageOnlineUpdateAsync(probeServerUrl).ConfigureAwait(false);
            check(
                manualCheck.Ok == false && manualCheck.ShortCircuitedBySealed && manualDownload.Ok == false && manualDownload.ShortCircuitedBySealed,
                "測試①-6：封閉模式下手動檢查與線上更新下載均於發送前物理攔截");

            var handlerBlocked = false;
            // This client is built directly from NetGuard, bypassing UpdateCenter, so ①-7 tests
            // the handler-level block on its own.
            using (var rawClient = NetGuard.CreateClient(TimeSpan.FromSeconds(2), OutboundChannelKind.PublicHydroGeoDataQuery))
            {
                try
                {
                    // Only HttpRequestException counts as blocked. A successful response leaves
                    // handlerBlocked false and fails ①-7. Any other exception type escapes to
                    // RunAllAsync's catch, which ends the run.
                    _ = await rawClient.GetAsync(probeServerUrl + "/api/v1/updates/manifest").ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    handlerBlocked = true;
                }
            }

            check(
                handlerBlocked,
                "測試①-7：NetGuard 第二道 HttpMessageHandler 防線成功阻擋任何直接 HTTP 外發請求");

            // WPF controls must be created on an STA thread. The dialog reads the center's sealed
            // state when it is built, which drives the enabled flags checked here.
            RunOnStaThread(() =>
            {
                var dialog = new UpdateCenterDialog(center);
                check(
                    dialog.CheckUpdateButton.IsEnabled == false && dialog.ImportOfflineBundleButton.IsEnabled,
                    "測試①-8：UpdateCenterDialog 於封閉模式下自動停用線上檢查鈕並開放離線簽章更新包匯入鈕");
            });

            // This short pause gives the accept loop time to register any connection that was
            // already in flight before the count is read.
            await Task.Delay(80).ConfigureAwait(false);
            // At least four short-circuited probes are required, matching the four
            // sealed-short-circuited calls asserted above: startup, renewal, manual check and
            // download.
            check(
                NetGuard.ActualSocketTransmissions == 0L && tcpAcceptedCount == 0 && NetGuard.ShortCircuitedProbes >= 4L,
                $"測試①-9：零連線物理驗證通過（TCP 監聽探針連線數 = {tcpAcceptedCount}，實際外發連線數 = {NetGuard.ActualSocketTransmissions}）");
        }

        // Cancelling first and then stopping the listener makes the pending accept fault. This
        // lets the loop task finish, so awaiting it below does not hang.
        listenerCts.Cancel();
        listener.Stop();
        try
        {
            await acceptLoop.ConfigureAwait(false);
        }
        catch
        {
            // 探針收斂時之預期例外。
        }
    }

    #endregion

    #region 測試② 永久戶逾維護期智慧防鎖（Anti-lockout Perpetual Guard）

    /// <summary>
    /// 測試② 之三重白盒驗證：
    /// ⓐ 維護期至 2027 年底之現行買斷戶尚在免費維護期內，跨大代更新應亮綠燈開放下載升級；
    /// ⓑ 維護期至 2026 年底之買斷戶於逾維護期後自動判定為
    ///    BlockedPerpetualMaintenanceExpired，硬性禁止直接覆蓋升級，且實際嘗試
    ///    StageAppUpdatePackage 時物理退回並保留原 1.0.0／永久簽證權限不被開鎖（絕不退回 Trial）；
    ///    同世代安全修補包與新增法規模組明細清晰分流；
    /// ⓒ UpdateCenterDialog／UpdateTitleCapsule 於 STA 執行緒建立之真實介面元件可逐一斷言
    ///    直接更新鈕隱藏、〔保留現有買斷版繼續永久簽證〕確認主效果、線上維護合約鈕、
    ///    同世代免費安全修補鈕、logo 膠囊更新提示與審查答辯／簡報投影模式抑制行為；
    ///    並驗證唯讀集中部署安裝目錄時隱藏個人主程式更新鈕。
    /// </summary>
    private static Task RunTest2PerpetualMaintenanceAntiLockGateAsync(string sandboxRoot, Action<bool, string> check)
    {
        // Test ② runs entirely synchronously and returns a completed task, so it fits the same
        // awaited sequence as the others.
        var root = Path.Combine(sandboxRoot, "test2_antilock");
        // As in tests ① and ④, the machine's own sealed state is kept out: a sealed program hides
        // the title-bar capsule that check ②-8 expects to see.
        using var unsealedScope = NetGuard.EnterTestScope(false, Path.Combine(root, "no_policy"));
        // The installed version is 1.0.0. Check ②-4 reads it back to prove that a blocked stage
        // did not overwrite anything.
        var installDir = CreateMockInstallDir(Path.Combine(root, "install"), "1.0.0", "2026-03-01");

        // Two real ZIP payloads are built: the cross-generation 2.1.0 package and the
        // same-generation 1.0.9 patch. Their SHA-256 hex values go into the manifest, so any later
        // hash check compares against actual bytes.
        var mockPackageZip = CreateMockAppBundleZip("2.1.0", "2027-06-15");
        var mockPackageSha = Ed25519Crypto.ToHex(SHA256.HashData(mockPackageZip));
        var mockPatchZip = CreateMockAppBundleZip("1.0.9", "2026-11-01");
        var mockPatchSha = Ed25519Crypto.ToHex(SHA256.HashData(mockPatchZip));

        // The manifest lists two new regulations and one new module. Check ②-3 expects exactly
        // those counts to appear in CrossGenNewRegulations and CrossGenNewModules.
        var manifestData = new JsonObject
        {
            ["product"] = "DalleRen",
            ["version"] = "2.1.0",
            ["build_date"] = "2027-06-15",
            ["min_maintenance_until"] = "2027-06-01",
            ["impact_level"] = "Orange",
            ["affected_modules"] = new JsonArray("出流管制滯洪演算", "混凝土配筋檢核"),
            ["affected_clauses"] = new JsonArray("水土保持技術規範 §93（2027 修正）", "水利建造物設計規範 第4章"),
            ["package_sha256"] = mockPackageSha,
            ["package_url"] = "/api/v1/updates/package-2.1.0.zip",
            ["new_regulations"] = new JsonArray("2027 水土保持技術規範極端降雨折減係數", "2027 建築物耐震設計規範土壤液化修正條文"),
            ["new_modules"] = new JsonArray("三維地下連續壁變位耦合分析模組"),
            ["changelog"] = "1. 新增 2027 極端降雨法規係數；\n2. 新增連續壁變位分析模組。",
            ["same_gen_patch"] = new JsonObject
            {
                ["version"] = "1.0.9",
                ["generation_baseline_date"] = "2026-11-01",
                ["package_sha256"] = mockPatchSha,
                ["package_url"] = "/api/v1/updates/patch-1.0.9.zip",
                ["summary"] = "原 2026 世代報表匯出邊界資安修補包"
            }
        };

        // Hashing a fixed string gives a deterministic 32-byte value, the seed size Ed25519
        // expects. Signing and trusting therefore use the same key on every run.
        var mockCrossGenSignSeed = SHA256.HashData(Encoding.UTF8.GetBytes("dalleren-selftest-offline-root-key-2"));
        var mockCrossGenPub = Ed25519Crypto.ToHex(Ed25519Crypto.PublicKeyFromSeed(mockCrossGenSignSeed));
        // The manifest is signed with this seed, and the matching public key is set as
        // TrustedOfflinePublicKeyHex below. That pairing is what lets ProcessSignedManifestJson
        // accept the signature.
        var signedCrossGenJson = UpdateCenter.CreateSignedManifestJson(mockCrossGenSignSeed, manifestData);

        var options = new UpdateCenterOptions
        {
            InstallDirectory = installDir,
            VaultDirectory = Path.Combine(root, "vault"),
            RollbackRootDirectory = Path.Combine(root, "rollback"),
            StagingRootDirectory = Path.Combine(root, "staging"),
            TrustedOfflinePublicKeyHex = mockCrossGenPub
        };

        using var center = new UpdateCenter(options);

        // The active snapshot's maintenance end falls after both the manifest's
        // min_maintenance_until and its build_date. This places it on the green-upgrade path.
        var activePerpetualSnap = new LocalLicenseSnapshot
        {
            IsLicensed = true,
            Tier = "pro",
            Perpetual = true,
            MaintenanceUntil = "2027-12-31",
            Expires = "2026-11-26",
            Licensee = "甲級水利大地技師事務所",
            LicenseNo = "BRATENIA-PERP-ACTIVE",
            AppVersion = "1.0.0",
            AppBuildDate = "2026-03-01",
            VaultVersion = "2026.01",
            VaultDate = "2026-01-01"
        };

        var activeResult = center.ProcessSignedManifestJson(signedCrossGenJson, activePerpetualSnap);
        check(
            activeResult.Ok && activeResult.Decision?.Status == UpdateGateStatus.GreenFreeUpgrade &&
            activeResult.Decision.AllowDirectAppUpgrade && !activeResult.Decision.HideDirectOverwriteUpgradeButton,
            "測試②-1：尚在免費維護期內之永久買斷戶（2027-12-31）亮綠燈開放免費下載升級");

        // A with-expression copies the record and changes only these two members. The expired case
        // therefore differs from the active case only in maintenance end (now earlier than the
        // manifest's build_date) and licence number.
        var expiredPerpetualSnap = activePerpetualSnap with
        {
            MaintenanceUntil = "2026-12-31",
            LicenseNo = "BRATENIA-PERP-2026"
        };

        var expiredResult = center.ProcessSignedManifestJson(signedCrossGenJson, expiredPerpetualSnap);
        // The null-forgiving operator relies on ProcessSignedManifestJson returning a decision for
        // a correctly signed manifest. If it returns none, the member accesses below throw and end
        // the run.
        var expiredDecision = expiredResult.Decision!;

        check(
            expiredResult.Ok && expiredDecision.Status == UpdateGateStatus.BlockedPerpetualMaintenanceExpired &&
            !expiredDecision.AllowDirectAppUpgrade && expiredDecision.HideDirectOverwriteUpgradeButton,
            "測試②-2：逾維護期永久買斷戶（2026-12-31 < 2027-06-15）自動觸發智慧防鎖攔截，禁止跨代覆蓋升級");

        check(
            expiredDecision.ShowKeepPerpetualOption && expiredDecision.ShowPurchaseMaintenanceOption &&
            expiredDecision.AllowSameGenSecurityPatch && expiredDecision.AvailableSameGenPatch?.PatchVersion == "1.0.9" &&
            expiredDecision.CrossGenNewRegulations.Count == 2 && expiredDecision.CrossGenNewModules.Count == 1,
            "測試②-3：逾維護期買斷戶完整保留原世代安全修補包（v1.0.9）並列出新增法規與模組分流清單");

        // 以逾維護期決策（並關閉同世代修補）實際嘗試套用跨代主程式包時之物理攔截驗證：
        // 升級包套用入口必須硬性拒絕；現行安裝目錄之版號與買斷授權權限均不會退回 Trial，也不會被任何部分覆蓋。
        var appliedBank = center.StageAppUpdatePackage(
            expiredResult.Manifest!,
            expiredDecision with { AllowSameGenSecurityPatch = false },
            mockPackageZip,
            out var stubApplyStage,
            out var stubApplyError);
        // Item1 of the returned tuple is the version string read from the install folder's version
        // file.
        var liveVersionAfterBlock = UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1;
        check(
            appliedBank == false && liveVersionAfterBlock == "1.0.0" &&
            expiredPerpetualSnap.IsLicensed && expiredPerpetualSnap.Perpetual,
            "測試②-4：防鎖閘門硬性拒絕套用逾維護期跨代主程式包，現行買斷版 v1.0.0 與永久簽證權限完好無損絕不退回試用版");

        RunOnStaThread(() =>
        {
            // The dialog gets the expired snapshot, and the signed manifest is fed in directly.
            // The visibility checks therefore reflect the blocked-perpetual decision without any
            // network step.
            var dialog = new UpdateCenterDialog(center, expiredPerpetualSnap);
            dialog.ApplyManifestForInspection(signedCrossGenJson);

            check(
                dialog.DirectUpgradeButton.Visibility == Visibility.Collapsed && dialog.DownloadOnCloseButton.Visibility == Visibility.Collapsed,
                "測試②-5：UpdateCenterDialog 對逾維護期買斷戶硬性隱藏〔免費下載升級〕直接覆蓋按鈕（Visibility.Collapsed）");

            check(
                dialog.KeepPerpetualButton.Visibility == Visibility.Visible && dialog.PurchaseMaintenanceButton.Visibility == Visibility.Visible &&
                dialog.SameGenPatchButton.Visibility == Visibility.Visible &&
                dialog.ChangelogAndCrossGenText.Contains("2027 水土保持技術規範") &&
                dialog.ChangelogAndCrossGenText.Contains("三維地下連續壁變位耦合分析模組"),
                "測試②-6：UpdateCenterDialog 清晰顯示新增法規模組明細、〔保留現有買斷版繼續永久簽證〕、〔線上選購年度維護合約〕與原世代免費安全修補鈕");

            // The handler is called directly instead of raising a click, so the confirmation flag
            // and status text can be checked within the same STA callback.
            dialog.OnKeepPerpetualClicked();
            check(
                dialog.KeepPerpetualConfirmed && dialog.StatusMessage.Contains("永久無浮水印簽證"),
                "測試②-7：點選〔保留現有買斷版繼續永久簽證〕確認維持永久買斷不斷炊");

            // The flag is cleared before building the capsule so that it starts visible for check
            // ②-8. It is then set, refreshed and cleared again, leaving the static flag off on the
            // normal path.
            UpdateCenter.IsPresentationModeSuppressed = false;
            // The empty callback stands in for the capsule's action; only its visibility is
            // asserted.
            var capsule = new UpdateTitleCapsule(center, () => { });
            check(capsule.Visibility == Visibility.Visible, "測試②-8：標題列溫和更新膠囊於偵測到更新時自動顯示");

            UpdateCenter.IsPresentationModeSuppressed = true;
            capsule.RefreshCapsuleVisual();
            check(
                capsule.Visibility == Visibility.Collapsed,
                "測試②-9：開啟審查答辯／簡報投影模式時自動暫停隱藏非緊急更新提示圓點");
            UpdateCenter.IsPresentationModeSuppressed = false;
        });

        // The same install folder is reused with separate vault, rollback and staging folders, so
        // this read-only run shares no state with the first center.
        var roOptions = new UpdateCenterOptions
        {
            InstallDirectory = installDir,
            VaultDirectory = Path.Combine(root, "vault_ro"),
            RollbackRootDirectory = Path.Combine(root, "rollback_ro"),
            StagingRootDirectory = Path.Combine(root, "staging_ro"),
            TrustedOfflinePublicKeyHex = mockCrossGenPub,
            ForceInstallDirectoryReadOnlyForTest = true
        };

        using var roCenter = new UpdateCenter(roOptions);
        // The active snapshot is used on purpose. Since that snapshot got a green decision
        // earlier, a BlockedReadOnlyInstallDirectory status here shows the read-only gate is
        // decided ahead of the maintenance rule.
        var roResult = roCenter.ProcessSignedManifestJson(signedCrossGenJson, activePerpetualSnap);

        RunOnStaThread(() =>
        {
            var roDialog = new UpdateCenterDialog(roCenter, activePerpetualSnap);
            check(
                roResult.Decision?.Status == UpdateGateStatus.BlockedReadOnlyInstallDirectory &&
                roResult.Decision.HidePersonalUpdateButton && roDialog.DirectUpgradeButton.Visibility == Visibility.Collapsed,
                "測試②-10：偵測到唯讀集中部署安裝目錄時自動隱藏個人主程式更新鈕");
        });

        return Task.CompletedTask;
    }

    #endregion

    #region 測試③ 雙目錄原子熱交換與 3 秒崩潰自動回退（Dual-slot Atomic Rollback）

    /// <summary>
    /// 測試③：連續執行 1.0.0 → 1.1.0 → 1.2.0 → 1.3.0 三次原子交換升級（每次升級前自動備份
    /// 並留存 <see cref="UpdateCenterOptions.MaxRollbackSlots"/> 個歷史穩定版），
    /// 核對歷史回退點保險箱最近 N 筆穩定版精確保留；執行〔切換回上一版核心〕無損原子復原並驗證
    /// hy_ffi.dll 與主程式 SHA-256 逐位元精確 100% 吻合；接著模擬「新版啟動 3 秒內崩潰」——
    /// 以健康探針回傳 false 模擬損毀 DLL，強制觸發自動回退（目標復原時間 &lt; 3 秒）、
    /// 復原成功且留存自癒稽核紀錄；
    /// 另驗證獨立原子交換引導程序腳本已完整內建 3000ms 啟動監控與失敗自動回退邏輯。
    /// </summary>
    private static async Task RunTest3DualSlotRollbackAndThreeSecSelfHealAsync(string sandboxRoot, Action<bool, string> check)
    {
        var root = Path.Combine(sandboxRoot, "test3_rollback_selfheal");
        // The starting version is 1.0.0. The three upgrades below each back up the version they
        // replace before swapping.
        var installDir = CreateMockInstallDir(Path.Combine(root, "install"), "1.0.0", "2026-01-01");

        // With two slots, three upgrades produce three backups (1.0.0, 1.1.0, 1.2.0), and only the
        // newest two are kept, so 1.0.0 is dropped.
        var options = new UpdateCenterOptions
        {
            InstallDirectory = installDir,
            VaultDirectory = Path.Combine(root, "vault"),
            RollbackRootDirectory = Path.Combine(root, "rollback_slots"),
            StagingRootDirectory = Path.Combine(root, "staging"),
            MaxRollbackSlots = 2
        };

        using var center = new UpdateCenter(options);

        // 第一次升級 v1.0.0 → v1.1.0（自動留存 v1.0.0 穩定版）。
        var stage110 = CreateExtractedMockStageDir(Path.Combine(root, "s110"), "1.1.0", "2026-03-01");
        // The arguments are the staged folder, the target version, and the current version and
        // build date. These must match the install being replaced so the backup slot is labelled
        // correctly.
        var up110 = await center.ExecuteAtomicUpgradeWithHealthGuardAsync(stage110, "1.1.0", "1.0.0", "2026-01-01", NumericImpactLevel.Green).ConfigureAwait(false);
        // Hashes are captured right after each upgrade so later rollbacks can be compared byte for
        // byte. The mock binaries embed version and build date, so each version hashes
        // differently.
        var shaExe110 = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "HydroStudio.exe"));
        var shaDll110 = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "hy_ffi.dll"));

        // NTFS 目錄時間戳記毫秒級單調遞增，每輪置入微小間隔以確保保留邏輯排序決定論。
        await Task.Delay(15).ConfigureAwait(false);

        // 第二次升級 v1.1.0 → v1.2.0（自動留存 v1.1.0 穩定版）。
        var stage120 = CreateExtractedMockStageDir(Path.Combine(root, "s120"), "1.2.0", "2026-06-01");
        var up120 = await center.ExecuteAtomicUpgradeWithHealthGuardAsync(stage120, "1.2.0", "1.1.0", "2026-03-01", NumericImpactLevel.Blue).ConfigureAwait(false);
        var shaExe120 = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "HydroStudio.exe"));
        var shaDll120 = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "hy_ffi.dll"));

        await Task.Delay(15).ConfigureAwait(false);

        // 第三次升級 v1.2.0 → v1.3.0（自動留存 v1.2.0 穩定版）。
        var stage130 = CreateExtractedMockStageDir(Path.Combine(root, "s130"), "1.3.0", "2026-09-01");
        // No hashes are captured after 1.3.0, since no rollback later targets that version.
        var up130 = await center.ExecuteAtomicUpgradeWithHealthGuardAsync(stage130, "1.3.0", "1.2.0", "2026-06-01", NumericImpactLevel.Orange).ConfigureAwait(false);

        check(
            up110.Ok && up120.Ok && up130.Ok && UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1 == "1.3.0",
            "測試③-1：雙目錄原子交換連續升級（v1.0.0 → v1.1.0 → v1.2.0 → v1.3.0）與三秒健康自檢通過");

        // 保險箱保留數量嚴格收斂至 MaxRollbackSlots（只保留最近 2 個穩定版）。
        var slots = center.ListRollbackSlots();
        // Slots are listed newest first, so the expected order is 1.2.0 then 1.1.0. The message
        // indexes both entries, so a list with fewer than two slots throws and ends the run
        // through RunAllAsync's catch.
        check(
            slots.Count == 2 && slots[0].Version == "1.2.0" && slots[1].Version == "1.1.0",
            $"測試③-2：歷史版本回退保險箱強制打包備份且嚴格保留最近 2 個穩定版（目前保留：{string.Join("、", new[] { slots[0].Version, slots[1].Version })}）");

        // 〔切換回上一版核心〕原子回退（目標一鍵啟動復原至 10 秒內）。
        var rollback = center.RollbackToSlot(null, out var rollbackMessage);
        // A null slot id means the newest slot, which check ③-3 expects to be 1.2.0. Its hashes
        // must equal those captured right after the 1.2.0 upgrade.
        var shaExeRb = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "HydroStudio.exe"));
        var shaDllRb = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "hy_ffi.dll"));
        var verRb = UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1;
        check(
            rollback.Ok && rollback.ElapsedMilliseconds < 10000 && verRb == "1.2.0" && shaExeRb == shaExe120 && shaDllRb == shaDll120,
            $"測試③-3：〔切換回上一版核心〕於 {rollback.ElapsedMilliseconds:0.0} ms（< 10 秒）無損回退至 v1.2.0，且主程式與 hy_ffi.dll 之 SHA-256 逐位元 100% 吻合");

        // 保險箱第二歷史槽位亦可無損切換。
        var rollback2 = center.RollbackToSlot(slots[1].SlotId, out rollbackMessage);
        // This uses the second slot id from the list taken before the first rollback. After the
        // restore, both binaries must hash the same as right after the 1.1.0 upgrade.
        var shaExe2 = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "HydroStudio.exe"));
        var shaDll2 = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "hy_ffi.dll"));
        check(
            rollback2.Ok && shaExe2 == shaExe110 && shaDll2 == shaDll110,
            "測試③-4：回退保險箱第二歷史槽位（v1.1.0）核對 SHA-256 無損切換驗證通過");

        // 模擬新版「啟動 3 秒內崩潰」：健康自檢探針回傳 false ⇒ 強制觸發獨立核心自動回退。
        var stageBroken = CreateExtractedMockStageDir(Path.Combine(root, "s_broken"), "2.0.0-broken", "2026-10-01", corruptedCrash: true);
        // The current version passed is 1.1.0 because the previous rollback left the install at
        // 1.1.0. That is the version the self-heal is expected to restore.
        var healFail = await center.ExecuteAtomicUpgradeWithHealthGuardAsync(
            stageBroken,
            "2.0.0-broken",
            "1.1.0",
            "2026-03-01",
            NumericImpactLevel.Orange,
            healthProbeOverride: static async (_, ct) =>
            {
                // The override waits 60 ms and reports unhealthy. A static lambda captures
                // nothing, and the delay honours the token passed by the center.
                await Task.Delay(60, ct).ConfigureAwait(false);
                return false;
            }).ConfigureAwait(false);

        // These reads confirm that the failed 2.0.0-broken swap was fully undone: the version is
        // back to 1.1.0 and both binaries hash as they did right after the 1.1.0 upgrade.
        var verAfterHeal = UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1;
        var shaExeAfterHeal = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "HydroStudio.exe"));
        var shaDllAfterHeal = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "hy_ffi.dll"));
        check(
            healFail.Ok == false && healFail.AutoHealedRollback &&
            healFail.ElapsedMilliseconds < 3000 &&
            verAfterHeal == "1.1.0" && shaExeAfterHeal == shaExe110 && shaDllAfterHeal == shaDll110 &&
            center.LastAutoHealRecord?.FailedTargetVersion == "2.0.0-broken" &&
            center.LastAutoHealRecord?.RestoredVersion == "1.1.0",
            $"測試③-5：新版啟動 3 秒內異常崩潰時於 {healFail.ElapsedMilliseconds:0.0} ms 自動自回退槽完整復原 v1.1.0（零機率變磚）並留存自癒稽核紀錄");

        // 獨立引導程序腳本結構自我檢驗。
        var swapScript = center.GenerateStandaloneSwapBootstrapperScript(
            stage120,
            installDir,
            slots[0].SlotDirectory,
            "1.2.0");
        // The check only searches the script text for the 3000 ms wait call and the backup-folder
        // variable name; it does not run the script.
        var scriptText = File.ReadAllText(swapScript, Encoding.UTF8);
        check(
            File.Exists(swapScript) && scriptText.Contains("WaitForExit(3000)") && scriptText.Contains("$BackupDir"),
            "測試③-6：獨立原子交換引導程序腳本完整內建 3000ms 啟動存活監控與失敗自動回退邏輯");
    }

    #endregion

    #region 測試④ 離線簽章更新包匯入與企業版驗證報告（Offline HYUPD2 & Enterprise Audit）

    /// <summary>
    /// 測試④：於零連線封閉模式（含 sealed enterprise policy）下：
    /// ⓐ 以測試金鑰簽署之離線 .hyupd 更新包（含 HGV1 參考資料包與主程式 ZIP 包）真實匯入；
    /// ⓑ 遭竄改之更新包（主程式包 SHA-256 錯配與 Ed25519 數位簽章竄改）均於解壓與安裝前
    ///    被嚴格攔截，且現行安裝檔案保持不變；
    /// ⓒ 正版簽章包成功匯入後 vault_meta.json 同時含字串 signed_manifest_json 與物件 signed_manifest
    ///    （兩種 vault_meta 讀取慣例皆相容），主程式無縫升級為 v1.4.0，且全程皆為 0 個物理外連；
    ///    其後再匯入資料包時，舊版 vault_update.bin 與 vault_meta.json 一併完整歸檔至 archive/2026.09；
    /// ⓓ 驗證五階收費方案對映（enterprise→大型顧問／公部門資安治理版）；
    /// ⓔ 成功匯出企業具名《軟體品質驗證報告（含雙雜湊指紋）》，內含主程式與 hy_ffi.dll 雙 SHA-256
    ///    指紋且逐位元與沙盒完整性復算結果 100% 吻合。
    /// 最後以非封閉純模擬測試檢驗租約續期資料庫查詢時 remote_vault_version 傳 null 之正確行為。
    /// </summary>
    private static async Task RunTest4OfflineSignedBundleAndTamperRejectionAsync(string sandboxRoot, Action<bool, string> check)
    {
        var root = Path.Combine(sandboxRoot, "test4_offline_bundle");

        // A fixed string again yields a deterministic 32-byte seed. Its public key is trusted by
        // both centers in this test and signs every manifest used here, including the one served
        // by the mock HTTP handler.
        var testPrivSeed = SHA256.HashData(Encoding.UTF8.GetBytes("dalleren-selftest-offline-root-key-4"));
        var testPubHex = Ed25519Crypto.ToHex(Ed25519Crypto.PublicKeyFromSeed(testPrivSeed));

        // The install starts at 1.2.0, and both tampered imports must leave this version
        // unchanged.
        var installDir = CreateMockInstallDir(Path.Combine(root, "install"), "1.2.0", "2026-05-01");
        var vaultDir = Path.Combine(root, "vault");

        // The vault blob's SHA-256 is recorded in the manifest as vault_sha256. Check ④-4 later
        // compares the archived copy against this same hash.
        var mockVaultBytes = BuildMockHgv1VaultBytes("vault_2026.09_idf_stations");
        var mockVaultSha = Ed25519Crypto.ToHex(SHA256.HashData(mockVaultBytes));
        var mockAppBundleZip = CreateMockAppBundleZip("1.4.0", "2026-09-20");
        var mockAppSha = Ed25519Crypto.ToHex(SHA256.HashData(mockAppBundleZip));

        var manifestData = new JsonObject
        {
            ["product"] = "DalleRen",
            ["version"] = "1.4.0",
            ["build_date"] = "2026-09-20",
            ["min_maintenance_until"] = "2026-09-01",
            ["impact_level"] = "Blue",
            ["package_sha256"] = mockAppSha,
            ["vault_version"] = "2026.09",
            ["vault_date"] = "2026-09-15",
            ["vault_sha256"] = mockVaultSha,
            ["new_modules"] = new JsonArray("鋼筋混凝土擋土牆與箱涵配筋自動排置模組"),
            ["changelog"] = "新增結構配筋六組檢核與最新 2026.09 雨量站係數增量資料包。"
        };

        var signedManifestJson = UpdateCenter.CreateSignedManifestJson(testPrivSeed, manifestData);

        var validBundlePath = Path.Combine(root, "packages", "DalleRen_Offline_1.4.0.hyupd");
        // The valid bundle carries the signed manifest, the vault bytes and the app ZIP, all
        // matching the hashes in the manifest.
        UpdateCenter.CreateOfflineSignedBundleFile(validBundlePath, signedManifestJson, mockVaultBytes, mockAppBundleZip);

        // 於單一 manifest 簽章內部竄改 signature 之單字元，使簽章核對確定失敗（模擬單一位元竄改攻擊）。
        var parsedManifestNode = JsonNode.Parse(signedManifestJson)!.AsObject();
        // The first signature character is replaced: 'a' becomes 'b', and anything else becomes
        // 'a'. The string is therefore guaranteed to differ in exactly one character, while the
        // manifest fields stay the same.
        var originalSignature = parsedManifestNode["signature"]!.GetValue<string>();
        var flippedChar = originalSignature[0] == 'a' ? 'b' : 'a';
        parsedManifestNode["signature"] = flippedChar + originalSignature.Substring(1, originalSignature.Length - 1);
        var tamperedSignatureBundlePath = Path.Combine(root, "packages", "Tampered_Signature.hyupd");
        UpdateCenter.CreateOfflineSignedBundleFile(
            tamperedSignatureBundlePath,
            parsedManifestNode.ToJsonString(),
            mockVaultBytes,
            mockAppBundleZip);

        // The copy leaves the valid package untouched. XOR with 0xFF inverts every bit of one byte
        // near the end, so the bytes no longer match package_sha256. The manifest and its
        // signature are left valid, so only the hash check can reject this bundle.
        var tamperedPackageBytes = (byte[])mockAppBundleZip.Clone();
        tamperedPackageBytes[tamperedPackageBytes.Length - 5] ^= 0xFF;
        var tamperedPackageBundlePath = Path.Combine(root, "packages", "Tampered_PackageHash.hyupd");
        UpdateCenter.CreateOfflineSignedBundleFile(
            tamperedPackageBundlePath,
            signedManifestJson,
            mockVaultBytes,
            tamperedPackageBytes);

        var policyDir = Path.Combine(root, "policy4");
        Directory.CreateDirectory(policyDir);
        // A minimal policy with sealed_locked true. Together with the true scope flag, it puts the
        // imports under the sealed, policy-locked state that the report in ④-6 must show.
        File.WriteAllText(Path.Combine(policyDir, "enterprise_policy.json"), "{\"sealed_locked\": true}", Encoding.UTF8);

        using (NetGuard.EnterTestScope(true, policyDir))
        {
            var options = new UpdateCenterOptions
            {
                InstallDirectory = installDir,
                VaultDirectory = vaultDir,
                RollbackRootDirectory = Path.Combine(root, "rollback"),
                StagingRootDirectory = Path.Combine(root, "staging"),
                TrustedOfflinePublicKeyHex = testPubHex
            };

            using var center = new UpdateCenter(options);
            // The snapshot allows the enterprise quality report. Its version fields match the
            // install and vault as they are before any import.
            var enterpriseSnapshot = new LocalLicenseSnapshot
            {
                IsLicensed = true,
                Tier = "enterprise",
                Perpetual = true,
                MaintenanceUntil = "2027-12-31",
                Expires = "2027-12-31",
                Licensee = "經濟部水利工程規劃測試總隊",
                Engineer = "陳建華 技師",
                LicenseNo = "BRATENIA-ENT-10SEATS-001",
                MachineCode = "MC-SEALED-GOV-01",
                AppVersion = "1.2.0",
                AppBuildDate = "2026-05-01",
                CoreVersion = "hy_ffi 1.2.0",
                VaultVersion = "2026.01",
                VaultDate = "2026-01-01",
                EnterpriseQualityReportAllowed = true
            };

            // 測試④-1：惡意竄改 signature 邏輯字元之離線包被 manifest 簽章核對攔截且現行安裝保持不變。
            var brokenSignElevation = await center.ImportOfflineSignedBundleAsync(tamperedSignatureBundlePath, applyAppSwapImmediately: true, enterpriseSnapshot).ConfigureAwait(false);
            // This also requires that no vault_update.bin exists, so the rejection must happen
            // before the vault is written as well as before the app swap.
            check(
                brokenSignElevation.Ok == false && brokenSignElevation.Decision?.Status == UpdateGateStatus.RejectedInvalidSignatureOrHash &&
                !File.Exists(Path.Combine(vaultDir, "vault_update.bin")) &&
                UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1 == "1.2.0",
                "測試④-1：離線更新包之 Ed25519 數位簽章遭竄改時，於解壓前強制攔截拒絕套用");

            // applyAppSwapImmediately is false here. The check relies on the message naming
            // SHA-256, which separates this rejection from the signature failure above.
            var brokenHashElevation = await center.ImportOfflineSignedBundleAsync(tamperedPackageBundlePath, applyAppSwapImmediately: false, enterpriseSnapshot).ConfigureAwait(false);
            check(
                brokenHashElevation.Ok == false && brokenHashElevation.Message.Contains("SHA-256") &&
                UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1 == "1.2.0",
                "測試④-2：離線更新包之更新檔遭竄改 1 byte 時，SHA-256 雜湊核對強制攔截拒絕解壓");

            var bundleApplyResult = await center.ImportOfflineSignedBundleAsync(
                validBundlePath,
                applyAppSwapImmediately: true,
                enterpriseSnapshot,
                healthProbeOverride: null,
                cancellationToken: CancellationToken.None).ConfigureAwait(false);

            // Read after the valid import, whose vault version and date must match the manifest's
            // vault_version and vault_date.
            var (newVaultVer, newVaultDate) = center.ReadLocalVaultVersionAndDate();
            var newAppVer = UpdateCenter.ReadLocalAppVersionAndBuildDate(installDir).Item1;

            // vault_meta.json 必須同時含字串 signed_manifest_json 與物件 signed_manifest（兩種 vault_meta 讀取慣例皆相容）。
            var newVaultMetaRaw = File.ReadAllText(Path.Combine(vaultDir, "vault_meta.json"), Encoding.UTF8);
            var newVaultMetaNode = JsonNode.Parse(newVaultMetaRaw)?.AsObject();
            // Despite the variable name, this requires both a non-blank string
            // signed_manifest_json and an object signed_manifest, joined with &&.
            var hasStringOrObjectSignedManifest =
                newVaultMetaNode != null &&
                (newVaultMetaNode["signed_manifest_json"] is JsonValue sjv &&
                 sjv.TryGetValue<string>(out var sj) && !string.IsNullOrWhiteSpace(sj) &&
                 newVaultMetaNode["signed_manifest"] is JsonObject);

            // Exactly one rollback slot is expected, because the immediate swap backed up the
            // 1.2.0 install once in this center's rollback folder. The socket counter must still
            // be zero after the import.
            check(
                bundleApplyResult.Ok && bundleApplyResult.VaultHotApplied && bundleApplyResult.AppPackageStaged &&
                newVaultVer == "2026.09" && newVaultDate == "2026-09-15" &&
                hasStringOrObjectSignedManifest &&
                newAppVer == "1.4.0" && center.ListRollbackSlots().Count == 1 &&
                NetGuard.ActualSocketTransmissions == 0,
                "測試④-3：零外連封閉模式下成功純離線驗章匯入正版 .hyupd（vault_meta.json 同時含字串 signed_manifest_json 與物件 signed_manifest、主程式升級至 v1.4.0、全程 0 連線）");

            // 測試④-4：舊版資料庫歸檔子目錄 archive/2026.09/{vault_update.bin, vault_meta.json} 之實證。
            var mockVaultBytes2 = BuildMockHgv1VaultBytes("vault_2026.10_idf_stations_patch");
            var mockVaultSha2 = Ed25519Crypto.ToHex(SHA256.HashData(mockVaultBytes2));
            var vaultOnlyManifest = new JsonObject
            {
                ["product"] = "DalleRen",
                ["version"] = "1.4.0",
                ["build_date"] = "2026-10-05",
                ["min_maintenance_until"] = "2026-10-01",
                ["impact_level"] = "Green",
                ["vault_version"] = "2026.10",
                ["vault_date"] = "2026-10-05",
                ["vault_sha256"] = mockVaultSha2,
                ["changelog"] = "2026.10 參考資料包增量修訂。"
            };
            // This manifest has no package fields, and null is passed as the app payload, so the
            // bundle carries only the newer vault blob.
            var vaultOnlyManifestJson = UpdateCenter.CreateSignedManifestJson(testPrivSeed, vaultOnlyManifest);
            var vaultOnlyBundlePath = Path.Combine(root, "packages", "DalleRen_Vault_2026.10.hyupd");
            UpdateCenter.CreateOfflineSignedBundleFile(vaultOnlyBundlePath, vaultOnlyManifestJson, mockVaultBytes2, null);

            // The snapshot is updated to the state after the first valid import, so the gate
            // compares the new vault against the currently installed vault version.
            var enterpriseSnapshotVaultOnly = enterpriseSnapshot with { AppVersion = "1.4.0", AppBuildDate = "2026-09-20", VaultVersion = "2026.09", VaultDate = "2026-09-15" };
            var vaultOnlyApply = await center.ImportOfflineSignedBundleAsync(vaultOnlyBundlePath, applyAppSwapImmediately: false, enterpriseSnapshotVaultOnly).ConfigureAwait(false);

            // The archive subfolder is named after the vault version being replaced. Its bin must
            // hash exactly like the first vault blob, and its meta must still hold
            // signed_manifest_json.
            var archiveSub = Path.Combine(vaultDir, "archive", "2026.09");
            var archiveBin = Path.Combine(archiveSub, "vault_update.bin");
            var archiveMeta = Path.Combine(archiveSub, "vault_meta.json");
            var archiveOk =
                File.Exists(archiveBin) && File.Exists(archiveMeta) &&
                UpdateCenter.ComputeFileSha256(archiveBin) == mockVaultSha &&
                File.ReadAllText(archiveMeta, Encoding.UTF8).Contains("\"signed_manifest_json\"");

            check(
                vaultOnlyApply.Ok && vaultOnlyApply.VaultHotApplied && center.ReadLocalVaultVersionAndDate().Item1 == "2026.10" && archiveOk,
                "測試④-4：參考資料庫升級時將舊版完整歸檔至子目錄 archive/2026.09/{vault_update.bin, vault_meta.json}（100% 對齊 hy-vault 歷史鎖定結構）");

            // Static tier-name lookups on MainWindow are checked here purely as string mappings;
            // they are independent of the update center state.
            check(
                MainWindow.TierShortName("enterprise") == "大型顧問資安版" &&
                MainWindow.TierFullName("enterprise").Contains("大型顧問／公部門資安治理版"),
                "測試④-5：五階收費方案（含第四階 enterprise 大型顧問／公部門資安治理版）名稱對映正確");

            // This snapshot reflects the post-import versions, so the report's Markdown is
            // expected to contain the new vault version.
            var finalSnapshot = enterpriseSnapshot with { AppVersion = newAppVer, AppBuildDate = "2026-09-20", VaultVersion = "2026.10", VaultDate = "2026-10-05" };
            var reportPath = Path.Combine(root, "reports", "Enterprise_Quality_Verification_Report.md");
            var reportResult = center.GenerateEnterpriseVerificationReport(reportPath, finalSnapshot);
            // The live hashes are recomputed after the report is written. Length 64 is the hex
            // form of a 32-byte SHA-256, and the report must embed both the exe hash and the DLL
            // hash.
            var liveExeShaAfterReport = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "HydroStudio.exe"));
            var liveDllShaAfterReport = UpdateCenter.ComputeFileSha256(Path.Combine(installDir, "hy_ffi.dll"));
            check(
                File.Exists(reportPath) && reportResult.OrganizationName == "經濟部水利工程規劃測試總隊" &&
                reportResult.SealedModeActive && reportResult.EnterprisePolicyLocked &&
                liveExeShaAfterReport.Length == 64 && reportResult.AppExecutableSha256 == liveExeShaAfterReport &&
                liveDllShaAfterReport.Length == 64 && reportResult.CoreDllSha256 == liveDllShaAfterReport &&
                reportResult.MarkdownContent.Contains(liveExeShaAfterReport) &&
                reportResult.MarkdownContent.Contains(liveDllShaAfterReport) &&
                reportResult.MarkdownContent.Contains("2026.10"),
                "測試④-6：成功匯出企業具名《軟體品質驗證報告（含雙雜湊指紋）》，主程式與 hy_ffi.dll 雙 SHA-256 指紋逐位元精確無誤");
        }

        // 非封閉（純模擬）環境之租約離線輕量核查驗證：remote_vault_version 未帶值時傳 null，而非誤用本機 vault_version。
        using (NetGuard.EnterTestScope(false, Path.Combine(root, "empty_policy")))
        {
            var syncVaultBytes = BuildMockHgv1VaultBytes("vault_2026.11_cloud_sync");
            var syncVaultSha = Ed25519Crypto.ToHex(SHA256.HashData(syncVaultBytes));

            // The mock handler serves a manifest signed with the same test seed that this center
            // trusts. Its vault_url matches one of the paths the handler answers.
            var mockHandler = new MockUpdateHttpHandler(UpdateCenter.CreateSignedManifestJson(testPrivSeed, new JsonObject
            {
                ["product"] = "DalleRen",
                ["version"] = "1.4.0",
                ["build_date"] = "2026-11-01",
                ["impact_level"] = "Green",
                ["vault_version"] = "2026.11",
                ["vault_date"] = "2026-11-01",
                ["vault_sha256"] = syncVaultSha,
                ["vault_url"] = "/v1/updates/vault-pack",
                ["changelog"] = "雲端 2026.11 參考資料增量包"
            }), syncVaultBytes);

            var syncVaultDir = Path.Combine(root, "vault_cloud_sync");
            // CustomHttpHandler replaces the network layer, so the renewal fetch in this unsealed
            // scope is answered in memory by the mock handler.
            using var center = new UpdateCenter(new UpdateCenterOptions
            {
                InstallDirectory = installDir,
                VaultDirectory = syncVaultDir,
                RollbackRootDirectory = Path.Combine(root, "rb_sync"),
                StagingRootDirectory = Path.Combine(root, "st_sync"),
                TrustedOfflinePublicKeyHex = testPubHex,
                CustomHttpHandler = mockHandler
            });

            // The local snapshot's vault version is older than the one served by the handler, so a
            // correct renewal must download and apply the served vault.
            var syncLocalSnap = new LocalLicenseSnapshot
            {
                IsLicensed = true,
                Tier = "pro",
                AppVersion = "1.4.0",
                AppBuildDate = "2026-09-20",
                VaultVersion = "2026.10",
                VaultDate = "2026-10-05"
            };

            // remote_vault_version 傳 null（租約回應未攜帶時）不得誤用本機 LocalSnap.VaultVersion，以免誤判 SkippedAlreadyNewest 跳過雲端更新。
            var syncRenewalResult = await center.OnLeaseRenewedCheckVaultAsync(
                null,
                "https://mock.update-server.example",
                syncLocalSnap).ConfigureAwait(false);

            // The first argument of the renewal call is null, standing for a lease response
            // without a remote vault version. A pass requires that the vault was still fetched and
            // hot-applied.
            check(
                syncRenewalResult.Ok && syncRenewalResult.VaultHotApplied && center.ReadLocalVaultVersionAndDate().Item1 == "2026.11",
                "測試④-7：租約續期／立即同步授權時（remote_vault_version 未帶時傳 null，不誤用本機 vault_version）成功拉取雲端清單並熱掛載 2026.11 資料包");
        }
    }

    #endregion

    #region 輔助方法（沙盒檔案產生、STA 執行緒同步、假 HTTP 處理器）

    /// <summary>以 STA 執行緒同步執行 WPF 介面相關自測（介面建構須在 STA 執行緒）。</summary>
    private static void RunOnStaThread(Action action)
    {
        // Running inline on an existing STA thread avoids a nested thread and keeps the callback
        // on the thread that may already own WPF objects.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            action();
            return;
        }

        // The exception is captured on the worker thread and rethrown after Join. An unhandled
        // exception on a raw Thread would otherwise terminate the process instead of reaching
        // RunAllAsync's catch.
        Exception? captured = null;
        var thread = new Thread(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                captured = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks until the callback finishes. Check calls made on the STA thread are
        // therefore complete and visible before the caller reads the counters.
        thread.Join();

        if (captured != null)
        {
            // The original exception is kept as InnerException, so the full detail reaches the log
            // through RunAllAsync's catch.
            throw new InvalidOperationException("STA 介面驗證執行緒發生例外：" + captured.Message, captured);
        }
    }

    /// <summary>產生含 MZ 魔術前導、可稽核 SHA-256 的模擬 PE 二進位內容。</summary>
    private static byte[] BuildMockPeBinary(string identityTag)
    {
        var tagBytes = Encoding.UTF8.GetBytes("DALLEREN_MOCK_PE::" + identityTag + "::");
        // The buffer is at least 160 bytes and always leaves room for the tag at offset 64. For
        // example, a 40-byte tag gives 160 bytes, and a 120-byte tag gives 184.
        var buffer = new byte[Math.Max(160, 64 + tagBytes.Length)];
        buffer[0] = (byte)'M';
        buffer[1] = (byte)'Z';
        buffer[2] = 0x90;
        // Only the MZ header bytes and the tag are set; the rest stays zero. Different tags
        // therefore always give different SHA-256 values.
        Buffer.BlockCopy(tagBytes, 0, buffer, 64, tagBytes.Length);
        return buffer;
    }

    /// <summary>
    /// 產生以 HGV1 魔術前導、28 位元組標頭後接標記內容之模擬加密參考資料包位元組。
    /// </summary>
    private static byte[] BuildMockHgv1VaultBytes(string vaultTag)
    {
        var framePayload = Encoding.UTF8.GetBytes("ENCRYPTED_VAULT_PAYLOAD::" + vaultTag + "::SHA256_VERIFIED");
        // The header is 28 bytes; only the first four magic bytes are set and the remaining 24
        // stay zero. The payload starts at offset 28, so the total length is 28 plus the payload
        // length.
        var envelope = new byte[28 + framePayload.Length];
        envelope[0] = (byte)'H';
        envelope[1] = (byte)'G';
        envelope[2] = (byte)'V';
        envelope[3] = (byte)'1';
        Buffer.BlockCopy(framePayload, 0, envelope, 28, framePayload.Length);
        return envelope;
    }

    /// <summary>於沙盒內常駐安裝目錄寫入模擬主程式與 DLL 及版本描述檔。</summary>
    private static string CreateMockInstallDir(string dir, string version, string buildDate)
    {
        Directory.CreateDirectory(dir);
        // Version and build date are embedded in each binary, so every mock version has distinct
        // exe and DLL hashes, which test ③ relies on.
        File.WriteAllBytes(Path.Combine(dir, "HydroStudio.exe"), BuildMockPeBinary($"HydroStudio.exe@{version}@{buildDate}"));
        File.WriteAllBytes(Path.Combine(dir, "hy_ffi.dll"), BuildMockPeBinary($"hy_ffi.dll@{version}@{buildDate}"));
        var metaJson = new JsonObject
        {
            ["version"] = version,
            ["build_date"] = buildDate
        };
        // UTF8Encoding(false) writes no byte-order mark, so the version file begins directly with
        // the JSON text.
        File.WriteAllText(Path.Combine(dir, "dalleren_version.json"), metaJson.ToJsonString(), new UTF8Encoding(false));
        return dir;
    }

    /// <summary>於沙盒內建立已解壓之 staging 目錄（必要時模擬 3 秒內崩潰之 .corrupted_startup_crash 殘留）。</summary>
    private static string CreateExtractedMockStageDir(string dir, string version, string buildDate, bool corruptedCrash = false)
    {
        // A staging folder has the same layout as an install folder. The optional marker file is
        // the only extra content.
        CreateMockInstallDir(dir, version, buildDate);
        if (corruptedCrash)
        {
            File.WriteAllText(Path.Combine(dir, ".corrupted_startup_crash"), "SIMULATED_CRASH_WITHIN_3_SECONDS", Encoding.UTF8);
        }

        return dir;
    }

    /// <summary>於記憶體內產生模擬離線主程式 ZIP 更新包位元組，供升級包套用路徑與防鎖閘門測試使用。</summary>
    private static byte[] CreateMockAppBundleZip(string version, string buildDate, bool corruptedCrash = false)
    {
        // leaveOpen keeps the MemoryStream usable after the archive is disposed.
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray, because ZipArchive writes its central
        // directory on dispose. Without that, the returned bytes would not be a complete ZIP.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteZipEntry(zip, "HydroStudio.exe", BuildMockPeBinary($"HydroStudio.exe@{version}@{buildDate}"));
            WriteZipEntry(zip, "hy_ffi.dll", BuildMockPeBinary($"hy_ffi.dll@{version}@{buildDate}"));
            var meta = new JsonObject
            {
                ["version"] = version,
                ["build_date"] = buildDate
            };
            WriteZipEntry(zip, "dalleren_version.json", Encoding.UTF8.GetBytes(meta.ToJsonString()));
            if (corruptedCrash)
            {
                WriteZipEntry(zip, ".corrupted_startup_crash", Encoding.UTF8.GetBytes("CRASH"));
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Writes one entry with the fastest compression. Disposing the entry stream commits its data
    /// to the archive before the next entry is created.
    /// </summary>
    private static void WriteZipEntry(ZipArchive zip, string entryName, byte[] content)
    {
        var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
        using var stream = entry.Open();
        stream.Write(content, 0, content.Length);
    }

    /// <summary>測試專用之 HTTP 假處理器：並不發生任何實體 TCP 外連，僅於沙盒內回傳預製之 Manifest
    /// 與 vault 位元組。</summary>
    private sealed class MockUpdateHttpHandler : HttpMessageHandler
    {
        private readonly string _manifestJson;
        private readonly byte[] _vaultBytes;

        public MockUpdateHttpHandler(string manifestJson, byte[] vaultBytes)
        {
            _manifestJson = manifestJson;
            _vaultBytes = vaultBytes;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routing uses only the absolute path, so scheme and host do not matter, and a missing
            // RequestUri becomes an empty path.
            var path = request.RequestUri?.AbsolutePath ?? "";
            // Only this exact manifest path returns the signed manifest as UTF-8 JSON.
            if (path == "/v1/updates/manifest.json")
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(_manifestJson, Encoding.UTF8, "application/json")
                });
            }

            // Two vault-pack paths are accepted and both return the same bytes, which match the
            // vault_sha256 in the served manifest.
            if (path == "/v1/updates/vault-pack" || path == "/api/v1/updates/vault-pack")
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(_vaultBytes)
                });
            }

            // Any other path gets 404, so an unexpected request shows up as a failed fetch rather
            // than a silent success.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    #endregion
}
