/*
 * Handles library-update notices, turns library pick statuses from JSON into table rows, builds
 * the custom-library dialog in code, fills the radar badge and scratchpad banner hosts, formats
 * the window title and drives the five-step modeling stepper. For updates, NotifyLibUpdates stores
 * the result of MountedLibUpdates in _lastLibUpdates, and RenderLibUpdateBadge draws only from
 * that stored list; clicking the badge opens the same dialog as the menu command. The dialog's
 * controls and state live on one shared object, and its handlers are attached only after every
 * control exists. A stepper click calls ActivateModelingStep, which highlights the button, resets
 * the parameter filters, focuses a parameter section, switches page and posts a status line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Printing;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Latest update list. It starts empty, so the badge stays hidden until NotifyLibUpdates
    /// succeeds once.
    /// </summary>
    private List<(string Lib, int Index, string Note)> _lastLibUpdates = new();

    /// <summary>
    /// An empty collection gives "". Otherwise it lists at most three distinct notes. The ellipsis
    /// depends on the total count, not the distinct count. Example: five updates with notes A, A,
    /// B, C, D give the notes "A, B, C" (joined with ListSeparator), then "…", with a count of 5.
    /// Four updates that all say A give "A…".
    /// </summary>
    internal static string LibUpdateHint(IReadOnlyCollection<(string, int, string)> updates)
    {
        if (updates.Count == 0)
            return "";
        return CustomLibText.UpdateHint(
            updates.Count,
            string.Join(CustomLibText.ListSeparator, updates.Select(u => u.Item3).Distinct().Take(3))
                + (updates.Count > 3 ? "…" : ""));
    }

    internal void NotifyLibUpdates()
    {
        // Every exception is swallowed. If MountedLibUpdates throws, the old list and badge stay
        // as they were. If rendering throws, the new list is already stored.
        try
        {
            _lastLibUpdates = MountedLibUpdates();
            RenderLibUpdateBadge();
        }
        catch (Exception)
        {
        }
    }

    internal void RenderLibUpdateBadge()
    {
        // Returns quietly when the badge element is null.
        if (LibUpdateBadge is null) return;
        // Reads the stored list and does not query the libraries again. An empty list collapses
        // the badge and clears its text and tooltip.
        var updates = _lastLibUpdates;
        LibUpdateBadge.Visibility = updates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LibUpdateBadge.Text = updates.Count > 0 ? CustomLibText.Badge(updates.Count) : "";
        LibUpdateBadge.ToolTip = updates.Count > 0 ? CustomLibText.BadgeTip(LibUpdateHint(updates)) : null;
    }

    private void OnLibUpdateBadgeClick(object sender, MouseButtonEventArgs e)
    {
        // Passes a new RoutedEventArgs so the badge opens exactly the same dialog as the menu
        // command.
        OnCustomLibDialog(this, new RoutedEventArgs());
    }

    internal static List<LibPickRow> ParseLibPicks(JsonElement statuses)
    {
        var rows = new List<LibPickRow>();
        // Anything other than a JSON array gives an empty list rather than an error.
        if (statuses.ValueKind != JsonValueKind.Array)
            return rows;

        foreach (var s in statuses.EnumerateArray())
        {
            // Tolerant reader for text fields: a missing or non-string property becomes "", so
            // optional text never throws.
            string S(string k)
            {
                if (!s.TryGetProperty(k, out var h) || h.ValueKind != JsonValueKind.String)
                    return "";
                return h.GetString() ?? "";
            }

            // Unlike the text fields, "notes", "index" and "flags" are read strictly. If any is
            // missing or has the wrong JSON kind, an exception is thrown and the whole parse
            // fails. Null note entries become "".
            var notes = s.GetProperty("notes").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
            // Code and title are joined with an ideographic space (U+3000). A non-empty
            // approved_by gives the approved text, otherwise NotApproved. The final flag is true
            // only when the "flags" array has at least one entry.
            rows.Add(new LibPickRow(
                s.GetProperty("index").GetInt32(),
                S("kind_label"),
                CustomLibText.LibWithVersion(S("lib_name"), S("lib_version")),
                S("code") + "\u3000" + S("title"),
                S("target"),
                S("approved_by").Length > 0 ? CustomLibText.ApprovedBy(S("approved_by")) : CustomLibText.NotApproved,
                string.Join(CustomLibText.NoteSeparator, notes),
                s.GetProperty("flags").GetArrayLength() > 0));
        }

        return rows;
    }

    private sealed partial class CustomLibDialog
    {
        /// <summary>
        /// These fields are filled in while OnCustomLibDialog builds the window. The null!
        /// initializers only silence nullability warnings, so no handler may run before
        /// construction is done.
        /// </summary>
        internal MainWindow owner = null!;
        internal Window win = null!;
        internal WrapPanel updBar = null!;
        internal TextBlock updText = null!;
        internal TextBlock libInfo = null!;
        internal TextBlock msg = null!;
        internal ListView pickList = null!;
        internal GridView pgv = null!;
        internal ListView recList = null!;
        internal GridView rgv = null!;
        internal TextBlock rightHead = null!;
        internal TextBox byBox = null!;
        internal ListBox targetList = null!;
        /// <summary>
        /// Null until a library path is set. The builder resets it to null together with mountBusy.
        /// </summary>
        internal string? libPath;
        internal ComboBox mountBox = null!;
        internal bool mountBusy;
        internal ComboBox kindBox = null!;
        internal TextBox reasonBox = null!;
        internal CheckBox brandBox = null!;
        internal CheckBox equivBox = null!;
    }

    private void OnCustomLibDialog(object sender, RoutedEventArgs e)
    {
        var dlg = new LibraryManager();
        dlg.owner = this;
        // A blank editor means no project is open. The method posts a warning and returns before
        // any window is built.
        if (string.IsNullOrWhiteSpace(Editor?.Text))
        {
            SetStatus(CustomLibText.OpenProjectFirst, Theme.Warning);
            return;
        }

        // The window is modeless (it opens with Show at the end), so the main window stays usable.
        // The minimum size keeps both list panes readable.
        dlg.win = new Window
        {
            Title = CustomLibText.DialogTitle,
            Owner = this,
            Width = 1180,
            Height = 780,
            MinWidth = 920,
            MinHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // A resource reference, not a fixed brush, so the dialog follows theme changes while it is
        // open.
        dlg.win.SetResourceReference(Control.BackgroundProperty, "Bg");
        dlg.win.SetResourceReference(Control.ForegroundProperty, "Ink");

        // DockPanel order matters. Top items stack in the order note, toolbar, update bar, library
        // info. Bottom items stack with msg lowest and the pick panel above it. The body grid is
        // added last, so it fills the space that remains.
        var root = new DockPanel { Margin = new Thickness(12) };
        dlg.win.Content = root;

        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Text = CustomLibText.DialogNote
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        // The update bar starts collapsed. Its preview button is placed here, not on the toolbar,
        // so the button is visible only when the bar is.
        dlg.updBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(dlg.updBar, Dock.Top);
        root.Children.Add(dlg.updBar);

        dlg.updText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 900,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            FontWeight = FontWeights.SemiBold
        };
        dlg.updText.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
        dlg.updBar.Children.Add(dlg.updText);

        dlg.libInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(dlg.libInfo, Dock.Top);
        root.Children.Add(dlg.libInfo);

        dlg.msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(dlg.msg, Dock.Bottom);
        root.Children.Add(dlg.msg);

        // Fixed height, so the pick table keeps 250 units while the body above it absorbs any
        // resizing.
        var pickPanel = new DockPanel { Height = 250, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(pickPanel, Dock.Bottom);
        root.Children.Add(pickPanel);

        var pickHeading = new TextBlock
        {
            Text = CustomLibText.PickHeading,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        DockPanel.SetDock(pickHeading, Dock.Top);
        pickPanel.Children.Add(pickHeading);

        var pickActions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(pickActions, Dock.Bottom);
        pickPanel.Children.Add(pickActions);

        // Single selection, so the pick actions below always work on one row. Each column gets a
        // header, a row member name and a width.
        dlg.pickList = new ListView { SelectionMode = SelectionMode.Single };
        dlg.pgv = new GridView();
        dlg.AddPickColumn(CustomLibText.ColKind, "KindLabel", 130);
        dlg.AddPickColumn(CustomLibText.ColLibVersion, "Lib", 190);
        dlg.AddPickColumn(CustomLibText.ColCodeName, "Item", 250);
        dlg.AddPickColumn(CustomLibText.ColTarget, "Target", 190);
        dlg.AddPickColumn(CustomLibText.ColApproved, "Approved", 110);
        dlg.AddPickColumn(CustomLibText.ColStatus, "StateLabel", 420);
        dlg.pickList.View = dlg.pgv;
        pickPanel.Children.Add(dlg.pickList);

        // The left records pane and the right targets pane split the width 3:2.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        root.Children.Add(body);

        dlg.recList = new ListView { SelectionMode = SelectionMode.Single, Margin = new Thickness(0, 0, 8, 0) };
        dlg.rgv = new GridView();
        dlg.AddRecordColumn(CustomLibText.ColCode, "Code", 100);
        dlg.AddRecordColumn(CustomLibText.ColName, "Title", 280);
        dlg.AddRecordColumn(CustomLibText.ColBasis, "Basis", 300);
        dlg.recList.View = dlg.rgv;
        body.Children.Add(dlg.recList);

        var right = new DockPanel();
        Grid.SetColumn(right, 1);
        body.Children.Add(right);

        dlg.rightHead = new TextBlock
        {
            Text = CustomLibText.TargetsHeading,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        };
        DockPanel.SetDock(dlg.rightHead, Dock.Top);
        right.Children.Add(dlg.rightHead);

        var rightActions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(rightActions, Dock.Bottom);
        right.Children.Add(rightActions);

        rightActions.Children.Add(new TextBlock
        {
            Text = CustomLibText.PickedBy,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        // Pre-filled with the current sign-off name, so picks are attributed without retyping.
        dlg.byBox = new TextBox { Text = _signoffBy, Width = 110, Margin = new Thickness(0, 0, 10, 0) };
        rightActions.Children.Add(dlg.byBox);

        dlg.targetList = new ListBox();
        right.Children.Add(dlg.targetList);

        dlg.libPath = null;
        // Mount selector. Its SelectionChanged handler is attached only near the end, so setting
        // up the items does not fire it early.
        dlg.mountBox = new ComboBox
        {
            Width = 300,
            Margin = new Thickness(0, 0, 8, 4),
            ToolTip = CustomLibText.MountTip
        };
        dlg.mountBusy = false;

        AddButton(toolbar, CustomLibText.OpenLibButton, dlg.BtnOpenLib_Click, null);
        toolbar.Children.Add(new TextBlock
        {
            Text = CustomLibText.MountedLabel,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 4)
        });
        toolbar.Children.Add(dlg.mountBox);
        AddButton(toolbar, CustomLibText.UnmountButton, dlg.BtnUnmountLib_Click, CustomLibText.UnmountTip);
        AddButton(dlg.updBar, CustomLibText.PreviewUpdateButton, dlg.BtnNotifyPreview_Click, CustomLibText.PreviewUpdateTip);
        toolbar.Children.Add(new TextBlock
        {
            Text = CustomLibText.TemplateKindLabel,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 4)
        });

        // Labels are chosen from each kind's three language variants. Index 0 is selected, so a
        // kind is set from the start whenever the list has entries.
        dlg.kindBox = new ComboBox
        {
            ItemsSource = CustomLibKinds.Select(k => UiI18n.Pick(k.Item2, k.Item3, k.Item4)).ToList(),
            SelectedIndex = 0,
            Width = 180,
            Margin = new Thickness(0, 0, 8, 4)
        };
        toolbar.Children.Add(dlg.kindBox);
        AddButton(toolbar, CustomLibText.SaveTemplateButton, dlg.BtnTemplate_Click, CustomLibText.SaveTemplateTip);
        AddButton(toolbar, CustomLibText.ApproveButton, dlg.BtnApprove_Click, null);

        dlg.recList.SelectionChanged += dlg.RecList_SelectionChanged;
        AddButton(rightActions, CustomLibText.PickButton, dlg.BtnPick_Click, null);
        AddButton(pickActions, CustomLibText.CompareButton, dlg.BtnCompare_Click, CustomLibText.CompareTip);

        // The deviation reason box is added to the pick actions right after the deviation button.
        dlg.reasonBox = new TextBox
        {
            Width = 260,
            Margin = new Thickness(0, 0, 8, 4),
            ToolTip = CustomLibText.DeviationTip
        };
        AddButton(pickActions, CustomLibText.RecordDeviationButton, dlg.BtnDeviation_Click, null);
        pickActions.Children.Add(dlg.reasonBox);
        AddButton(pickActions, CustomLibText.RemovePickButton, dlg.BtnUnpick_Click, null);

        // Handlers are attached to Click rather than Checked, so they run for user clicks and not
        // when IsChecked is set in code. "Or equivalent" starts checked.
        dlg.brandBox = new CheckBox
        {
            Content = CustomLibText.BrandInternal,
            Margin = new Thickness(6, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        dlg.equivBox = new CheckBox
        {
            Content = CustomLibText.OrEquivalent,
            IsChecked = true,
            Margin = new Thickness(0, 4, 0, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        pickActions.Children.Add(dlg.brandBox);
        pickActions.Children.Add(dlg.equivBox);
        dlg.brandBox.Click += dlg.BrandBox_Changed;
        dlg.equivBox.Click += dlg.EquivBox_Changed;

        // The status refresh runs on Loaded, once the window and all its controls exist.
        dlg.win.Loaded += dlg.BtnRefreshStatus_Click;
        dlg.mountBox.SelectionChanged += dlg.MountBox_SelectionChanged;
        dlg.win.Show();
    }

    internal int AutosaveIntervalSeconds => _autosaveIntervalSeconds;

    public System.Windows.Controls.ContentControl RadarBadgeContainer => RadarBadgeHost;
    public System.Windows.Controls.ContentControl ScratchpadBannerContainer => ScratchpadBannerHost;

    /// <summary>
    /// A null value collapses the host. Any other value makes it visible. A missing host is
    /// ignored.
    /// </summary>
    public void SetRadarBadge(object? badgeContent)
    {
        if (RadarBadgeHost is null) return;
        RadarBadgeHost.Content = badgeContent;
        RadarBadgeHost.Visibility = badgeContent is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Same show/hide rule as the radar badge.
    /// </summary>
    public void SetScratchpadBanner(object? bannerContent)
    {
        if (ScratchpadBannerHost is null) return;
        ScratchpadBannerHost.Content = bannerContent;
        ScratchpadBannerHost.Visibility = bannerContent is null
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    internal string FormatBrandWindowTitle(bool dirty)
    {
        // Uses the project file name, or a localized platform name when no project is open. The
        // license suffix is added only when LicenseText is non-empty. Example: a dirty project
        // a.hgp with no license gives the brand, "— ● a.hgp".
        string name = _projectPath is null ? UiI18n.Pick("水利‧水保‧大地整合計算", "Hydraulic, SWC & Geotech Platform", "河川・砂防・地盤の統合計算") : Path.GetFileName(_projectPath);
        string lic = string.IsNullOrEmpty(LicenseText) ? "" : " — " + LicenseText;
        return "HyGeoWorks — " + (dirty ? "● " : "") + name + lic;
    }

    /// <summary>
    /// Builds a new array on each access. Entries can be null, and callers skip them.
    /// </summary>
    private Button[] ModelingStepButtons =>
        new[] { StepSiteTerrain, StepHydrology, StepDrainDetention, StepSlopeGeotech, StepScenarioCode };

    private void OnModelingStepClick(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not buttons or whose Tag is not a string. The Tag is the step
        // key.
        if (sender is not Button btn || btn.Tag is not string key) return;
        ActivateModelingStep(key);
    }

    /// <summary>
    /// Order: highlight the step, make sure the inspector is open, clear the "only set" and "only
    /// changed" filters so the section's parameters are not hidden, drop any selection, then focus
    /// the parameters. An unknown key runs only these shared steps and changes no page or status.
    /// </summary>
    internal void ActivateModelingStep(string stepKey)
    {
        SetActiveModelingStep(stepKey);

        if (InspectorToggle is not null)
        {
            if (InspectorToggle.IsChecked != true)
                InspectorToggle.IsChecked = true;
        }

        if (OnlySet is not null)
            OnlySet.IsChecked = false;
        if (OnlyChanged is not null)
            OnlyChanged.IsChecked = false;

        if (_selPrefix is not null)
            ClearSelection();

        // Site and slope pages open as soon as a project exists. The other steps switch pages only
        // once results are present.
        bool hasProject = !string.IsNullOrWhiteSpace(Editor?.Text);

        switch (stepKey)
        {
            case "site":
                FocusModelingStepParams(
                    new[] { "terrain", "project", "site_retention", "earthwork" },
                    "地形");
                if (hasProject)
                    ShowPage(2);
                SetStatus(
                    UiI18n.Pick(
                        "建模流程 1／5【基地與地形】：請於右側檢視專案基本資料、DEM 地形整地與土石方參數，或於地圖繪製範圍。",
                        "Step 1/5 [Site & Terrain]: Configure project info, DEM grading & earthwork in the right panel, or sketch on the map.",
                        "手順 1/5【敷地・地形】：右パネルでプロジェクト基本情報・DEM 地形造成・土量配分を設定します。"),
                    Theme.Muted);
                break;

            case "hydrology":
                FocusModelingStepParams(
                    new[] { "hydrology", "outflow", "swc" },
                    "雨");
                if (_results.HasValue)
                    ShowPage(1);
                SetStatus(
                    UiI18n.Pick(
                        "建模流程 2／5【水文與雨量】：設定重現期距、設計雨型／Horner 公式、集水區面積、集流時間與逕流係數 C。",
                        "Step 2/5 [Hydrology]: Configure return periods, design hyetograph/IDF, catchment area, Tc & runoff coeff.",
                        "手順 2/5【水文・降雨】：再現期間・設計雨量波形・集水面積・流達時間・流出係数 C を設定します。"),
                    Theme.Muted);
                break;

            case "drain":
                FocusModelingStepParams(
                    new[] { "outflow", "flood2d", "swc", "site_retention" },
                    "滯洪");
                // Page 2 is chosen when any parameter path starts with "flood2d.", otherwise page
                // 1.
                if (_results.HasValue)
                    ShowPage(_allParams.Any(p => p.Path.StartsWith("flood2d.", StringComparison.Ordinal)) ? 2 : 1);
                SetStatus(
                    UiI18n.Pick(
                        "建模流程 3／5【排水／出流／滯洪】：設定排水溝涵、雨水下水道管網、滯洪沉砂池容積、放流孔口與溢流堰。",
                        "Step 3/5 [Drainage]: Configure ditches, storm sewer network, detention pond, orifice & spillway.",
                        "手順 3/5【排水・流出・調整池】：排水溝・管網・調整池容量・放流オリフィス・余水吐を設定します。"),
                    Theme.Muted);
                break;

            case "slope":
                FocusModelingStepParams(
                    new[] { "swc", "geotech" },
                    "邊坡");
                if (hasProject)
                    ShowPage(3);
                SetStatus(
                    UiI18n.Pick(
                        "建模流程 4／5【邊坡／擋土／大地】：設定邊坡地層與地下水位、懸臂／重力／加勁／蛇籠擋土牆、防砂壩、液化與基樁。",
                        "Step 4/5 [Geotech]: Configure 2D slope profiles, retaining walls, check dams, liquefaction & piles.",
                        "手順 4/5【斜面・擁壁・地盤】：斜面断面・地層・地下水位・擁壁・砂防堰堤・液状化・杭基礎を設定します。"),
                    Theme.Muted);
                break;

            case "scenario":
                FocusModelingStepParams(
                    new[] { "jurisdiction", "scenarios", "sweeps", "report", "cad" },
                    "規範");
                // Page 6 is chosen when sweeps exist or the scenario grid has a source, otherwise
                // page 5.
                if (_results.HasValue)
                    ShowPage(_sweeps.Count > 0 || ScenarioGrid.ItemsSource is not null ? 6 : 5);
                SetStatus(
                    UiI18n.Pick(
                        "建模流程 5／5【方案與規範】：選擇設計規範體系、替代方案比較 [[scenarios]]、敏感度掃描與計算書簽證資訊。",
                        "Step 5/5 [Scenarios]: Select design code jurisdiction, alternative scenarios, sweeps & report metadata.",
                        "手順 5/5【ケース・設計基準】：適用設計基準体系・代替ケース比較・感度分析・計算書様式を設定します。"),
                    Theme.Muted);
                break;
        }
    }

    /// <summary>
    /// Section keys are the text before the first dot of each parameter path. Paths with an empty
    /// first segment, such as ".x", are skipped. The first preferred key that exists wins. Example:
    /// for paths hydrology.area and swc.c with the preference list outflow, flood2d, swc, the
    /// section chosen is swc.
    /// </summary>
    private void FocusModelingStepParams(string[] preferredSectionKeys, string fallbackKeyword)
    {
        if (ParamFilter is null)
            return;
        ParamFilter.Clear();

        var available = _allParams
            .Select(p => p.Path.Split('.')[0])
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);

        var highlight = preferredSectionKeys.FirstOrDefault(available.Contains);

        if (highlight is not null)
        {
            SetParamSection(highlight);
            if (ParamSection is not null)
            {
                // Also selects the combo item whose Tag equals the chosen key, so the dropdown
                // matches the section that was set.
                for (int i = 0; i < ParamSection.Items.Count; i++)
                {
                    if (ParamSection.Items[i] is ComboBoxItem ci && ci.Tag is string st &&
                        st == highlight)
                    {
                        ParamSection.SelectedIndex = i;
                        break;
                    }
                }
            }

            return;
        }

        // No preferred section exists, so all sections are shown and a keyword filter is tried
        // instead.
        SetParamSection("");
        if (_allParams.Count > 0 && !string.IsNullOrEmpty(fallbackKeyword))
        {
            ParamFilter.Text = fallbackKeyword;
            // If the keyword leaves the filtered list empty, the filter is cleared again so the
            // panel is not left blank.
            if (_params.Count == 0)
                ParamFilter.Clear();
        }
    }

    internal void SetActiveModelingStep(string stepKey)
    {
        _activeModelingStep = stepKey;
        // A new brush is created on each call. A null key, or one that matches no Tag, leaves
        // every button inactive.
        var highlightBrush = new SolidColorBrush(Color.FromRgb(0x5E, 0xC2, 0xFF));

        foreach (var btn in ModelingStepButtons)
        {
            if (btn is null)
                continue;
            bool active = stepKey is not null && string.Equals(btn.Tag as string, stepKey, StringComparison.Ordinal);
            ModelingStepperProps.SetIsActiveStep(btn, active);
            btn.BorderBrush = active ? highlightBrush : Brushes.Transparent;
            // Inactive buttons return to the NavText resource. FindResource throws if that key
            // cannot be found.
            btn.Foreground = active ? Brushes.White : (Brush)FindResource("NavText");
        }
    }
}
