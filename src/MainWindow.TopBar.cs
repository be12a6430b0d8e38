/*
 * Builds the window's top bar: drop-down menus for opening, saving, split/float views and tools,
 * plus width-based hiding of secondary buttons. Each menu is a new ContextMenu assembled on every
 * click, so enabled states, check marks and headers reflect the editor, results and settings at
 * that moment. The same code also keeps autosave and default-basemap settings in sync with the
 * controls and persisted settings, and picks a context-help topic from the current page or
 * modeling step. It colours the modeling-step buttons from parameter errors, check verdicts and
 * how current the last run is. Labels come from UiI18n.Pick with Chinese, English and Japanese
 * variants.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace HydroStudio;

public partial class MainWindow : Window
{
    // TopBar 次要項目於窄寬下隱藏。
    internal void UpdateTopBarOverflowLayout()
    {
        // Returns early while MoreToolsButton is still null, so calls made before the named
        // controls exist do nothing.
        if (MoreToolsButton == null) return;
        // ActualWidth is 0 until the first layout pass, so the declared Width stands in for it
        // then.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        // Below 1260 the preference buttons collapse; for example, a width of 1200 hides them and
        // 1300 shows them again.
        bool hide = w < 1260d;
        SetTopBtnVisible(PaletteButton, !hide);
        SetTopBtnVisible(UnitSystemButton, !hide);
        SetTopBtnVisible(TopDividerPrefs, !hide);
        // The scratchpad button has its own visibility rules, so it is refreshed here rather than
        // simply toggled with the others.
        UpdateTopScratchpadButtonVisibility();
    }

    static void SetTopBtnVisible(UIElement? el, bool visible)
    {
        // Collapsed rather than Hidden, so the hidden buttons give their space back to the rest of
        // the bar.
        if (el != null) el.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnFileOpenMenuClick(object sender, RoutedEventArgs e)
    {
        // The menu anchors below the clicked element and falls back to FileOpenMenuButton when the
        // sender is not a UIElement.
        var menu = new ContextMenu
        {
            PlacementTarget = sender as UIElement ?? FileOpenMenuButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        // AddTopMenuItem is a local function declared at the end of this method that appends to
        // this menu, so these calls fill the menu in order.
        AddTopMenuItem(UiI18n.Pick("📄 新專案…", "📄 New Project...", "📄 新規作成..."), OnNewProject, "Ctrl+N");
        AddTopMenuItem(UiI18n.Pick("📂 開啟專案檔 (.toml)…", "📂 Open Project (.toml)...", "📂 プロジェクトを開く..."), OnOpen);

        var recentRoot = new MenuItem { Header = UiI18n.Pick("🕘 最近開啟的專案", "🕘 Recent Projects", "🕘 最近開いたプロジェクト") };
        // Keeps only recent paths that still exist on disk, at most ToolsPage entries, in the
        // order LoadRecent returns them.
        var recentList = LoadRecent().Where(File.Exists).Take(ToolsPage).ToList();
        if (recentList.Count == 0)
        {
            // A disabled placeholder entry keeps the submenu openable and readable when every
            // stored path is gone.
            recentRoot.Items.Add(new MenuItem { Header = UiI18n.Pick("（尚無最近專案）", "(No recent projects)", "（データなし）"), IsEnabled = false });
        }
        else
        {
            foreach (var path in recentList)
            {
                // Header is the file name followed by its folder in full-width parentheses; the
                // path itself is kept in Tag for OnOpenRecent.
                var header = Path.GetFileName(path) + "\u3000（" + (Path.GetDirectoryName(path) ?? "") + "）";
                var mi = new MenuItem { Header = header, Tag = path };
                mi.Click += OnOpenRecent;
                recentRoot.Items.Add(mi);
            }
        }
        menu.Items.Add(recentRoot);
        menu.Items.Add(new Separator());

        AddTopMenuItem(UiI18n.Pick("📚 瀏覽範例與快速入門目錄…", "📚 Example Project Catalog...", "📚 サンプルカタログを開く..."), OnOpenExampleCatalog);
        menu.IsOpen = true;

        void AddTopMenuItem(string header, RoutedEventHandler handler, string? inputGesture = null)
        {
            var entry = new MenuItem { Header = header };
            if (!string.IsNullOrEmpty(inputGesture)) entry.InputGestureText = inputGesture;
            entry.Click += handler;
            menu.Items.Add(entry);
        }
    }

    void OnFileSaveMenuClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = sender as UIElement ?? FileSaveMenuButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        // Mirrors SaveButton's enabled state, and only uses "editor has non-blank text" when
        // SaveButton does not exist.
        bool canSave = SaveButton?.IsEnabled ?? !string.IsNullOrWhiteSpace(Editor?.Text);

        // Save and Save As share the same enabled flag, so both are greyed out together.
        var saveMi = new MenuItem
        {
            Header = UiI18n.Pick("💾 儲存變更", "💾 Save Changes", "💾 上書き保存"),
            InputGestureText = "Ctrl+S",
            IsEnabled = canSave
        };
        saveMi.Click += OnSave;
        menu.Items.Add(saveMi);

        var saveAsMi = new MenuItem
        {
            Header = UiI18n.Pick("📑 另存新檔…", "📑 Save Project As...", "📑 名前を付けて保存..."),
            InputGestureText = "Ctrl+Shift+S",
            IsEnabled = canSave
        };
        saveAsMi.Click += OnSaveAs;
        menu.Items.Add(saveAsMi);
        menu.IsOpen = true;
    }

    // 分欄／拆窗
    void OnWorkspaceViewMenuClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = sender as UIElement ?? WorkspaceViewMenuButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        // The header shows the action the click will perform: it offers single-pane view while
        // split view is active and dual view otherwise.
        var splitMi = new MenuItem
        {
            Header = IsSplitViewActive ? UiI18n.Pick("◫ 切回單欄檢視", "◫ Single Pane View", "◫ シングル表示へ切替") : UiI18n.Pick("◫ 雙欄並排檢視（左右對照圖面與計算書）", "◫ Dual Split View", "◫ スプリット並立表示")
        };
        splitMi.Click += OnSplitViewToggle;
        menu.Items.Add(splitMi);

        // Likewise, this reads "dock" while a detached window is open and "float" when none is.
        var detachMi = new MenuItem
        {
            Header = IsDetachedWindowOpen ? UiI18n.Pick("📌 歸位雙螢幕浮動視窗", "📌 Dock Detached Window", "📌 別ウインドウを結合") : UiI18n.Pick("❐ 拆出雙螢幕獨立視窗", "❐ Float View to Second Monitor", "❐ 別モニターへ分離表示")
        };
        detachMi.Click += OnDetachViewToggle;
        menu.Items.Add(detachMi);
        menu.IsOpen = true;
    }

    void OnMoreToolsClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = sender as UIElement ?? MoreToolsButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        // Most project-dependent entries are enabled only when the editor holds non-blank text.
        bool hasEnv = !string.IsNullOrWhiteSpace(Editor?.Text);

        // Declared ahead of the local function AddQaMenuItem, which captures it, and assigned
        // before the first call to that function.
        MenuItem qaMenu;

        // 1. 品管交接 (QA & Handover) 子選單
        qaMenu = new MenuItem { Header = UiI18n.Pick("✅ 品管與交接", "✅ QA & Handover", "✅ 品質管理と引継ぎ") };
        AddQaMenuItem(UiI18n.Pick("參數簽證確認與品管批註…", "Parameter Sign-off & QC Notes…", "パラメータ確認と品質指摘…"), OnSignoffDialog, isEnabled: hasEnv);
        AddQaMenuItem(UiI18n.Pick("送審版本樹…", "Submission Version Tree…", "提出版ツリー…"), OnSnapshotDialog, isEnabled: hasEnv);
        AddQaMenuItem(UiI18n.Pick("調參教練（個人法則庫）…", "Tuning Coach (Personal Rule Pack)…", "調整コーチ（個人ルール集）…"), OnRuleCoach, isEnabled: hasEnv);
        // The rule-pack loader stays enabled even with no project open.
        AddQaMenuItem(RuleCoachText.LoadButton, (_, _) => OpenRulePackCoach(), isEnabled: true);
        AddQaMenuItem(UiI18n.Pick("自訂工程資料庫（選用即固化）…", "Custom Engineering Libraries (pick and freeze)…", "ユーザー定義データベース（選択時固定）…"), OnCustomLibDialog, isEnabled: hasEnv);
        AddQaMenuItem(UiI18n.Pick("產出軟體品質驗證報告…", "Generate Software Verification Report…", "ソフトウェア検証報告書の出力…"), OnVerifyBenchmarksReport, isEnabled: true);
        AddQaMenuItem(UiI18n.Pick("現勘照片定位表…", "Site Photo Location Table…", "現地写真位置表…"), OnPhotoTable, isEnabled: true);
        // While NetGuard.Sealed is set, a disabled, informational entry is appended to the QA
        // submenu.
        if (NetGuard.Sealed)
        {
            qaMenu.Items.Add(new MenuItem
            {
                Header = UiI18n.Pick("🔒 封閉模式已啟用（零外連）", "🔒 Sealed mode on (no outbound connections)", "🔒 封鎖モード有効（外部接続なし）"),
                IsEnabled = false
            });
        }
        menu.Items.Add(qaMenu);
        menu.Items.Add(new Separator());

        // 2. 畫面與顯示語言 (Theme & Language)
        AddTopMenuItem(
            DarkTheme ? UiI18n.Pick("☀ 切換為淺色主題", "☀ Switch to Light Theme", "☀ ライトテーマへ切替") : UiI18n.Pick("🌙 切換為深色護眼主題", "🌙 Switch to Dark Theme", "🌙 ダークテーマへ切替"),
            OnThemeToggle);

        var langMenu = new MenuItem { Header = UiI18n.Pick("🌐 介面顯示語言 (Language)", "🌐 Display Language", "🌐 表示言語の切替") };
        // Each language entry is checked when UiI18n.CurrentLanguage matches its code ignoring
        // case, so at most one entry is checked.
        foreach (var (code, label) in new[] { ("zh-TW", HelpUiText.LanguageZh), ("en", "English"), ("ja", HelpUiText.LanguageJa) })
        {
            var item = new MenuItem
            {
                Header = label,
                IsCheckable = true,
                IsChecked = string.Equals(UiI18n.CurrentLanguage, code, StringComparison.OrdinalIgnoreCase)
            };
            // The lambda captures the loop's own deconstructed code, so each item sets its own
            // language.
            item.Click += (_, _) => SetUiLanguage(code);
            langMenu.Items.Add(item);
        }
        menu.Items.Add(langMenu);

        // 介面縮放
        var zoomMenu = new MenuItem { Header = UiI18n.Pick($"🔎 介面縮放比例（目前 {(int)Math.Round(UiZoomScale * 100)}%）", $"🔎 UI Zoom ({(int)Math.Round(UiZoomScale * 100)}%)", $"🔎 表示倍率（現在 {(int)Math.Round(UiZoomScale * 100)}%）") };
        foreach (var pct in new[] { 90, 100, 110, 125, 140, 150, 175, 200 })
        {
            double scale = pct / 100.0;
            var item = new MenuItem
            {
                Header = $"{pct}%",
                IsCheckable = true,
                IsChecked = Math.Abs(UiZoomScale - scale) < 0.01
            };
            // The chosen zoom is applied and persisted with save: true.
            item.Click += (_, _) => SetUiZoom(scale, save: true);
            zoomMenu.Items.Add(item);
        }
        menu.Items.Add(zoomMenu);

        // 顯示與輸入單位制
        var unitsMenu = new MenuItem { Header = UiI18n.Pick("📏 顯示與輸入單位制", "📏 Display Unit System", "📏 表示・入力単位系") };
        // UnitSystemChoices supplies id, label and tooltip; the current system is matched by id
        // ignoring case.
        foreach (var (id, label, tip) in UnitSystemChoices)
        {
            var item = new MenuItem
            {
                Header = label,
                ToolTip = tip,
                IsCheckable = true,
                IsChecked = string.Equals(UiUnits.CurrentSystem, id, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) => SetDisplayUnitSystem(id);
            unitsMenu.Items.Add(item);
        }
        menu.Items.Add(unitsMenu);

        // 偏好設定
        AddTopMenuItem(UiI18n.Pick("⚙ 偏好設定…", "⚙ Preferences...", "⚙ 環境設定を開く..."), OnOpenPreferences);

        menu.Items.Add(new Separator());

        // 3. 工具箱與說明 (Tools & Help)
        AddTopMenuItem(UiI18n.Pick("⚠️ 簽證前預設值／佔位值檢核清單…", "⚠️ Pre-Signoff Placeholder Checklist...", "⚠️ 署名出力前・初期設定チェックリスト..."), OnReviewPlaceholdersMenuClick, isEnabled: hasEnv);
        // This ResultsContextMenu receives the menu, this window and the QA submenu; the next two
        // entries use its handlers.
        var results = new ResultsContextMenu { cm = menu, owner = this, qaMenu = qaMenu };
        AddTopMenuItem(HelpUiText.MenuChangeCompare, results.OnCompareChanges);
        AddTopMenuItem(HelpUiText.MenuRaftPump, results.OnRaftPumpWizard);
        // Enabled either by editor text or by an existing _envelope, so a loaded envelope still
        // allows export when the editor is empty.
        AddTopMenuItem(UiI18n.Pick("🌐 匯出免安裝 3D 互動展示檔 (.html)…", "🌐 Export Standalone 3D Showcase (.html)...", "🌐 3D インタラクティブ展示 (.html) 出力..."), OnExportInteractive3dHtml, isEnabled: hasEnv || _envelope != null);
        // Needs either run results or a raw report markdown string.
        AddTopMenuItem(UiI18n.Pick("📑 匯出內部採購呈核評估簡報包…", "📑 Export Procurement Approval Brief Pack...", "📑 導入稟議パッケージ出力..."), OnExportProcurementPackage, isEnabled: _results.HasValue || !string.IsNullOrWhiteSpace(_rawReportMarkdown));

        menu.Items.Add(new Separator());
        AddTopMenuItem(UiI18n.Pick("🔍 全域快速跳轉與搜尋…", "🔍 Quick Jump & Command Palette...", "🔍 クイックジャンプ移動..."), OnCommandPalette, isEnabled: true, inputGesture: "Ctrl+K");
        AddTopMenuItem(UiI18n.Pick("❓ 脈絡工程說明與法規指引…", "❓ Context Engineering Help...", "❓ 技術基準・操作ヘルプ..."), OnHelp, isEnabled: true, inputGesture: "F1");
        AddTopMenuItem(UiI18n.Pick("🔑 關於 HyGeoWorks 與授權管理…", "🔑 About HyGeoWorks & License...", "🔑 バージョン情報・ライセンス..."), OnLicense);

        menu.IsOpen = true;

        // Unlike the open-menu helper, this local version also takes an enabled flag.
        void AddTopMenuItem(string header, RoutedEventHandler handler, bool isEnabled = true, string? inputGesture = null)
        {
            var mi = new MenuItem { Header = header, IsEnabled = isEnabled };
            if (!string.IsNullOrEmpty(inputGesture)) mi.InputGestureText = inputGesture;
            mi.Click += handler;
            menu.Items.Add(mi);
        }

        // Appends to qaMenu rather than the top menu.
        void AddQaMenuItem(string header, RoutedEventHandler handler, bool isEnabled)
        {
            var mi = new MenuItem { Header = header, IsEnabled = isEnabled };
            mi.Click += handler;
            qaMenu.Items.Add(mi);
        }
    }

    void OnReviewPlaceholdersMenuClick(object sender, RoutedEventArgs e)
    {
        // When nothing is pending, only a success status is shown and no dialog opens.
        var pending = ScanUnconfirmedPlaceholders();
        if (pending.Count == 0)
        {
            SetStatus(UiI18n.Pick("✓ 全案未偵測到未確認之合成佔位值或未標註試驗確認之預設參數，可安心執行簽證匯出。", "✓ No unconfirmed placeholder or default parameters detected in the current project.", "✓ 未確認の仮置き値・初期値パラメータは検出されませんでした。"), Theme.Success);
            return;
        }
        // Otherwise it reuses the pre-export confirmation flow with a review label; its return
        // value is not used here.
        EnsurePlaceholdersConfirmedBeforeExport(UiI18n.Pick("簽證前預設值人工檢視", "pre-certification placeholder review", "仮置き値の事前確認"));
    }

    /// <summary>
    /// Zero or negative disables autosave; positive values are clamped to 10–600 seconds, so 5
    /// becomes 10 and 900 becomes 600.
    /// </summary>
    internal void ApplyAutosaveIntervalSeconds(int seconds, bool save = true)
    {
        if (seconds <= 0)
        {
            // The stored interval is 0 in this branch, and with save set that 0 is what gets
            // written.
            _autosaveIntervalSeconds = 0;
            _autosaveTimer.Stop();
        }
        else
        {
            int clamped = Math.Clamp(seconds, 10, 600);
            _autosaveIntervalSeconds = clamped;
            _autosaveTimer.Interval = TimeSpan.FromSeconds(clamped);
            // The timer starts only when no UX-test, self-test or snapshot directory is set and it
            // is not already running; an already running timer keeps going with the new Interval.
            if (_uxTestDir is null && _selftestDir is null && _snapshotDir is null && !_autosaveTimer.IsEnabled) _autosaveTimer.Start();
        }
        // The setting is written with invariant culture, so it always uses plain digits.
        if (save) SaveSetting("autosave_sec", _autosaveIntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal string GetDefaultBasemapKey()
    {
        // The combo box wins when it exists and has a selection; index 0 and any unlisted index
        // map to an empty key.
        if (BasemapBox != null && BasemapBox.SelectedIndex >= 0)
        {
            return BasemapBox.SelectedIndex switch
            {
                1 => "EMAP3826",
                2 => "PHOTO3826",
                3 => "osm",
                4 => "custom",
                _ => ""
            };
        }
        // With no box or no selection (index -1), this falls back to the saved "basemap" setting,
        // and returns empty when that setting is missing or not a string.
        var v = LoadSettings()["basemap"] as System.Text.Json.Nodes.JsonValue;
        return v != null && v.TryGetValue<string>(out var s) ? s : "";
    }

    internal void ApplyDefaultBasemapKey(string layerKey, bool save = true)
    {
        // "custom" selects index 4, matching the getter. Any unknown key selects index 0.
        int idx = layerKey switch
        {
            "EMAP3826" => 1,
            "PHOTO3826" => 2,
            "osm" => 3,
            "custom" => 4,
            _ => 0
        };
        // The saved value is the raw key even when it is unknown, so a later read of the settings
        // fallback can return a key the box shows as index 0.
        if (BasemapBox != null)
        {
            BasemapBox.SelectedIndex = idx;
        }
        // A null key is saved as an empty string.
        if (save) SaveSetting("basemap", layerKey ?? "");
    }

    string ResolveCurrentHelpTopicKey()
    {
        // Checked in order, so if ToolsPage equals one of the numbered pages below, "toolbox"
        // takes precedence.
        if (_primaryPage == ToolsPage) return "toolbox";
        if (_primaryPage == 7) return "report";
        if (_primaryPage == 3) return "slope_geotech";
        if (_primaryPage == 2) return "site_flood2d";
        if (_primaryPage == 1) return "hydrology_outflow";
        if (_primaryPage == 5 || _primaryPage == 6) return "scenario_checks";
        if (_primaryPage == 8) return "toml_editor";

        // Pages not listed above, such as 0 and 4, fall back to the current modeling step; "drain"
        // shares the hydrology topic, and unknown steps get the overview.
        return _activeModelingStep switch
        {
            "site" => "site_flood2d",
            "hydrology" => "hydrology_outflow",
            "drain" => "hydrology_outflow",
            "slope" => "slope_geotech",
            "scenario" => "scenario_checks",
            _ => "workflow_overview"
        };
    }

    internal ContextHelpDialog CreateContextHelpDialog(string? topicKey = null)
    {
        // An explicit topic key overrides the one derived from the current page.
        return new ContextHelpDialog(topicKey ?? ResolveCurrentHelpTopicKey())
        {
            Owner = this
        };
    }

    void OnHelp(object sender, RoutedEventArgs e)
    {
        var dlg = CreateContextHelpDialog();
        dlg.ShowDialog();
    }

    internal ExampleCatalogDialog CreateExampleCatalogDialog()
    {
        return new ExampleCatalogDialog
        {
            Owner = this
        };
    }

    void OnOpenExampleCatalog(object sender, RoutedEventArgs e)
    {
        var dlg = CreateExampleCatalogDialog();
        // Stops if the dialog is cancelled or no example path was selected.
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SelectedRelativePath)) return;

        // Asks before discarding the current project; declining leaves everything unchanged.
        if (!ConfirmDiscard(UiI18n.Pick("開啟範例專案", "Open Example Project", "サンプルを開く"))) return;

        if (OpenExample(dlg.SelectedRelativePath))
        {
            if (dlg.RunImmediately)
            {
                int targetPage = dlg.TargetPageAfterRun;
                // Fire-and-forget: the handler returns at once while the run continues on the
                // dispatcher.
                _ = OpenCatalogExampleAndRunAsync(targetPage);
            }
            else
            {
                // Without an immediate run, page 0 is shown.
                ShowPage(0);
            }
        }
    }

    async Task OpenCatalogExampleAndRunAsync(int targetPage)
    {
        await RunAsync(null);
        // Switches page only when the run produced results and the requested index is inside
        // Pages; otherwise the current page stays.
        if (_results.HasValue && targetPage >= 0 && targetPage < Pages.Length)
        {
            ShowPage(targetPage);
        }
    }

    internal PreferencesDialog CreatePreferencesDialog()
    {
        return new PreferencesDialog(this)
        {
            Owner = this
        };
    }

    void OnOpenPreferences(object sender, RoutedEventArgs e)
    {
        var dlg = CreatePreferencesDialog();
        dlg.ShowDialog();
    }

    internal void RefreshModelingStepStatuses()
    {
        // StepSiteTerrain serves as a readiness check for the stepper controls.
        if (StepSiteTerrain == null) return;

        // Each brush comes from the theme resources, with a fixed colour as fallback when the key
        // is missing.
        var idleBrush = TryFindResource("StepperIdle") as Brush ?? new SolidColorBrush(Color.FromRgb(91, 120, 150));
        var pendingBrush = TryFindResource("StepperPending") as Brush ?? new SolidColorBrush(Color.FromRgb(255, 183, 77));
        var passBrush = TryFindResource("StepperPass") as Brush ?? new SolidColorBrush(Color.FromRgb(74, 222, 128));
        var errorBrush = TryFindResource("StepperError") as Brush ?? new SolidColorBrush(Color.FromRgb(255, 107, 107));

        // With no editor text and no parsed parameters, every step is set to idle with a "no
        // project" tip.
        if (string.IsNullOrWhiteSpace(Editor?.Text) && _allParams.Count == 0)
        {
            foreach (var btn in ModelingStepButtons)
            {
                if (btn != null)
                {
                    ModelingStepperProps.SetStatusBrush(btn, idleBrush);
                    ModelingStepperProps.SetStatusTip(btn, HelpUiText.NoProjectOpen);
                }
            }
            return;
        }

        // A run counts as current only when results exist, their revision matches the input
        // revision and the last run did not fail.
        bool isRunCurrent = _results.HasValue && _resultRevision == _inputRevision && !_lastRunFailed;
        var stepButtons = ModelingStepButtons;

        foreach (var btn in stepButtons)
        {
            var stepKey = (btn as FrameworkElement)?.Tag as string;
            // Buttons without a string Tag are skipped and keep whatever status they had.
            if (stepKey == null) continue;

            var stepParams = _allParams.Where(p => IsPathInStep(stepKey, p.Path)).ToList();
            var stepChecks = _checks.Where(c => IsGroupInStep(stepKey, c.Group)).ToList();

            // A required number parameter with no number counts as an input error along with
            // explicit input errors.
            int inputErrors = stepParams.Count(p => p.HasInputError || (p.Required && p.Kind == ParamKind.Number && !p.HasNumber));
            // NG verdicts count only when results exist, so stale checks before any run do not
            // mark errors.
            int failedChecks = _results.HasValue ? stepChecks.Count(c => c.Verdict == "NG") : 0;

            // A schema error marks only the "site" step.
            bool hasErrors = inputErrors > 0 || failedChecks > 0 || (_schemaError is not null && stepKey == "site");
            if (hasErrors)
            {
                ModelingStepperProps.SetStatusBrush(btn, errorBrush);
                // The reason follows the order input errors, then failed checks, then schema: a
                // step with 2 input errors and 1 NG check reports the input errors.
                string reason = inputErrors > 0 ? HelpUiText.ReasonInputErrors(inputErrors)
                    : failedChecks > 0 ? HelpUiText.ReasonFailingChecks(failedChecks)
                    : HelpUiText.ReasonSchemaError;
                ModelingStepperProps.SetStatusTip(btn, HelpUiText.StatusNeedsAction(reason));
            }
            else
            {
                bool configured = stepParams.Any(p => p.InFile || p.IsChanged) || stepChecks.Count > 0;
                // "site" and "scenario" always count as configured, so they never show "not used".
                if (!configured && stepKey is "site" or "scenario") configured = true;
                if (!configured)
                {
                    ModelingStepperProps.SetStatusBrush(btn, idleBrush);
                    ModelingStepperProps.SetStatusTip(btn, HelpUiText.StatusNotUsed);
                    continue;
                }

                // Pending when the run is not current or any step parameter is pending; the tip
                // separates "never run" from "stale".
                bool pending = !isRunCurrent || stepParams.Any(p => p.IsPending);
                if (pending)
                {
                    ModelingStepperProps.SetStatusBrush(btn, pendingBrush);
                    ModelingStepperProps.SetStatusTip(btn, !_results.HasValue ? HelpUiText.StatusAwaitRun : HelpUiText.StatusStale);
                }
                else
                {
                    ModelingStepperProps.SetStatusBrush(btn, passBrush);
                    // Passed steps report their check count, or a ready tip when they have none.
                    ModelingStepperProps.SetStatusTip(btn, stepChecks.Count > 0 ? HelpUiText.StatusPassed(stepChecks.Count) : HelpUiText.StatusReady);
                }
            }
        }
    }

    internal void SyncTopBarGroupLabels()
    {
        // Each label is set only when its button exists, so this can run before every control is
        // present.
        if (FileOpenMenuButton != null) FileOpenMenuButton.Content = UiI18n.Pick("📂 開啟與範例 ▾", "📂 Open & Examples ▾", "📂 開く／サンプル ▾");
        if (FileSaveMenuButton != null) FileSaveMenuButton.Content = UiI18n.Pick("💾 儲存 ▾", "💾 Save ▾", "💾 保存 ▾");
        if (WorkspaceViewMenuButton != null) WorkspaceViewMenuButton.Content = UiI18n.Pick("◫ 並排／拆窗 ▾", "◫ Split / Float ▾", "◫ 並立／ウインドウ ▾");
        if (ExportButton != null) ExportButton.Content = UiI18n.Pick("📤 輸出簽證報告", "📤 Export Report", "📤 報告書出力");
        if (MoreToolsButton != null) MoreToolsButton.Content = UiI18n.Pick("⚙ 外觀與偏好 ▾", "⚙ Appearance & Prefs ▾", "⚙ 表示とオプション ▾");
        // Also refreshes the step statuses and the library-update badge after the labels are set.
        RefreshModelingStepStatuses();
        RenderLibUpdateBadge();
    }

    /// <summary>
    /// Every resize re-evaluates the 1260 width threshold.
    /// </summary>
    private void OnTopBarSizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => UpdateTopBarOverflowLayout();
}
