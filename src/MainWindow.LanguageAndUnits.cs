/*
 * Builds the rule coach window and the language and unit-system menus, applies language and unit
 * switches across the main window, and restores those choices at startup. The rule coach passes
 * the numeric parameters, the project location and the current tool code to RuleCoach, then shows
 * the returned rules in a list that an agency combo box can narrow. SetUiLanguage and
 * SetDisplayUnitSystem each normalize their input, update the shared UiI18n or UiUnits state,
 * notify every parameter so it re-renders, and save the choice unless told not to. At startup,
 * LoadLocalizationAndZoomSettings replays the saved zoom, autosave, unit and language values with
 * save: false, so replaying them does not write them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;
using TextBox = System.Windows.Controls.TextBox;

namespace HydroStudio;

/// <summary>WPF 主視窗。</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the "project.location" node from the working JSON. A missing node gives an empty
    /// string instead of null, so callers can pass the result straight on.
    /// </summary>
    internal string ProjectLocation() =>
        NodeAt(WorkingJson(), "project.location")?.GetValue<string>() ?? "";

    /// <summary>
    /// Takes a snapshot of the numeric parameters that currently hold a value, as (path, label,
    /// value) tuples. Numeric parameters whose Number is null are left out, so the rule coach never
    /// sees an empty value.
    /// </summary>
    private List<(string Path, string Label, double Value)> CoachNumbers() =>
        _allParams.Where(p => p.Kind == ParamKind.Number && p.Number != null)
                  .Select(p => (p.Path, p.Label, p.Number.Value)).ToList();

    /// <summary>
    /// Opens a modeless rule coach window owned by the main window. The button bar and the header
    /// are docked to the top, and the list is added last without a dock, so it fills the remaining
    /// space. The local functions below share the header, the list and the agency box through
    /// closures.
    /// </summary>
    private void OnRuleCoach(object sender, RoutedEventArgs e)
    {
        var win = new Window
        {
            Title = RuleCoachText.WindowTitle, Owner = this, Width = 980, Height = 640,
            MinWidth = 720, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Resource references rather than fixed brushes let the window pick up the Bg and Ink
        // brushes again if the theme resources change while it is open.
        win.SetResourceReference(BackgroundProperty, "Bg");
        win.SetResourceReference(ForegroundProperty, "Ink");
        var root = new DockPanel { Margin = new Thickness(12) };
        win.Content = root;

        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);

        var head = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var list = new ListView();
        var gv = new GridView();
        // Each column gets a header, the name of a property on the rule items and a width. The
        // topic column reuses the model tree height constant as its width.
        gv.Columns.Add(ClosingMessageColumn(RuleCoachText.ColKind, "KindLabel", 80));
        gv.Columns.Add(ClosingMessageColumn(RuleCoachText.ColTopic, "Title", DefaultModelTreeHeight));
        gv.Columns.Add(ClosingMessageColumn(RuleCoachText.ColSubject, "Subject", 300));
        gv.Columns.Add(ClosingMessageColumn(RuleCoachText.ColAdvice, "Body", 400));
        list.View = gv;
        root.Children.Add(list);

        // AnyAgency is the first entry in the agency list. Selecting it, or leaving the box blank,
        // means no agency filter is applied.
        var AnyAgency = RuleCoachText.AnyAgency;
        var agencyBox = new ComboBox { IsEditable = true, MinWidth = 240, Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, ToolTip = RuleCoachText.AgencyTip,
            ItemsSource = new[] { AnyAgency }.Concat(RuleCoach.AgencyNames()).ToList() };
        // Guards against re-entry: ApplyAgencyFilter writes agencyBox.Text itself, and the combo
        // box's events could otherwise call back into the filter while that write is in progress.
        bool agencyBusy = false;

        // Loads the rules that match the current project context. With an empty editor it shows a
        // hint and clears the list instead, because no location can be read. Otherwise the header
        // reports the agency and backend that RulesForContext returns, together with the hit
        // count.
        void LoadRules()
        {
            if (string.IsNullOrWhiteSpace(Editor?.Text))
            {
                head.Text = UiI18n.Pick("目前 TOML 為空，無法判斷專案所在地；可先填入範例或開啟專案檔。",
                                       "The TOML editor is empty, so the project location cannot be inferred. Load an example or open a project first.",
                                       "TOML が空のため、プロジェクト所在地を判定できません。例を読み込むかプロジェクトを開いてください。");
                list.ItemsSource = null;
                return;
            }
            var (rules, what) = RuleCoach.RulesForContext(CoachNumbers(), ProjectLocation(), CurrentToolCode());
            list.ItemsSource = rules;
            head.Text = rules.Count == 0
                ? RuleCoachText.NoRules
                : RuleCoachText.HitHeader(what.agency, what.backend, rules.Count);
        }

        // Lists rules by agency instead of by project context, narrowed to the city taken from the
        // project location. A blank or AnyAgency entry becomes a null agency, for example "" gives
        // ForAgency(null, city) and the "all agencies" label.
        void LoadAgency(string agency)
        {
            var city = RuleCoach.CityFrom(ProjectLocation());
            var isAll = string.IsNullOrWhiteSpace(agency) || agency == AnyAgency;
            var rules = isAll ? RuleCoach.ForAgency(null, city) : RuleCoach.ForAgency(agency, city);
            list.ItemsSource = rules;
            var label = isAll ? RuleCoachText.AllAgencies : agency;
            head.Text = rules.Count == 0
                ? RuleCoachText.NoAgencyRules(label)
                : RuleCoachText.AgencyListHeader(label, rules.Count);
        }

        void ApplyAgencyFilter()
        {
            if (agencyBusy) return;
            // If the typed text is something RuleCoach flags as an ambiguous code, the box is
            // reset to AnyAgency and every agency is listed, rather than filtering by that text.
            if (!string.IsNullOrWhiteSpace(RuleCoach.AmbiguousCodeCandidate(agencyBox.Text)))
            {
                agencyBusy = true;
                agencyBox.Text = AnyAgency;
                agencyBusy = false;
                LoadAgency(AnyAgency);
                return;
            }
            LoadAgency(agencyBox.Text);
        }

        // Adds a padded button to the bar and wires its click. Buttons appear in call order,
        // followed by the agency label and the agency box.
        Button Btn(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
            b.Click += click;
            bar.Children.Add(b);
            return b;
        }
        // After a pack file is picked, the new path is stored and _ruleAgency is cleared before
        // the agency list is rebuilt, so AgencyNames reflects the new pack. Cancelling the dialog
        // leaves everything unchanged.
        Btn(RuleCoachText.LoadButton, (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = RuleCoachText.PackFilter, Title = RuleCoachText.PackDialogTitle };
            if (UiFileDialogs.Show(dlg, win) != true) return;
            _rulePackPath = dlg.FileName;
            _ruleAgency = null;
            agencyBox.ItemsSource = new[] { AnyAgency }.Concat(RuleCoach.AgencyNames()).ToList();
            LoadRules();
        });
        // Clears the pack path and empties the list without reloading. Rules appear again only
        // after Refresh or Load.
        Btn(RuleCoachText.StatutoryButton, (_, _) =>
        {
            _rulePackPath = null;
            list.ItemsSource = null;
            head.Text = RuleCoachText.StatutoryOnly;
        });
        // Resets the agency box to AnyAgency, then reloads the context-based rules.
        Btn(RuleCoachText.RefreshButton, (_, _) =>
        {
            agencyBox.Text = AnyAgency;
            LoadRules();
        });
        // Shows the check-code catalog built from _checks in a text window, or a placeholder when
        // no checks exist. "check_codes.md" is passed as the file name for that window.
        Btn(RuleCoachText.CodeListButton, (_, _) => ShowTextWindow(win, RuleCoachText.CodeListTitle,
            _checks.Count == 0 ? RuleCoachText.NoChecksYet : RuleCoach.CodeCatalog(_checks), "check_codes.md"));
        bar.Children.Add(new TextBlock { Text = RuleCoachText.AgencyLabel,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
        bar.Children.Add(agencyBox);

        agencyBox.SelectionChanged += (_, _) =>
        {
            // Text still holds the previous entry while SelectionChanged is raised.
            if (agencyBox.SelectedItem is string picked) agencyBox.Text = picked;
            // At this point Text holds the picked entry, so the filter sees the new choice.
            ApplyAgencyFilter();
        };
        // Typed agency names are applied when focus leaves the box or when Enter is pressed.
        agencyBox.LostKeyboardFocus += (_, _) => ApplyAgencyFilter();
        agencyBox.KeyDown += (_, ke) =>
        {
            if (ke.Key != Key.Enter) return;
            // Marks Enter as handled so the key press stops here after filtering.
            ke.Handled = true;
            ApplyAgencyFilter();
        };
        // The first rule load waits for Loaded, so it runs once the window's controls are in
        // place. Show is modeless, so the main window stays usable while the coach is open.
        win.Loaded += (_, _) => LoadRules();
        win.Show();
    }

    internal string CurrentLanguage => UiI18n.CurrentLanguage;
    internal string CurrentUnitSystem => UiUnits.CurrentSystem;

    /// <summary>
    /// Builds a new context menu on every click, so the check mark always matches the current
    /// language. If the sender is not a UIElement, the menu is placed under LangButton instead.
    /// </summary>
    private void OnLangMenuClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = sender as UIElement ?? LangButton, Placement = PlacementMode.Bottom };
        (string Code, string Label)[] choices =
        {
            ("zh-TW", "繁體中文" + UiI18n.Pick("（預設）", " (default)", "（既定の言語）")),
            ("en", "English" + UiI18n.Pick("（英文介面）", " (English interface)", "（英語 UI）")),
            ("ja", "日本語" + UiI18n.Pick("（日文介面）", " (Japanese interface)", "（日本語 UI）")),
        };
        foreach (var (code, label) in choices)
        {
            var c = code;
            var mi = new MenuItem
            {
                Header = label,
                IsCheckable = true,
                IsChecked = string.Equals(UiI18n.CurrentLanguage, c, StringComparison.OrdinalIgnoreCase),
            };
            // Choosing an item calls SetUiLanguage, which saves the choice by default.
            mi.Click += (_, _) => SetUiLanguage(c);
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the unit menu in the same way from UnitSystemChoices, checking the entry whose code
    /// matches UiUnits.CurrentSystem without regard to case.
    /// </summary>
    private void OnUnitSystemToggle(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = sender as UIElement ?? UnitSystemButton, Placement = PlacementMode.Bottom };
        foreach (var c in UnitSystemChoices)
        {
            var code = c.Code;
            var mi = new MenuItem
            {
                Header = c.Label,
                ToolTip = c.Tip,
                IsCheckable = true,
                IsChecked = string.Equals(UiUnits.CurrentSystem, code, StringComparison.OrdinalIgnoreCase),
            };
            mi.Click += (_, _) => SetDisplayUnitSystem(code);
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// A new array is built on each access, so the labels and tips come out in the language current
    /// at the time of the call. The codes "SI", "TW" and "US" are the values SetDisplayUnitSystem
    /// accepts.
    /// </summary>
    internal static (string Code, string Label, string Tip)[] UnitSystemChoices => new[]
    {
        ("SI", UiI18n.Pick("國際標準公制（kN／kPa／MPa）", "SI metric (kN / kPa / MPa)", "SI 単位系（kN／kPa／MPa）"),
               UiI18n.Pick("各欄以專案檔之原生單位顯示；kN 系與重力公制欄位旁以灰字顯示對照換算值", "Each field is shown in the project file's native unit; kN-based and gravitational-metric fields show the converted equivalent in gray", "各欄はプロジェクトファイルの原単位で表示します。kN 系と重力単位系の欄には換算値を灰色で併記します")),
        ("TW", UiI18n.Pick("臺灣工程慣用重力公制（tf／tf/m²／kgf/cm²）", "Taiwan gravitational metric (tf / tf/m² / kgf/cm²)", "台湾の工学慣用重力単位系（tf／tf/m²／kgf/cm²）"),
               UiI18n.Pick("單位重、應力與強度、線載重、彎矩、集中力改以公噸力與每平方公分公斤輸入；專案檔仍以原生單位儲存（1 kgf = 9.80665 N）", "Unit weight, stress and strength, line loads, moments and point loads are entered in tonne-force and kgf/cm²; the project file still stores native units (1 kgf = 9.80665 N)", "単位体積重量、応力・強度、線荷重、曲げモーメント、集中荷重を tf および kgf/cm² で入力します。プロジェクトファイルは原単位のまま保存します（1 kgf = 9.80665 N）")),
        ("US", UiI18n.Pick("美制（ft／kip／psf）", "US customary (ft / kip / psf)", "US 単位系（ft／kip／psf）"),
               UiI18n.Pick("英尺、磅系；專案檔仍以原生單位儲存（NIST SP 811 換算）", "Foot-pound units; the project file still stores native units (NIST SP 811 conversion)", "フィート・ポンド系です。プロジェクトファイルは原単位のまま保存します（NIST SP 811 換算）")),
    };

    /// <summary>
    /// Switches the interface language and re-localizes everything that shows text. Only "en" or
    /// "EN" map to English and only "ja", "JA" or "jp" map to Japanese. Any other input falls back
    /// to zh-TW, including null, "En" and "JP".
    /// </summary>
    internal void SetUiLanguage(string? lang, bool save = true)
    {
        var code = lang switch
        {
            "en" or "EN" => "en",
            "ja" or "JA" or "jp" => "ja",
            _ => "zh-TW",
        };
        // Must come before the Pick calls below, so every label they produce is in the new
        // language.
        UiI18n.CurrentLanguage = code;
        if (LangButton != null) LangButton.Content = code switch
        {
            "en" => "🌐 EN ▾",
            "ja" => "🌐 日本語 ▾",
            _ => "🌐 繁中 ▾",
        };
        // The unit button's TW label is language-dependent, so it is rebuilt here as well.
        UpdateUnitSystemButton();

        // Each named control is checked for null before its text is set.
        if (NavGroupModelingHeader != null) NavGroupModelingHeader.Text = UiI18n.Pick("建模與設定流程", "MODEL SETUP", "モデル構築・設定");
        if (NavGroupResultsHeader != null) NavGroupResultsHeader.Text = UiI18n.Pick("成果與工作台", "RESULTS & TOOLS", "解析結果・作業台");
        if (StepSiteTerrain != null) StepSiteTerrain.Content = UiI18n.Pick("1 基地與地形", "1 Site & Terrain", "1 敷地・地形");
        if (StepHydrology != null) StepHydrology.Content = UiI18n.Pick("2 水文與雨量", "2 Hydrology", "2 水文・降雨");
        if (StepDrainDetention != null) StepDrainDetention.Content = UiI18n.Pick("3 排水／出流／滯洪", "3 Drainage", "3 排水・流出・調整池");
        if (StepSlopeGeotech != null) StepSlopeGeotech.Content = UiI18n.Pick("4 邊坡／擋土／大地", "4 Geotech", "4 斜面・擁壁・地盤");
        if (StepScenarioCode != null) StepScenarioCode.Content = UiI18n.Pick("5 方案與規範", "5 Scenarios", "5 ケース・設計基準");

        // Only NavOverview is tested; the other Nav buttons in this block are set under that
        // single check.
        if (NavOverview != null)
        {
            NavOverview.Content = UiI18n.Pick("總覽", "Overview", "概要");
            NavChart.Content = UiI18n.Pick("歷線", "Hydrograph", "ハイドロ");
            NavMap.Content = UiI18n.Pick("平面地圖", "Plan Map", "平面マップ");
            NavSection.Content = UiI18n.Pick("剖面圖", "2D Section", "2D 断面図");
            Nav3D.Content = UiI18n.Pick("三維場景", "3D Scene", "3D シーン");
            NavChecks.Content = UiI18n.Pick("檢核", "Checks", "基準照査");
            NavScenarios.Content = UiI18n.Pick("方案比較", "Scenarios", "ケース比較");
            NavReport.Content = UiI18n.Pick("計算書預覽", "Report", "計算書");
            NavEditor.Content = UiI18n.Pick("專案檔", "TOML", "TOML 編集");
            NavFiles.Content = UiI18n.Pick("輸出檔", "Files", "成果品");
            NavTools.Content = UiI18n.Pick("工程速算工具箱", "Toolbox", "ツール箱");
        }
        if (NewProjButton != null) NewProjButton.Content = UiI18n.Pick("新專案…", "New...", "新規...");
        if (OpenProjButton != null) OpenProjButton.Content = UiI18n.Pick("開啟專案", "Open", "開く");
        if (RecentMenuButton != null) RecentMenuButton.Content = UiI18n.Pick("最近 ▾", "Recent ▾", "履歴 ▾");
        if (ExamplesButton != null) ExamplesButton.Content = UiI18n.Pick("📚 範例", "📚 Examples", "📚 サンプル");
        if (SaveButton != null) SaveButton.Content = UiI18n.Pick("儲存變更", "Save", "保存");
        if (SaveAsButton != null) SaveAsButton.Content = UiI18n.Pick("另存新檔…", "Save As...", "別名保存...");
        if (ExportButton != null) ExportButton.Content = UiI18n.Pick("輸出檔案…", "Export...", "成果出力...");
        if (PaletteButton != null) PaletteButton.Content = UiI18n.Pick("🔍 快速跳轉", "🔍 Jump", "🔍 検索移動");
        if (HelpButton != null) HelpButton.Content = UiI18n.Pick("❓ 說明", "❓ Help", "❓ ヘルプ");
        if (PrefsButton != null) PrefsButton.Content = UiI18n.Pick("⚙ 設定", "⚙ Prefs", "⚙ 設定");
        if (MoreToolsButton != null) MoreToolsButton.Content = UiI18n.Pick("⋯ 更多 ▾", "⋯ More ▾", "⋯ その他 ▾");
        // These toggle labels show the action the button will take next, chosen from the current
        // split, detached-window and theme state.
        if (SplitViewButton != null) SplitViewButton.Content = IsSplitViewActive ? UiI18n.Pick("◫ 單欄檢視", "◫ Single", "◫ 単画面") : UiI18n.Pick("◫ 並排檢視", "◫ Split", "◫ 2画面並立");
        if (DetachViewButton != null) DetachViewButton.Content = IsDetachedWindowOpen ? UiI18n.Pick("📌 歸位視窗", "📌 Dock", "📌 結合") : UiI18n.Pick("❐ 拆出視窗", "❐ Float", "❐ 別窓分離");
        if (ThemeButton != null) ThemeButton.Content = DarkTheme ? UiI18n.Pick("☀ 淺色", "☀ Light", "☀ ライト") : UiI18n.Pick("🌙 深色", "🌙 Dark", "🌙 ダーク");
        // While a run is in progress the run label is left alone, so its running text is not
        // overwritten.
        if (RunLabel != null && !_running) RunLabel.Text = UiI18n.Pick("執行計算", "Run (F5)", "計算実行");
        if (FastMode != null) FastMode.Content = UiI18n.Pick("快速預覽", "Fast Preview", "高速プレビュー");
        if (InspectorApplyRunButton != null) InspectorApplyRunButton.Content = UiI18n.Pick("套用並重算", "Apply & Run", "適用・再計算");
        if (WriteBackButton != null) WriteBackButton.Content = UiI18n.Pick("儲存變更", "Save", "保存");
        if (SearchPlaceholder != null) SearchPlaceholder.Text = UiI18n.Pick("搜尋名稱、群組或路徑", "Search label, group or path...", "名称・グループ・パスを検索...");
        if (OnlySet != null) OnlySet.Content = UiI18n.Pick("已設定", "Configured", "設定済");
        if (OnlyChanged != null) OnlyChanged.Content = UiI18n.Pick("已變更", "Modified", "変更あり");
        if (ShowAdvanced != null) ShowAdvanced.Content = UiI18n.Pick("進階選填", "Advanced", "詳細設定");

        // Once the explicit labels are set, the string resources and the visual trees of both the
        // main and the detached window are localized. Each parameter is then notified so its label
        // and unit text re-render.
        UiI18n.LocalizeStringResources();
        UiI18n.LocalizeVisualTree(RootLayoutGrid);
        if (_detachedWin?.Content is DependencyObject detachedRoot)
            UiI18n.LocalizeVisualTree(detachedRoot);
        foreach (var p in _allParams)
            p.NotifyLocalizationOrUnitChanged();
        UpdateSectionChoices();
        CollectionViewSource.GetDefaultView(_params)?.Refresh();
        // The empty-state overview and placeholder project texts are restored only when there are
        // no results and the editor is empty.
        if (_results is null)
        {
            if (string.IsNullOrWhiteSpace(Editor?.Text))
            {
                ShowEmptyOverview();
                if (ProjectName != null) ProjectName.Text = UiI18n.Pick("尚未開啟專案", "No Project Open", "プロジェクト未選択");
                if (ProjectPath != null) ProjectPath.Text = UiI18n.Pick("水利與水土保持 · 設計、檢核、交付", "Hydraulic, SWC & Geotech · Design, Check & Deliver", "河川・砂防・地盤 · 設計・照査・納品");
            }
        }
        UpdateReportChapterCountLabel();
        // RefreshLicense runs exactly once: before RefreshWorkspace when the window is not yet
        // loaded, and after it when it is.
        if (!IsLoaded) RefreshLicense(false);
        RefreshWorkspace();
        if (IsLoaded) RefreshLicense(false);
        // The tool form is rebuilt only when a tool is selected and the tools page is visible.
        // restoreDraft is false, so the form is rebuilt without restoring a draft, and ToolCompute
        // then recomputes the results.
        if (_tool != null && ToolBody != null && (PageTools?.IsVisible ?? false))
        {
            UpdateToolHeaderBar();
            BuildToolForm(restoreDraft: false);
            ToolCompute();
        }
        if (ToolList != null) UiI18n.LocalizeVisualTree(ToolList);
        RefreshLocalizedRuntimeTexts();
        RefreshRefWizardUiLanguage();
        RefreshRadarLanguage();
        RefreshGraphicsViewsLanguage();
        RefreshMapToolsLanguage();
        LiveToolTip.RefreshAll();
        RefreshModelTreeTipResources();
        // The status text is replaced only when it equals "ready" in one of the three languages,
        // so any other message is left as it is.
        if (StatusText != null && (StatusText.Text == "就緒" || StatusText.Text == "Ready" || StatusText.Text == "準備完了"))
            StatusText.Text = UiI18n.Pick("就緒", "Ready", "準備完了");
        // Saves the normalized code, not the raw argument, under ui_lang.
        if (save) SaveSetting("ui_lang", code);
    }

    /// <summary>
    /// Normalizes without regard to case: "us" gives US, "tw" gives TW, and anything else,
    /// including null, gives SI. Every parameter re-renders even when the system does not change.
    /// </summary>
    internal void SetDisplayUnitSystem(string? unitSystem, bool save = true)
    {
        var normalized = string.Equals(unitSystem, "US", StringComparison.OrdinalIgnoreCase) ? "US"
            : string.Equals(unitSystem, "TW", StringComparison.OrdinalIgnoreCase) ? "TW" : "SI";
        // The old system is captured before the switch, so active tool inputs are converted only
        // when the system actually changes, for example from SI to US.
        var oldSystem = UiUnits.CurrentSystem;
        UiUnits.CurrentSystem = normalized;
        UpdateUnitSystemButton();
        foreach (var p in _allParams)
            p.NotifyLocalizationOrUnitChanged(renderNow: true);
        if (!string.Equals(oldSystem, normalized, StringComparison.OrdinalIgnoreCase))
            ConvertActiveToolInputsUnitSystem(oldSystem, normalized);
        if (save) SaveSetting("ui_units", normalized);
        if (normalized == "TW")
        {
            SetStatus(UiI18n.Pick("已切換為臺灣工程慣用重力公制（tf、tf/m²、kgf/cm²；1 kgf = 9.80665 N）。專案檔儲存值不變，只改變顯示與輸入之換算",
                                  "Switched to gravitational metric display units (1 kgf = 9.80665 N)", "重力単位系表示に切り替えました"), Theme.Muted);
        }
        else
        {
            SetStatus(normalized == "US"
                ? UiI18n.Pick("已切換為美制顯示單位（US Customary，依 NIST SP 811 自動雙向換算至底層 SI 公制）",
                              "Switched to US Customary display units (NIST SP 811 exact conversion)", "US 単位系表示に切り替えました（NIST SP 811 準拠）")
                : UiI18n.Pick("已切換為 SI 公制顯示單位",
                              "Switched to SI Metric display units", "SI 単位系表示に切り替えました"), Theme.Muted);
        }
    }

    /// <summary>
    /// Sets the unit button's label and tooltip from UiUnits.CurrentSystem. Any value other than US
    /// or TW shows the SI label.
    /// </summary>
    private void UpdateUnitSystemButton()
    {
        var system = UiUnits.CurrentSystem;
        if (UnitSystemButton != null)
        {
            UnitSystemButton.Content = system switch
            {
                "US" => "📏 US (ft/kip) ▾",
                "TW" => UiI18n.Pick("📏 重力公制 (tf/kgf) ▾", "📏 Gravitational (tf/kgf) ▾", "📏 重力単位 (tf/kgf) ▾"),
                _ => "📏 SI (m/kN) ▾",
            };
            UnitSystemButton.ToolTip = system switch
            {
                "US" => UiI18n.Pick("目前輸入框顯示美制單位（ft, in, cfs, cfs/ft, psf, pcf, psi, kip, ton/ac/yr）；底層專案檔與核心維持原生單位。點選可改為國際公制或臺灣重力公制", "Displaying US Customary units (ft, cfs, psf, kip); stored in native units underneath. Click to change.", "現在 US 単位系を表示中（内部データは原単位で保持）。クリックで切替"),
                "TW" => UiI18n.Pick("目前單位重、應力與強度、線載重、彎矩、集中力以臺灣工程慣用重力公制顯示與輸入（tf/m³、tf/m²、kgf/cm²、tf/m、tf·m、tf；1 kgf = 9.80665 N）；專案檔仍以原生單位儲存。點選可改為國際公制或美制", "Displaying gravitational metric units (tf, tf/m², kgf/cm²); stored in native units underneath. Click to change.", "現在 重力単位系（tf、kgf/cm²）を表示中。クリックで切替"),
                _ => UiI18n.Pick("目前輸入框顯示各欄之原生單位（m, cms, kPa, kN/m³, kN…）；單位重、應力、線載重與彎矩欄位旁以灰字顯示重力公制對照值。點選可改為臺灣重力公制或美制", "Displaying native units (m, cms, kPa, kN) with gravitational-metric equivalents as hints. Click to change.", "現在 SI 単位系を表示中（重力単位の換算値を併記）。クリックで切替"),
            };
        }
    }

    /// <summary>
    /// Replays saved settings at startup. It returns at once in snapshot, self-test or UX-test
    /// mode, so those runs use the defaults.
    /// </summary>
    private void LoadLocalizationAndZoomSettings()
    {
        if (_snapshotDir != null || _selftestDir != null || _uxTestDir != null) return;
        var settings = LoadSettings();
        // The zoom may be stored as a number or as an invariant-culture string. It is applied only
        // within 0.85 to 1.6, so "1.25" is applied while 2.0 is ignored.
        if (settings["ui_zoom"] is JsonValue zoomVal && (zoomVal.TryGetValue<double>(out var zoom) || (zoomVal.TryGetValue<string>(out var zs) && double.TryParse(zs, NumberStyles.Float, CultureInfo.InvariantCulture, out zoom))))
        {
            if (zoom >= 0.85 && zoom <= 1.6) SetUiZoom(zoom, save: false);
        }
        // The autosave interval is accepted as an int or as an invariant integer string, and is
        // passed on without a range check here.
        if (settings["autosave_sec"] is JsonValue autosaveVal && (autosaveVal.TryGetValue<int>(out var autosaveSeconds) || (autosaveVal.TryGetValue<string>(out var autosaveStr) && int.TryParse(autosaveStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out autosaveSeconds))))
            ApplyAutosaveIntervalSeconds(autosaveSeconds, save: false);
        // Only the exact strings "US" and "TW" are replayed; "us" or "SI" leave the current system
        // untouched.
        if (settings["ui_units"] is JsonValue unitsVal && unitsVal.TryGetValue<string>(out var unitsStr) && (unitsStr == "US" || unitsStr == "TW"))
            SetDisplayUnitSystem(unitsStr, save: false);
        // A language already set in StartupUiLanguage takes precedence over resolving it again.
        // Only en and ja are applied, so zh-TW is not re-applied here.
        var startupLang = StartupUiLanguage ?? ResolveStartupUiLanguage(selfTestMode: false);
        if (startupLang is "en" or "ja")
            SetUiLanguage(startupLang, save: false);
    }

    /// <summary>啟動當下選定的介面語言。</summary>
    internal static string? StartupUiLanguage { get; set; }

    /// <summary>決定啟動語言；SelfTest 模式固定為 zh-TW，否則依設定檔、安裝精靈選擇與系統區域設定判斷。</summary>
    internal static string ResolveStartupUiLanguage(bool selfTestMode)
        => selfTestMode ? "zh-TW"
            : ResolveStartupUiLanguage(LoadSettings(), AppContext.BaseDirectory, StartupLanguage.IsEnvSelfTestRunning(),
                                       System.Globalization.CultureInfo.CurrentUICulture.Name,
                                       System.Globalization.CultureInfo.CurrentCulture.Name);

    /// <summary>
    /// Collects the inputs for StartupLanguage.ForLaunch. ui_lang counts only when it is a string;
    /// a numeric value gives null. The installer choice is not read when envSelfTest is set.
    /// </summary>
    internal static string ResolveStartupUiLanguage(JsonObject settings, string exeDir, bool envSelfTest,
                                                    string uiCultureName, string regionCultureName)
    {
        string? configuredLang = (settings["ui_lang"] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;
        string? installerChoice = envSelfTest ? null : StartupLanguage.ReadInstallerChoice(exeDir);
        var detectedLanguage = StartupLanguage.ForLaunch(false, envSelfTest,
            configuredLang, installerChoice, uiCultureName, regionCultureName);
        return detectedLanguage;
    }
}
