/*
 * Shows the licence state reported by the native core in the window's badge, tooltip and title,
 * and wires the licence and update dialogs so that a change re-reads that state and reruns an open
 * project. It also reports a graphics tier to the telemetry manager and offers a crash-report
 * consent dialog only when a draft is waiting. The rest drives the map's topology diagnostics:
 * EffectiveJson writes pending parameter edits into the working model, AnalyzeTopologyCore turns
 * that into network previews and diagnostic items, and RefreshMapDiagnostics caches the items in
 * _lastTopoDiags. The diagnostics button, its menu and FocusTopoDiagnostic all read that cache
 * together with the _mapDiagActive flag, so the cache only reflects current edits after
 * RefreshMapDiagnostics has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>Licence line shown in the badge and the title; empty until the first RefreshLicense.</summary>
    internal string LicenseText { get; private set; } = "";

    /// <summary>
    /// Items from the last RefreshMapDiagnostics run; starts empty so the badge and menu code can
    /// count it before any analysis has happened.
    /// </summary>
    private IReadOnlyList<TopoDiagItem> _lastTopoDiags = Array.Empty<TopoDiagItem>();

    /// <summary>
    /// The refresh flag is passed straight to the core. The shield and capsule visuals are redrawn
    /// even when the native library is missing, but the licence fields and labels are only
    /// rewritten after the status JSON parses.
    /// </summary>
    internal void RefreshLicense(bool refresh)
    {
        EnsureUpdateUiHooksAttached();
        _sealedTitleShield?.RefreshShieldVisual();
        _updateCapsule?.RefreshCapsuleVisual();
        string r;
        // A missing native library leaves Licensed, LicenseText, the badge and the title exactly
        // as they were.
        try { r = Native.LicenseStatus(refresh); }
        catch (DllNotFoundException) { return; }
        try
        {
            using var doc = JsonDocument.Parse(r);
            var o = doc.RootElement;
            // Missing or non-string properties read as empty text, so absent fields show up as
            // blanks instead of throwing.
            string S(JsonElement j, string k) => j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            Licensed = S(o, "status") == "licensed";
            // Publishing needs licensed status and a capabilities object whose
            // readonly_approved_db is the JSON literal true; a string "true", another type or a
            // missing object gives false.
            CanPublishApprovedLib = Licensed &&
                o.TryGetProperty("capabilities", out var caps) &&
                caps.ValueKind == JsonValueKind.Object &&
                caps.TryGetProperty("readonly_approved_db", out var cap) &&
                cap.ValueKind == JsonValueKind.True;
            TrialNote.Visibility = Licensed ? Visibility.Collapsed : Visibility.Visible;
            var version = S(o, "version");
            // The core's vault version only replaces the local one when it is strictly newer.
            var dbVersion = UpdateCenter.Shared.ReadLocalVaultVersionAndDate().VaultVersion;
            var coreVaultVersion = S(o, "vault_version");
            // An empty core value keeps the locally read version; otherwise the core value wins
            // only when CompareVersionStrings ranks it above the local one.
            if (coreVaultVersion.Length > 0 && UpdateCenter.CompareVersionStrings(coreVaultVersion, dbVersion) > 0)
            {
                dbVersion = coreVaultVersion;
            }
            // Licensed status without a "license" object falls to the trial texts below, so the
            // badge can read as trial while Licensed is true.
            if (Licensed && o.TryGetProperty("license", out var lic))
            {
                var tier = S(lic, "tier");
                var perpetual = lic.TryGetProperty("perpetual", out var pp) && pp.ValueKind == JsonValueKind.True;
                var maint = S(lic, "maintenance_until");
                var tierSuffix = TierShortName(tier)
                    + (perpetual ? UiI18n.Pick("・永久買斷", " · Perpetual", "・永久ライセンス") : "");
                LicenseText = UiI18n.Pick($"授權：{S(lic, "licensee")}（{tierSuffix}）",
                                          $"Licensed to: {S(lic, "licensee")} ({tierSuffix})",
                                          $"ライセンス：{S(lic, "licensee")}（{tierSuffix}）");
                // For perpetual licences an empty maintenance_until is shown as "not set"; the
                // expiry shown is the local lease, not the licence end.
                var validity = perpetual
                    ? UiI18n.Pick($"永久買斷（永不過期；免費更新維護至 {(maint.Length > 0 ? maint : "未設定")}，本機租約至 {S(lic, "expires")}）",
                                  $"Perpetual (never expires; free updates and maintenance until {(maint.Length > 0 ? maint : "not set")}; local lease until {S(lic, "expires")})",
                                  $"永久ライセンス（期限なし。無償の更新・保守は {(maint.Length > 0 ? maint : "未設定")} まで、本機リースは {S(lic, "expires")} まで）")
                    : UiI18n.Pick("有效至 " + S(lic, "expires"), "Valid until " + S(lic, "expires"), "有効期限 " + S(lic, "expires"));
                // The Chinese text uses licensee_line as received, while the English and Japanese
                // texts pass it through CoreLicenseText.Localize.
                LicenseBadge.ToolTip = UiI18n.Pick($"{S(o, "licensee_line")}｜方案：{TierFullName(tier)}｜{validity}｜參考資料庫：{dbVersion}。點選管理五階授權、同步雲端效期或開啟離線更新中心。",
                                                   $"{CoreLicenseText.Localize(S(o, "licensee_line"))} | Plan: {TierFullName(tier)} | {validity} | Reference database: {dbVersion}. Click to manage the license tier, sync cloud validity or open the offline update center.",
                                                   $"{CoreLicenseText.Localize(S(o, "licensee_line"))}｜プラン：{TierFullName(tier)}｜{validity}｜参照データベース：{dbVersion}。クリックでライセンス管理、クラウド有効期限の同期、オフライン更新センターを開きます。");
            }
            else
            {
                LicenseText = UiI18n.Pick("試用評估版", "Trial Evaluation", "評価版（試用）");
                LicenseBadge.ToolTip = UiI18n.Pick($"試用評估版（{S(o, "reason")}）｜參考資料庫：{dbVersion}：視窗內全領域計算與 3D 預覽完全開放；正式無浮水印匯出（docx／xlsx／dxf）請點選啟用或購買授權。",
                                                   $"Trial evaluation ({CoreLicenseText.Localize(S(o, "reason"))}) | Reference database: {dbVersion}. All in-app calculations and the 3D preview are fully available; click to activate or purchase a license for watermark-free official exports (docx / xlsx / dxf).",
                                                   $"評価版（{CoreLicenseText.Localize(S(o, "reason"))}）｜参照データベース：{dbVersion}。画面内の全分野計算と 3D プレビューはすべて利用できます。透かしなしの正式出力（docx／xlsx／dxf）にはライセンスの有効化または購入が必要です。");
            }
            // Badge and title both take LicenseText, so they always agree; version is empty when
            // the core omits it.
            LicenseBadge.Content = LicenseText;
            Title = UiI18n.Pick($"HyGeoWorks {version} 水利・水保・大地整合計算 — {LicenseText}",
                                $"HyGeoWorks {version} Hydraulics, Soil & Water Conservation and Geotechnical Design — {LicenseText}",
                                $"HyGeoWorks {version} 河川・砂防・地盤 統合計算 — {LicenseText}");
        }
        catch (JsonException) { }
    }

    internal LicenseDialog OpenLicenseDialog()
    {
        var dlg = new LicenseDialog { Owner = this };
        // After an install the status is re-read without forcing a refresh, and the calculation
        // reruns only when a project is open.
        dlg.Installed += () => { RefreshLicense(false); if (_projectPath is not null) RunAsync(null); };
        return dlg;
    }

    internal UpdateCenterDialog OpenUpdateCenterDialog()
    {
        var dlg = new UpdateCenterDialog() { Owner = this };
        // The update handler repeats the licence refresh and visual redraws, then reruns an open
        // project so results use the updated environment.
        dlg.EnvironmentUpdated += () =>
        {
            RefreshLicense(false);
            _sealedTitleShield?.RefreshShieldVisual();
            _updateCapsule?.RefreshCapsuleVisual();
            if (_projectPath is not null) RunAsync(null);
        };
        return dlg;
    }

    internal SecurityWhitepaperDialog OpenSecurityWhitepaperDialog()
        => new SecurityWhitepaperDialog { Owner = this };

    /// <summary>
    /// Prefers the scene's own tier detection; without a scene it falls back to WPF's
    /// RenderCapability.Tier and any exception is swallowed.
    /// </summary>
    internal void SyncSceneHardwareTierToTelemetry()
    {
        try
        {
            if (Scene is not null)
            {
                Scene.RefreshHardwareTierAndSyncTelemetry(PrivacyTelemetryManager.Shared);
                return;
            }

            // WPF keeps the rendering tier in the high word, so shifting by 16 gives 0, 1 or 2; 2
            // maps to StandardIntegrated, 1 to MobilePowerSave and 0 to NativeFallback.
            var tier = RenderCapability.Tier >> 16;
            var bucket = tier >= 2
                ? SandboxGraphicsTierKind.StandardIntegrated
                : tier == 1 ? SandboxGraphicsTierKind.MobilePowerSave : SandboxGraphicsTierKind.NativeFallback;
            PrivacyTelemetryManager.Shared.UpdateSandboxGraphicsMetrics(bucket, 56);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when the manager has no pending crash draft; otherwise the caller still has to
    /// show the returned dialog.
    /// </summary>
    internal CrashReportConsentDialog? OpenCrashConsentDialogIfPending(PrivacyTelemetryManager? managerOverride = null)
    {
        var manager = managerOverride ?? PrivacyTelemetryManager.Shared;
        if (!manager.HasPendingCrashDraft()) return null;
        return new CrashReportConsentDialog(manager) { Owner = this };
    }

    private void OnLicense(object sender, RoutedEventArgs e)
    {
        OpenLicenseDialog().ShowDialog();
    }

    // ---------------- Map diagnostics (topology troubleshooting) ----------------
    internal bool IsMapDiagnosticsActive => _mapDiagActive;

    internal IReadOnlyList<TopoDiagItem> CurrentTopoDiagnostics => _lastTopoDiags;

    /// <summary>Working model JSON with every pending parameter change applied; used by the topology diagnostics.</summary>
    internal JsonNode? EffectiveJson()
    {
        // Overrides are written into the node WorkingJson returns; with no working model there is
        // nothing to diagnose and null is returned.
        var root = WorkingJson();
        if (root is null) return null;
        foreach (var p in _allParams)
        {
            if (!p.IsChanged) continue; /* diagnostics only consider pending changes; unedited fields never override the original model */
            // A parameter that reports neither a value nor an unset request is skipped.
            var (val, unset) = p.Override();
            if (val is not null || unset) ApplyJsonOverride(root, p.Path, val, unset);
        }
        return root;
    }

    /// <summary>
    /// Walks a dotted path where numeric segments index arrays, e.g. "reaches.0.width" takes key
    /// reaches, element 0, then sets width. A numeric segment that is out of range or meets a
    /// non-array stops the write silently. A missing or scalar intermediate key is replaced by a
    /// new empty object when setting, but stops the walk when unsetting, so a removal never builds
    /// structure.
    /// </summary>
    private static void ApplyJsonOverride(JsonNode root, string path, JsonNode? val, bool unset)
    {
        var toks = path.Split('.');
        if (toks.Length == 0) return;
        JsonNode? cur = root;
        for (int i = 0; i < toks.Length - 1; i++)
        {
            var t = toks[i];
            if (int.TryParse(t, out var idx))
            {
                if (cur is not JsonArray arr || idx < 0 || idx >= arr.Count) return;
                cur = arr[idx];
                continue;
            }
            if (cur is not JsonObject obj) return;
            var nxt = obj[t];
            if (nxt is null || nxt is JsonValue)
            {
                if (unset) return;
                var fresh = new JsonObject();
                obj[t] = fresh;
                cur = fresh;
            }
            else cur = nxt;
        }
        var leaf = toks[^1];
        // A numeric leaf only indexes an existing array element; otherwise it falls through and is
        // treated as an object key.
        if (int.TryParse(leaf, out var i2) && cur is JsonArray arr2 && i2 >= 0 && i2 < arr2.Count)
        {
            if (unset || val is null) return;
            // DeepClone is needed because a JsonNode can have only one parent, and the override
            // value may be applied again on the next call.
            arr2[i2] = val.DeepClone();
            return;
        }
        if (cur is not JsonObject o) return;
        if (unset) o.Remove(leaf);
        else if (val is not null) o[leaf] = val.DeepClone();
    }

    /// <summary>
    /// The cache is updated even when Map is null; the badge and radar scan run after the map has
    /// received the new preview.
    /// </summary>
    internal IReadOnlyList<TopoDiagItem> RefreshMapDiagnostics(bool fitIfEmpty = false)
    {
        var (flows, lines, fillets, diffs, diags) = AnalyzeTopologyCore(EffectiveJson());
        _lastTopoDiags = diags;
        Map?.SetNetworkPreviewAndDiagnostics(flows, lines, fillets, diffs, diags, fitIfEmpty);
        UpdateMapDiagButtonBadge();
        EnsureRadarInitializedAndScheduleScan();
        return _lastTopoDiags;
    }

    internal void SetMapDiagnosticsActive(bool active, bool zoomFit = true)
    {
        // The flag is set before refreshing so the badge inside RefreshMapDiagnostics already
        // reflects the new state.
        _mapDiagActive = active;
        RefreshMapDiagnostics(fitIfEmpty: active && zoomFit);
        if (Map is not null)
        {
            Map.ShowDiagnostics = active;
            // Fit is applied after the markers are turned on, in addition to any fit the refresh
            // did for an empty view.
            if (active && zoomFit) Map.Fit();
        }
        UpdateMapDiagButtonBadge();
        UpdatePageEmpty(_primaryPage);
    }

    private void UpdateMapDiagButtonBadge()
    {
        if (MapDiagButton is null) return;
        // Every item that is not an error counts as a warning.
        int errors = _lastTopoDiags.Count(d => d.IsError), warnings = _lastTopoDiags.Count - errors;
        if (_lastTopoDiags.Count > 0)
        {
            MapDiagButton.Content = errors > 0 ? MapDiagText.ButtonErrors(errors, warnings) : MapDiagText.ButtonWarnings(warnings);
            MapDiagButton.Foreground = errors > 0 ? Theme.Danger : Theme.Warning;
            MapDiagButton.FontWeight = FontWeights.SemiBold;
            return;
        }
        // With no items the button shows the OK state only while diagnostics are active and the
        // map holds a network or preview; otherwise it returns to idle with the style's own
        // foreground.
        if (_mapDiagActive && ((Map?.HasPreviewNetwork ?? false) || (Map?.HasNetwork ?? false)))
        {
            MapDiagButton.Content = MapDiagText.ButtonOk;
            MapDiagButton.Foreground = Theme.Success;
            MapDiagButton.FontWeight = FontWeights.SemiBold;
            return;
        }
        MapDiagButton.Content = MapDiagText.ButtonIdle;
        MapDiagButton.ClearValue(Control.ForegroundProperty);
        MapDiagButton.FontWeight = FontWeights.Normal;
    }

    private void OnMapDiagClick(object sender, RoutedEventArgs e)
    {
        // Refreshing first makes the menu reflect the latest edits; activation refreshes once
        // more.
        RefreshMapDiagnostics(fitIfEmpty: true);
        if (!_mapDiagActive) SetMapDiagnosticsActive(true, zoomFit: true);
        var menu = new ContextMenu { PlacementTarget = MapDiagButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // No network and no items gives a single disabled notice; a network with no items gives
        // the all-passed notice; otherwise a header with counts and one entry per item.
        if (!(Map?.HasPreviewNetwork ?? false) && !(Map?.HasNetwork ?? false) && _lastTopoDiags.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = MapDiagText.MenuNoNetwork, IsEnabled = false });
        }
        else if (_lastTopoDiags.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = MapDiagText.MenuAllPassed, IsEnabled = false });
        }
        else
        {
            int errors = _lastTopoDiags.Count(d => d.IsError), warnings = _lastTopoDiags.Count - errors;
            menu.Items.Add(new MenuItem { Header = MapDiagText.MenuHeader(errors, warnings), IsEnabled = false, FontWeight = FontWeights.SemiBold });
            menu.Items.Add(new Separator());
            foreach (var d in _lastTopoDiags)
            {
                var captured = d;
                var item = new MenuItem { Header = $"{(d.IsError ? "⛔" : "⚠")} {d.Title} — {d.Detail}", ToolTip = MapDiagText.ParamPath(d.ElementPath) };
                item.Click += (_, _) => FocusTopoDiagnostic(captured);
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new Separator());
        var toggle = new MenuItem { Header = _mapDiagActive ? MapDiagText.HideMarkers : MapDiagText.ShowMarkers, IsCheckable = true, IsChecked = _mapDiagActive };
        // The toggle passes zoomFit false so switching markers never moves the view.
        toggle.Click += (_, _) => SetMapDiagnosticsActive(!_mapDiagActive, zoomFit: false);
        menu.Items.Add(toggle);
        menu.IsOpen = true;
    }

    /// <summary>Shows the plan, zooms to and highlights the diagnostic's locations, and selects the parameters
    /// of the element it points at.</summary>
    internal void FocusTopoDiagnostic(TopoDiagItem item)
    {
        // Activation skips zoom-fit because the view is zoomed to this item below, and page 2 is
        // shown unless it is already primary or visible in a split.
        if (!_mapDiagActive) SetMapDiagnosticsActive(true, zoomFit: false);
        if (_primaryPage != 2 && !IsPageVisibleInSplit(2)) ShowPage(2);
        if (Map is not null && item.Locations.Length > 0)
        {
            // The box starts as a zero-size rect at the first point and grows by Union; points
            // (1,5) and (4,2) give Left 1, Top 2, Right 4, Bottom 5, and a single point gives a
            // zero-size box.
            var bounds = new Rect(item.Locations[0], new Size(0, 0));
            foreach (var q in item.Locations.Skip(1)) bounds.Union(q);
            Map.ZoomToDiagnostic(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom, false, item.Title);
            Map.SetHighlight([(item.Locations, false)], item.Title);
        }
        // An exact path match is tried first, then any parameter below the element; appending "."
        // keeps "a.1" from matching "a.10".
        var target = _allParams.FirstOrDefault(p => p.Path == item.ElementPath)
                  ?? _allParams.FirstOrDefault(p => p.Path.StartsWith(item.ElementPath + ".", StringComparison.Ordinal));
        if (target is not null)
            SelectPrefix(item.ElementPath, ElementLabel(item.ElementPath, item.Title),
                item.Locations.Length == 0 ? null : new List<(Point[], bool)> { (item.Locations, false) }, "拓樸診斷");
        // The status line is set even when no parameter matched and nothing was selected.
        SetStatus(MapDiagText.FocusStatus(item.IsError, item.Title, item.Detail), item.IsError ? Theme.Danger : Theme.Warning);
    }
}
