/*
 * Holds window-level helpers for test fixtures, the intl_compare parameter, license tier names,
 * presentation-mode detection, background lease renewal, and title-bar and menu entries for the
 * update and security dialogs. The intl_compare flow runs in order: IntlChoices probes the native
 * schema for accepted values, AddIntlActions places an action row in the parameter list,
 * OnIntlCompare opens the picker, and WriteIntlCompare validates a single op with TryEdit before
 * appending it to _ops. EnsureUpdateUiHooksAttached adds the title-bar controls and a class-wide
 * ContextMenu handler that injects menu items. StartAutoRenew renews on a worker task and marshals
 * license refreshes back through Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Forces a layout pass, then yields at Background priority, so queued work of higher priority
    /// such as layout and render runs before the caller continues.
    /// </summary>
    private static async Task PumpWpfRenderAsync()
    {
        // Application.Current can be null outside a running WPF app; in that case only the yield
        // happens.
        if (System.Windows.Application.Current?.MainWindow is { } mw)
        {
            mw.UpdateLayout();
        }

        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    /// <summary>
    /// Fixture DEM with ncols × nrows = 16 elevations in z and a cell size of 50, so the grid
    /// covers 4 × 50 = 200 units per side from x0, y0.
    /// </summary>
    static string BuildSyntheticPlanMapEnvelopeJson()
        => """
        {
          "dem": {
            "ncols": 4,
            "nrows": 4,
            "x0": 0.0,
            "y0": 0.0,
            "cell": 50.0,
            "z": [
              12.0, 12.8, 13.6, 14.5,
              12.4, 13.2, 14.1, 15.0,
              13.0, 13.9, 14.8, 15.8,
              13.5, 14.5, 15.5, 16.5
            ]
          }
        }
        """;

    /// <summary>
    /// Serializes an anonymous object and reparses it, so callers get a result envelope with fs,
    /// utilization and quantities. Earthwork is split 62/38: earthM3 = 1000 gives cut 620 and fill
    /// 380. The caller owns the returned JsonDocument and must dispose it.
    /// </summary>
    static JsonDocument BuildMockResultEnvelope(double fs, double util, double concM3, double rebarTon, double earthM3)
    {
        var json = JsonSerializer.Serialize(new
        {
            result = new
            {
                fs,
                utilization = util,
                quantities = new { concrete_m3 = concM3, rebar_ton = rebarTon, earthwork_cut_m3 = earthM3 * 0.62, earthwork_fill_m3 = earthM3 * 0.38 },
            },
        });

        return JsonDocument.Parse(json);
    }

    /// <summary>
    /// Fixture TOML with project metadata, liquefaction settings and one borehole that has two
    /// layers and two tests; the second test has no kind key.
    /// </summary>
    static string BuildStandardSchemaTomlForParamFlash()
        => """
        [project]
        name = "標準雙向參數紅框閃爍測試案"
        location = "臺北市示範基地"
        engineer = "示範技師"

        [geotech.liquefaction]
        method = "hbf"
        minor = true
        design = true
        mce = false
        sds = 0.6
        sms = 0.8
        taipei_basin = true
        county = "臺北市"
        pa = "f112"

        [[geotech.boreholes]]
        name = "BH-1"
        location = [302150.0, 2771240.0]
        gwt_m = 1.5
        gwt_boring_m = 2.0
        er_pct = 70.0
        layers = [
          { bottom_m = 3.0, gamma_t = 18.0, gamma_sat = 19.0 },
          { bottom_m = 12.0, gamma_t = 18.5, gamma_sat = 19.3 }
        ]
        tests = [
          { depth_m = 1.5, n = 4, fc_pct = 35, kind = "silt" },
          { depth_m = 4.5, n = 8, fc_pct = 20 }
        ]
        """;

    /// <summary>
    /// Fixture TOML with one wall, one culvert, one sewer profile of four manholes plus a crossing
    /// utility, and one road of three PVIs. For example, the invert falls from 8.200 to 7.900 over
    /// the first 30 m, a slope of 0.01.
    /// </summary>
    static string BuildWave3InteractiveProjectToml()
    {
        return """
        [project]
        name = "第三波極致互動驗收基準專案"
        location = "新北市"

        [[swc.walls]]
        name = "W-01"
        type = "cantilever"
        [swc.walls.section]
        height_m = 4.20
        stem_top_m = 0.30
        stem_bottom_m = 0.45
        base_thickness_m = 0.50
        toe_m = 0.75
        heel_m = 1.65

        [[swc.culverts]]
        name = "C-01"
        clear_width_m = 2.40
        clear_height_m = 2.00
        wall_m = 0.30
        top_slab_m = 0.30
        bottom_slab_m = 0.35
        cover_m = 1.20

        [[swc.sewer_profiles]]
        name = "A幹線雨水下水道"
        manholes = [
          { id = "MH-01", station_m = 0.0,  ground_m = 10.20, invert_m = 8.200, diameter_m = 0.60, manning_n = 0.013 },
          { id = "MH-02", station_m = 30.0, ground_m = 9.95,  invert_m = 7.900, diameter_m = 0.60, manning_n = 0.013 },
          { id = "MH-03", station_m = 65.0, ground_m = 9.60,  invert_m = 7.300, diameter_m = 0.60, manning_n = 0.013 },
          { id = "MH-04", station_m = 100.0, ground_m = 9.20, invert_m = 6.850, diameter_m = 0.60, manning_n = 0.013 }
        ]
        utilities = [
          { name = "既有自來水幹管 DIP-400", station_m = 45.0, elev_m = 8.75, diameter_m = 0.40 }
        ]

        [[swc.roads]]
        name = "農路支線縱斷面"
        pvis = [
          { id = "PVI-1", station_m = 0.0,   ground_m = 50.0, grade_m = 50.00 },
          { id = "PVI-2", station_m = 40.0,  ground_m = 53.2, grade_m = 52.80 },
          { id = "PVI-3", station_m = 100.0, ground_m = 56.0, grade_m = 55.80 }
        ]
        """;
    }

    /// <summary>
    /// Values without an entry in IntlLabels come back unchanged, so unknown variants still show
    /// their raw key.
    /// </summary>
    internal static string IntlLabel(string value)
        => IntlLabels.TryGetValue(value, out var zh)
            ? UiI18n.Pick(zh.Item1, zh.Item2, zh.Item3)
            : value;

    /// <summary>現役合格單值（由編製器錯誤訊息探得之清單）。</summary>
    internal List<string> IntlChoices()
    {
        // The first result is cached, including the fallback list, and the same list instance goes
        // to every caller.
        if (_intlChoices is not null) return _intlChoices;
        // Sets intl_compare to a single value the schema cannot accept, so that validation fails
        // with an error listing the accepted variants.
        var probe = new JsonObject
        {
            ["op"] = "set",
            ["path"] = "swc.intl_compare",
            ["value"] = new JsonArray { "__probe__" },
        };
        var list = new List<string>();
        // Applies the pending ops plus the probe to the editor text. The schema is queried only
        // when that edit succeeds, and the probe is never added to _ops.
        if (TryEdit(Editor.Text, OpsArray(_ops.Append(probe)), out var outputText, out _))
        {
            using var doc = JsonDocument.Parse(Native.ParamSchema(outputText, null));
            var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            // Expects an error of the form "unknown variant `__probe__`, expected one of `a`,
            // `b`". Each backtick-quoted token made of lowercase letters, digits or underscores is
            // then captured in order.
            var match = Regex.Match(err, @"unknown variant `__probe__`, expected one of (.+)");
            if (match.Success)
                list.AddRange(Regex
                    .Matches(match.Groups[1].Value, @"`([a-z0-9_]+)`")
                    .Select(x => x.Groups[1].Value));
        }
        if (list.Count == 0) list.AddRange(IntlLabels.Keys); // 探針失效時回退靜態現役值
        _intlChoices = list;
        return list;
    }

    /// <summary>
    /// Inserts one action row for intl_compare, but only when the file has an swc object.
    /// </summary>
    static void AddIntlActions(List<ParamItem> list, JsonNode fileJson)
    {
        if (NodeAt(fileJson, "swc") is not JsonObject swc) return;
        var count = swc["intl_compare"] is JsonArray a ? a.Count : 0;
        // Anchors on the first intl_compare or walls row, and otherwise on the first swc row. With
        // no anchor, idx is -1, so the row goes to position 0 with the default group.
        var idx = list.FindIndex(x => x.Path == "swc.intl_compare"
                                      || x.Path.StartsWith("swc.walls"));
        if (idx < 0) idx = list.FindIndex(x => x.Path.StartsWith("swc."));
        // Group is read from list[idx] before the insert, so the new row takes the group of the
        // row it is placed in front of.
        list.Insert(Math.Max(0, idx), new ParamItem
        {
            Path = "swc.intl_compare",
            Kind = ParamKind.Action,
            Group = idx >= 0 ? list[idx].Group : "水土保持",
            Label = IntlCompareText.ActionLabel(count),
            ActionText = IntlCompareText.ActionButton,
            ActionTag = "intl-compare",
            IsHeader = false,
            ElementIndex = -1,
            Note = IntlCompareText.ActionNote,
        });
    }

    /// <summary>
    /// Reads the current selection from the working JSON. A missing array gives an empty set, and
    /// null entries become "". Only a confirmed dialog writes.
    /// </summary>
    void OnIntlCompare()
    {
        var current = new HashSet<string>(
            (NodeAt(WorkingJson(), "swc.intl_compare") as JsonArray)?
                .Select(v => v?.GetValue<string>() ?? "") ?? []);
        var dialog = new IntlCompareDialog(IntlChoices(), current) { Owner = this };
        if (dialog.ShowDialog() == true) WriteIntlCompare(dialog.Selected);
    }

    /// <summary>跨合格檢核清單寫入：有值時覆寫，清空時移除該欄位，並以單一復原步驟記錄。</summary>
    internal bool WriteIntlCompare(IReadOnlyList<string> values)
    {
        // The whole op list is validated before anything is mutated; _ops and the parameter rows
        // change only after TryEdit succeeds.
        var exists = NodeAt(WorkingJson(), "swc.intl_compare") is not null;
        if (values.Count == 0 && !exists) return true; // 本就缺席的「無檢核」無須寫入
        JsonObject op = values.Count > 0
            ? new()
            {
                ["op"] = "set",
                ["path"] = "swc.intl_compare",
                ["value"] = new JsonArray(values.Select(v => (JsonNode?)v).ToArray()),
            }
            : new() { ["op"] = "unset", ["path"] = "swc.intl_compare" };
        // Here the second out value is taken as the error text. On failure the status shows it and
        // the method returns false with no state changed.
        if (!TryEdit(Editor.Text, OpsArray(_ops.Append(op)), out _, out var outputText))
        {
            var errMsg = outputText;
            SetStatus(IntlCompareText.WriteFailed(errMsg), Theme.Danger);
            return false;
        }
        // The reset, the op append and the rebuild fall inside one BatchEdit scope, so they form
        // one undo step labelled by the value count.
        using (BatchEdit(IntlCompareText.UndoStep(values.Count)))
        {
            // Snapshots the intl_compare rows that have pending edits or input errors before
            // resetting them, so no stale row value sits beside the new op.
            foreach (var keyed in _allParams
                .Where(p => (p.IsChanged || p.HasInputError)
                            && p.Path == "swc.intl_compare")
                .ToList())
                keyed.Reset();
            _ops.Add(op);
            RebuildParams(null);
        }
        // Runs after the batch scope is disposed, so the change notice follows the completed undo
        // step.
        MarkInputsChanged();
        SetStatus(IntlCompareText.Written(values.Count), Theme.Success);
        return true;
    }

    internal bool Licensed { get; private set; }

    internal bool CanPublishApprovedLib { get; private set; }

    internal UpdateTitleCapsule? UpdateCapsule => _updateCapsule;

    internal SealedModeTitleShield? SealedTitleShield => _sealedTitleShield;

    /// <summary>
    /// The tier is null-coalesced, trimmed and lowercased, so " Trial " matches "trial". Five
    /// aliases share the enterprise label, and any other value, including empty, gets the full
    /// edition label.
    /// </summary>
    internal static string TierShortName(string? tier) => (tier ?? "").Trim().ToLowerInvariant() switch
    {
        "trial" => UiI18n.Pick("試用評估版", "Trial Evaluation", "評価版（試用）"),
        "solo_hydro" => UiI18n.Pick("水文單科版", "Hydrology Edition", "水文単科版"),
        "solo_geo" => UiI18n.Pick("大地單科版", "Geotechnical Edition", "地盤単科版"),
        "firm" => UiI18n.Pick("事務所共享版", "Firm Shared Edition", "事務所共有版"),
        "enterprise" or "advisor_10" or "corp" or "gov" or "enterprise_10" =>
            UiI18n.Pick(
                "大型顧問資安版",
                "Enterprise Security Edition",
                "大規模コンサル・セキュリティ版"),
        _ => UiI18n.Pick("全功能旗艦版", "Professional Full Edition", "全機能フラッグシップ版"),
    };

    /// <summary>
    /// Uses the same keys and aliases as TierShortName; a new tier has to be added to both switches
    /// to keep short and full names aligned.
    /// </summary>
    internal static string TierFullName(string? tier) => (tier ?? "").Trim().ToLowerInvariant() switch
    {
        "trial" => UiI18n.Pick(
            "免費試用評估版（全功能視窗預覽）",
            "Free trial evaluation (full in-app preview)",
            "無料評価版（画面内で全機能プレビュー）"),
        "solo_hydro" => UiI18n.Pick(
            "專業單科版（水文水理套件）",
            "Professional single-discipline edition (hydrology & hydraulics suite)",
            "プロフェッショナル単科版（水文・水理スイート）"),
        "solo_geo" => UiI18n.Pick(
            "專業單科版（大地邊坡套件）",
            "Professional single-discipline edition (geotechnical & slope suite)",
            "プロフェッショナル単科版（地盤・斜面スイート）"),
        "firm" => UiI18n.Pick(
            "事務所團隊共享版（浮動共享席次）",
            "Firm team edition (floating shared seats)",
            "事務所チーム共有版（フローティング共有席）"),
        "enterprise" or "advisor_10" or "corp" or "gov" or "enterprise_10" => UiI18n.Pick(
            "大型顧問／公部門資安治理版（十席浮動或離線）",
            "Enterprise / public-sector security governance edition (10 floating or offline seats)",
            "大規模コンサル・官公庁向けセキュリティガバナンス版（フローティングまたはオフライン 10 席）"),
        _ => UiI18n.Pick(
            "全功能旗艦版（全領域整合）",
            "Professional full edition (all disciplines integrated)",
            "全機能フラッグシップ版（全分野統合）"),
    };

    /// <summary>
    /// Sets the shared suppression flag and repaints the capsule if it already exists.
    /// </summary>
    public void SetUpdatePresentationSuppressed(bool suppressed)
    {
        UpdateCenter.IsPresentationModeSuppressed = suppressed;
        _updateCapsule?.RefreshCapsuleVisual();
    }

    /// <summary>
    /// Returns true if the shared flag is set. Otherwise it scans MainWindow by reflection for any
    /// bool property or field whose name contains "presentation", in any case, and returns true on
    /// the first one that is true.
    /// </summary>
    bool DetectPresentationModeActive()
    {
        if (UpdateCenter.IsPresentationModeSuppressed) return true;

        try
        {
            foreach (var pi in typeof(MainWindow).GetProperties(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                if (pi.PropertyType != typeof(bool)) continue;
                // This property name was already covered by the shared flag checked above.
                if (pi.Name == nameof(UpdateCenter.IsPresentationModeSuppressed)) continue;
                if (!pi.Name.Contains("Presentation", StringComparison.OrdinalIgnoreCase)) continue;
                // Indexed properties cannot be read without arguments, so they are skipped.
                if (pi.GetIndexParameters().Length != 0) continue;

                var acc = pi.GetMethod;
                // Static members are read with a null target and instance members with this
                // window.
                var instance = acc?.IsStatic == true ? null : (object?)this;
                var val = pi.GetValue(instance);
                if (val is true) return true;
            }

            foreach (var fi in typeof(MainWindow).GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
            {
                if (fi.FieldType != typeof(bool)) continue;
                if (!fi.Name.Contains("presentation", StringComparison.OrdinalIgnoreCase)) continue;

                var instance = fi.IsStatic ? null : (object?)this;
                var val = fi.GetValue(instance);
                if (val is true) return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Starts the update schedule and a worker that renews the license lease, checks the vault and
    /// sends the startup diagnostic.
    /// </summary>
    void StartAutoRenew()
    {
        // A closed channel gate also stops any running background schedule, not just this renewal.
        if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out _))
        {
            UpdateCenter.Shared.StopBackgroundSchedule();
            return;
        }

        // Snapshot, self-test and UX-test runs, including env-driven batch self-tests, start no
        // background network work.
        if (_snapshotDir is not null || _selftestDir is not null || _uxTestDir is not null
            || IsAnyBatchSelfTestRunning())
        {
            return;
        }

        UpdateCenter.Shared.StartBackgroundSchedule(null);
        Task.Run(async () =>
        {
            // The gate is checked again on the worker, since it may have closed after the check on
            // the calling thread.
            if (!NetGuard.TryEnterChannelGate(OutboundChannelKind.CloudLeaseActivationAndRenewal, out _)) return;

            try
            {
                // Only a literal JSON true counts as renewed; the vault version is trimmed, and a
                // blank or non-string value becomes null.
                using var doc = JsonDocument.Parse(Native.LicenseAutoRenew());
                var root = doc.RootElement;
                var renewed = root.TryGetProperty("renewed", out var r) && r.ValueKind == JsonValueKind.True;
                var remoteVault = root.TryGetProperty("remote_vault_version", out var v)
                                  && v.ValueKind == JsonValueKind.String
                                  && !string.IsNullOrWhiteSpace(v.GetString())
                    ? v.GetString()!.Trim()
                    : null;

                if (renewed)
                {
                    // RefreshLicense updates UI, so it is queued on the window's dispatcher
                    // instead of being called from the worker thread.
                    Dispatcher.BeginInvoke(new Action(() => RefreshLicense(false)));
                }

                // The vault check runs when a lease was renewed or the server reported a vault
                // version, and only if the background probe gate allows the update channel.
                if ((renewed || remoteVault is not null)
                    && NetGuard.TryPassBackgroundProbeGate(OutboundChannelKind.SoftwareUpdateCheck))
                {
                    var result = await UpdateCenter.Shared
                        .OnLeaseRenewedCheckVaultAsync(remoteVault, null, null, CancellationToken.None)
                        .ConfigureAwait(false);
                    if (result.VaultHotApplied)
                    {
                        Dispatcher.BeginInvoke(new Action(() => RefreshLicense(false)));
                    }
                }

                // Uses the server named in the renewal response, or a built-in default endpoint
                // when that value is missing or blank.
                var server = root.TryGetProperty("server", out var s)
                             && s.ValueKind == JsonValueKind.String
                             && !string.IsNullOrWhiteSpace(s.GetString())
                    ? s.GetString()!
                    : "https://ls.dalleren.example";
                // The telemetry manager decides whether the startup diagnostic is due; this call
                // only offers the chance.
                await PrivacyTelemetryManager.Shared
                    .TrySendStartupDiagnosticIfDueAsync(server, null, null)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or JsonException)
            {
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// A batch self-test counts as running when any one of the three environment variables is
    /// non-blank.
    /// </summary>
    static bool IsAnyBatchSelfTestRunning()
        => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HY_GEN2_ALL_SELFTEST"))
           || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HY_TACTICAL3D_SELFTEST"))
           || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HY_SEALED_PRIVACY_SELFTEST"));

    /// <summary>
    /// Attaches the title-bar controls, the Loaded handler and the ContextMenu class handler. The
    /// flag is set first, so later calls return at once.
    /// </summary>
    private void EnsureUpdateUiHooksAttached()
    {
        if (_updateHooksAttached)
        {
            return;
        }

        _updateHooksAttached = true;

        // Both controls go in at MoreToolsButton's index: the shield first, then the capsule at
        // the button's new index, giving the order shield, capsule, button.
        if (TopBar is { } wrap)
        {
            if (_sealedTitleShield is null)
            {
                _sealedTitleShield = new SealedModeTitleShield(
                    () => OpenSecurityWhitepaperDialog().ShowDialog());
                var anchorShield = MoreToolsButton is { } shieldAnchor ? wrap.Children.IndexOf(shieldAnchor) : -1;
                if (anchorShield >= 0) wrap.Children.Insert(anchorShield, _sealedTitleShield);
                else wrap.Children.Add(_sealedTitleShield);
            }

            if (_updateCapsule is null)
            {
                // The capsule receives DetectPresentationModeActive as a callback and can query
                // presentation mode on its own.
                _updateCapsule = new UpdateTitleCapsule(
                    UpdateCenter.Shared,
                    () => OpenUpdateCenterDialog().ShowDialog(),
                    DetectPresentationModeActive);
                var anchorIdx = MoreToolsButton is { } moreGap ? wrap.Children.IndexOf(moreGap) : -1;
                if (anchorIdx >= 0) wrap.Children.Insert(anchorIdx, _updateCapsule);
                else wrap.Children.Add(_updateCapsule);
            }
        }

        // Hardware tier sync runs on every Loaded, but the crash-consent prompt is checked only
        // once, and never in snapshot or test modes.
        Loaded += (_, _) =>
        {
            SyncSceneHardwareTierToTelemetry();
            if (_crashPromptCheckedOnLoad) return;
            _crashPromptCheckedOnLoad = true;
            if (_snapshotDir is null && _selftestDir is null && _uxTestDir is null
                && !IsAnyBatchSelfTestRunning())
            {
                OpenCrashConsentDialogIfPending(null)?.ShowDialog();
            }
        };

        if (!_moreToolsMenuHookRegistered)
        {
            _moreToolsMenuHookRegistered = true;
            // A class handler sees every ContextMenu in the process; OnAnyContextMenuOpened
            // filters for this window's more-tools menu.
            EventManager.RegisterClassHandler(
                typeof(ContextMenu),
                ContextMenu.OpenedEvent,
                new RoutedEventHandler(OnAnyContextMenuOpened));
        }
    }

    /// <summary>「更多工具」ContextMenu 開啟時注入版本更新與資安透明白皮書項目；
    /// 重複開啟時不重複注入，只更新既有項目的標題。</summary>
    private static void OnAnyContextMenuOpened(object sender, RoutedEventArgs e)
    {
        // Local functions rebuild the headers on each open, so a change of UI language shows up
        // the next time the menu opens.
        static string UpdateHeader() => UiI18n.Pick(
            "🔄 版本與離線更新（安全升級／十秒回退保險箱）…",
            "🔄 Versions & offline updates (secure upgrade / 10-second rollback vault)…",
            "🔄 バージョン・オフライン更新（安全な更新／10 秒ロールバック保管庫）…");
        static string WhitepaperHeader() => UiI18n.Pick(
            "🛡 資安零外連封閉模式與透明白皮書…",
            "🛡 Zero-egress sealed mode & transparency white paper…",
            "🛡 外部通信ゼロの閉域モードと透明性ホワイトペーパー…");

        // The chain of checks bails out unless the menu belongs to the MoreToolsButton of a
        // MainWindow.
        if (sender is not ContextMenu menu) return;
        if (menu.PlacementTarget is not FrameworkElement placement) return;
        if (Window.GetWindow(placement) is not MainWindow ownerWin) return;
        if (!ReferenceEquals(placement, ownerWin.MoreToolsButton)) return;

        var already = menu.Items.OfType<MenuItem>()
            .Where(mi => Equals(mi.Tag, "DalleRenUpdateMenuInjected"))
            .ToList();
        // The tag marks injected elements; a tagged separator alone is also taken as already
        // injected.
        if (already.Count > 0 || menu.Items.OfType<FrameworkElement>()
                .Any(fe => Equals(fe.Tag, "DalleRenUpdateMenuInjected")))
        {
            // The injected MenuItems are in the order update, then white paper, so index 0 and 1
            // map to those headers.
            if (already.Count >= 2)
            {
                already[0].Header = UpdateHeader();
                already[1].Header = WhitepaperHeader();
            }
            return;
        }

        // Appends a separator and the two items at the end of the menu's existing items.
        var sep = new Separator { Tag = "DalleRenUpdateMenuInjected" };
        var updateItem = new MenuItem
        {
            Header = UpdateHeader(),
            Tag = "DalleRenUpdateMenuInjected",
        };
        updateItem.Click += (_, _) => ownerWin.OpenUpdateCenterDialog().ShowDialog();

        var whitepaperItem = new MenuItem
        {
            Header = WhitepaperHeader(),
            Tag = "DalleRenUpdateMenuInjected",
        };
        whitepaperItem.Click += (_, _) => ownerWin.OpenSecurityWhitepaperDialog().ShowDialog();

        menu.Items.Add(sep);
        menu.Items.Add(updateItem);
        menu.Items.Add(whitepaperItem);
    }
}
