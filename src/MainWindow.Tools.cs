/*
 * Builds and runs the standalone engineering-tools page inside the main window. It wires the
 * header controls and layout event handlers once. While the page stands alone it hides the project
 * banner and inspector, and it sizes the tool list, form and result panes to the measured width.
 * Header, button and catalog strings are refreshed through lookups keyed by tool name and field
 * key. Promotion collects the active tool's inputs into a typed payload and hands it to a host
 * handler or to a project element, or else reports it as ready. The header controls and captured
 * columns stay null until EnsureToolsLayoutHooks runs, and the other methods skip whatever is
 * still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace HydroStudio;

public partial class MainWindow
{
    // Engineering Tools page (standalone).

    private readonly Dictionary<string, ToolInputEntry> _toolInputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Every column in this list gets the same label width on each dual-pane layout pass, so form
    /// labels line up across rows and groups.
    /// </summary>
    private readonly List<ColumnDefinition> _toolFormLabelCols = new();
    private readonly Dictionary<string, TextBlock> _toolGroupHeaders = new(StringComparer.Ordinal);
    /// <summary>Remembered inputs per tool (field key → SI text).</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _toolDrafts = new(StringComparer.Ordinal);
    /// <summary>The last run's plain-text render (empty after a failed run).</summary>
    private string _toolPlain = "";

    /// <summary>
    /// One-time setup guarded by _toolsHooksAttached. Repeat calls return at once, so event
    /// handlers are not stacked and the header is not rebuilt; without PageTools nothing is
    /// attached and a later call can try again.
    /// </summary>
    private void EnsureToolsLayoutHooks()
    {
        if (_toolsHooksAttached || PageTools == null)
            return;
        // The flag is set before any work, so a call made during setup cannot start a second pass.
        _toolsHooksAttached = true;

        if (ToolList != null)
        {
            // With horizontal scrolling disabled and content stretched, list items size to the
            // visible width instead of widening a sideways scroll range.
            ScrollViewer.SetHorizontalScrollBarVisibility(ToolList, ScrollBarVisibility.Disabled);
            ToolList.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        }

        // Only a first root grid with at least two columns yields the list column; otherwise
        // _toolOuterListCol stays null and the responsive pass leaves the list width alone.
        if (PageTools.Children.OfType<Grid>().FirstOrDefault() is { } rootGrid
            && rootGrid.ColumnDefinitions is { Count: >= 2 })
            _toolOuterListCol = rootGrid.ColumnDefinitions[0];
        if (ToolDualGrid != null)
            _toolInnerSplitter = ToolDualGrid.Children.OfType<GridSplitter>().FirstOrDefault();

        // The header's child is replaced by a DockPanel. Right-docked items are added first, so
        // the promote button ends up at the far right. The crumb is added last without a dock and
        // fills the remaining space through LastChildFill.
        var header = PageTools.Children.OfType<Border>().FirstOrDefault();
        if (header != null)
        {
            header.Padding = new Thickness(14, 7, 14, 7);
            var dock = new DockPanel { LastChildFill = true };

            // Button captions, tooltips and automation names are left empty here;
            // RefreshToolsChromeTexts at the end of this block fills them for the current
            // language.
            _toolPromoteBtn = new Button
            {
                Style = (Style)FindResource("PrimaryButton"),
                Padding = new Thickness(13, 5, 13, 5),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            _toolPromoteBtn.Click += (_, _) => PromoteActiveToolToScratchpad();
            DockPanel.SetDock(_toolPromoteBtn, Dock.Right);
            dock.Children.Add(_toolPromoteBtn);

            _toolRaftWizardBtn = new Button
            {
                Padding = new Thickness(11, 5, 11, 5),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            _toolRaftWizardBtn.Click += (_, _) => OpenRaftPumpWizard();
            DockPanel.SetDock(_toolRaftWizardBtn, Dock.Right);
            dock.Children.Add(_toolRaftWizardBtn);

            // The local copy is captured by the click handler, so the quick menu receives this
            // button itself.
            var rebarHubBtn = _toolRebarHubBtn = new Button
            {
                Padding = new Thickness(11, 5, 11, 5),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            rebarHubBtn.Click += (_, _) => OpenRebarWorkbenchQuickMenu(rebarHubBtn);
            DockPanel.SetDock(rebarHubBtn, Dock.Right);
            dock.Children.Add(rebarHubBtn);

            // Starts with the default hint. UpdateToolHeaderBar replaces it with the active tool's
            // basis, and UpdateToolsResponsiveLayout hides it on pages narrower than 1120.
            _toolHeaderBasisHint = new TextBlock
            {
                Text = ToolboxText.HeaderHintDefault,
                Style = (Style)FindResource("Caption"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 6, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            DockPanel.SetDock(_toolHeaderBasisHint, Dock.Right);
            dock.Children.Add(_toolHeaderBasisHint);

            var crumb = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            _toolHeaderCrumbRoot = new TextBlock
            {
                Text = ToolboxText.CrumbRoot,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // A resource reference, rather than a one-time lookup, keeps the colour following
            // later changes to the "Muted" resource.
            _toolHeaderCrumbRoot.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            crumb.Children.Add(_toolHeaderCrumbRoot);
            var sep = new TextBlock
            {
                Text = "›",
                FontSize = 14,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            sep.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            crumb.Children.Add(sep);
            var badge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 1.5, 7, 1.5),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            // Placeholder category until a tool becomes active; UpdateToolHeaderBar then sets the
            // active tool's category.
            _toolHeaderCategoryBadge = new TextBlock { Text = ToolCatalogText.Category("水理"), FontSize = 11.5, FontWeight = FontWeights.SemiBold };
            _toolHeaderCategoryBadge.SetResourceReference(TextBlock.ForegroundProperty, "Primary");
            badge.Child = _toolHeaderCategoryBadge;
            crumb.Children.Add(badge);
            // Empty until a tool is active.
            _toolHeaderActiveTitle = new TextBlock
            {
                Text = "",
                Style = (Style)FindResource("H2"),
                FontSize = 15.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            crumb.Children.Add(_toolHeaderActiveTitle);
            dock.Children.Add(crumb);
            header.Child = dock;
            RefreshToolsChromeTexts();
        }

        // Visibility, load and split-view changes can each flip whether the page stands alone, so
        // each one re-syncs the chrome and then re-lays out. Size changes only need layout.
        PageTools.IsVisibleChanged += (_, _) =>
        {
            SyncToolsStandaloneChrome();
            UpdateToolsResponsiveLayout();
        };
        PageTools.Loaded += (_, _) =>
        {
            SyncToolsStandaloneChrome();
            UpdateToolsResponsiveLayout();
        };
        PageTools.Unloaded += (_, _) => SyncToolsStandaloneChrome();
        PageTools.SizeChanged += (_, _) => UpdateToolsResponsiveLayout();
        if (ToolDualGrid != null)
            ToolDualGrid.SizeChanged += (_, _) => UpdateToolsDualPaneLayout();
        if (SplitViewSplitter != null)
            SplitViewSplitter.IsVisibleChanged += (_, _) =>
            {
                SyncToolsStandaloneChrome();
                UpdateToolsResponsiveLayout();
            };
        // Runs once immediately, in case the page is already visible and loaded when the hooks
        // attach.
        SyncToolsStandaloneChrome();
        UpdateToolsResponsiveLayout();
    }

    /// <summary>
    /// Two states. While the page is visible, not detached and outside split view, the banner,
    /// inspector and its splitter are hidden, the inspector column is zeroed, and that is recorded.
    /// Otherwise they are restored, but only if this method hid them.
    /// </summary>
    private void SyncToolsStandaloneChrome()
    {
        if (PageTools == null)
            return;
        if (PageTools.IsVisible && !IsPageDetached(ToolsPage) && !IsSplitViewActive)
        {
            _toolsChromeSuppressed = true;
            if (ProjectStatusBanner != null)
                ProjectStatusBanner.Visibility = Visibility.Collapsed;
            if (Inspector != null)
                Inspector.Visibility = Visibility.Collapsed;
            if (InspectorSplitter != null)
                InspectorSplitter.Visibility = Visibility.Collapsed;
            if (InspectorCol != null)
                InspectorCol.Width = new GridLength(0);
            return;
        }
        // Without this guard, every hidden-page event would overwrite banner and inspector state
        // that this method never changed.
        if (!_toolsChromeSuppressed)
            return;
        _toolsChromeSuppressed = false;
        if (ProjectStatusBanner != null)
            ProjectStatusBanner.Visibility = Visibility.Visible;
        if (Inspector != null)
            Inspector.Visibility = Visibility.Visible;
        // A missing toggle counts as off, so the inspector column is restored to 0 rather than
        // 340.
        var on = InspectorToggle?.IsChecked ?? false;
        if (InspectorCol != null)
            InspectorCol.Width = on ? new GridLength(340) : new GridLength(0);
        if (InspectorSplitter != null)
            InspectorSplitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The inspector column follows its toggle, as SyncToolsStandaloneChrome restores it.</summary>
    private void OnInspectorToggle(object sender, RoutedEventArgs e)
    {
        // Uses the same 340-or-0 width and splitter visibility as the restore path in
        // SyncToolsStandaloneChrome, so both paths leave the inspector in the same shape.
        if (InspectorCol == null || InspectorSplitter == null) return;
        var on = InspectorToggle.IsChecked == true;
        InspectorCol.Width = on ? new GridLength(340) : new GridLength(0);
        InspectorSplitter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Adapts the standalone tool page to its actual width.</summary>
    private void UpdateToolsResponsiveLayout()
    {
        if (PageTools == null)
            return;
        // Before the page is measured (ActualWidth 10 or less), the width is estimated as the
        // window width minus DefaultModelTreeHeight, with a floor of 720.
        var width = PageTools.ActualWidth > 10 ? PageTools.ActualWidth : Math.Max(720, ActualWidth - DefaultModelTreeHeight);
        if (_toolOuterListCol != null)
        {
            // Stepped list widths. For example, a width of 1200 passes the 860 and 1060 checks and
            // falls under 1420, giving 236. MinWidth 184 keeps a dragged list from collapsing.
            var listWidth = width < 860 ? 196 : width < 1060 ? 214 : width < 1420 ? 236 : width < 1850 ? 252 : 268;
            _toolOuterListCol.MinWidth = 184;
            _toolOuterListCol.Width = new GridLength(listWidth);
        }
        if (_toolHeaderBasisHint != null)
            _toolHeaderBasisHint.Visibility = width >= 1120 ? Visibility.Visible : Visibility.Collapsed;
        UpdateToolsDualPaneLayout();
    }

    /// <summary>Switches the form and result panes between side-by-side and stacked
    /// layouts depending on the available width, and sizes the form label columns.</summary>
    private void UpdateToolsDualPaneLayout()
    {
        // Needs three columns (form, splitter, result) plus both form containers; otherwise the
        // layout is left untouched.
        if (ToolDualGrid == null || ToolDualGrid.ColumnDefinitions.Count < 3 || ToolFormScroll == null || ToolFormHost == null)
            return;
        var width = ToolDualGrid.ActualWidth;
        if (width <= 10)
        {
            // An unmeasured grid is estimated from the page: page width minus list width minus 36,
            // at least 420. For example, 1000 - 236 - 36 = 728, which lays out side by side.
            var pageWidth = PageTools?.ActualWidth > 10 ? PageTools.ActualWidth : Math.Max(760, ActualWidth - DefaultModelTreeHeight);
            var listWidth = _toolOuterListCol?.Width.Value ?? 236;
            width = Math.Max(420, pageWidth - listWidth - 36);
        }
        // Below 640 the form is stacked with the results instead of sitting beside them.
        var single = width < 640;
        var formCol = ToolDualGrid.ColumnDefinitions[0];
        var splitCol = ToolDualGrid.ColumnDefinitions[1];
        var resultCol = ToolDualGrid.ColumnDefinitions[2];
        if (single)
        {
            // ToolFormHost moves only on the transition. It is taken out of the scroll viewer
            // before going into the stacked slot, because a WPF element can have only one logical
            // parent. The slot takes it only when empty.
            if (!_toolsSingleColumnMode)
            {
                _toolsSingleColumnMode = true;
                if (ToolFormScroll.Content == ToolFormHost)
                    ToolFormScroll.Content = null;
                if (_toolStackedFormSlot != null && _toolStackedFormSlot.Child == null)
                    _toolStackedFormSlot.Child = ToolFormHost;
            }
            ToolFormScroll.Visibility = Visibility.Collapsed;
            if (_toolInnerSplitter != null)
                _toolInnerSplitter.Visibility = Visibility.Collapsed;
            // The form and splitter columns shrink to zero and the star result column takes
            // everything. MaxWidth is reset so an earlier side-by-side clamp does not linger.
            formCol.MinWidth = 0;
            formCol.MaxWidth = double.PositiveInfinity;
            formCol.Width = new GridLength(0);
            splitCol.Width = new GridLength(0);
            resultCol.MinWidth = 220;
            resultCol.Width = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            // Read before the flag is cleared; it forces the star proportions to be reapplied
            // below when returning from stacked mode.
            var leavingSingle = _toolsSingleColumnMode;
            if (_toolsSingleColumnMode)
            {
                _toolsSingleColumnMode = false;
                if (_toolStackedFormSlot != null && _toolStackedFormSlot.Child == ToolFormHost)
                    _toolStackedFormSlot.Child = null;
                if (ToolFormScroll.Content == null)
                    ToolFormScroll.Content = ToolFormHost;
            }
            else if (ToolFormScroll.Content == null
                && (_toolStackedFormSlot == null || _toolStackedFormSlot.Child == null))
            {
                ToolFormScroll.Content = ToolFormHost;
            }
            ToolFormScroll.Visibility = Visibility.Visible;
            if (_toolInnerSplitter != null)
                _toolInnerSplitter.Visibility = Visibility.Visible;
            // Bounds depend on width. At 900: min 292, max Clamp(432, 340, 520) = 432. At 700: min
            // 268, and 336 is raised to 340.
            double minForm = width < 780 ? 268 : 292;
            var maxForm = Math.Clamp(width * 0.48, 340, 520);
            formCol.MinWidth = minForm;
            formCol.MaxWidth = maxForm;
            splitCol.Width = new GridLength(8);
            resultCol.MinWidth = width < 780 ? 290 : 330;
            // The first side-by-side pass, or a return from stacked mode, resets to 0.84:1.16
            // stars, so the form gets about 42%. Later passes keep the current width and clamp
            // only an absolute width that falls outside the new bounds.
            if (!_toolsSplitterInitialized || leavingSingle)
            {
                _toolsSplitterInitialized = true;
                formCol.Width = new GridLength(0.84, GridUnitType.Star);
                resultCol.Width = new GridLength(1.16, GridUnitType.Star);
            }
            else if (formCol.Width.IsAbsolute
                && (formCol.Width.Value < minForm || formCol.Width.Value > maxForm))
            {
                formCol.Width = new GridLength(Math.Clamp(formCol.Width.Value, minForm, maxForm));
            }
        }
        // Estimated form width for label sizing. Stacked: grid width - 18, at least 260. Side by
        // side: the measured column width once above 40, else 42% of the grid clamped to 272–500.
        var formWidth = single
            ? Math.Max(260, width - 18)
            : formCol.ActualWidth > 40 ? formCol.ActualWidth : Math.Clamp(width * 0.42, 272, 500);
        // For example, a form width of 400 gives (400 - 40) * 0.42 = 151.2, rounded to 151, which
        // lies inside the 106–184 band.
        var labelWidth = Math.Round(Math.Clamp((formWidth - 40) * 0.42, 106, 184));
        foreach (var col in _toolFormLabelCols)
            col.Width = new GridLength(labelWidth);
    }

    /// <summary>The search box has an overlaid "Search ... tools" label. Keep it
    /// consistent with the actual catalogue size after localization/search state changes.</summary>
    private void UpdateToolSearchPlaceholderText()
    {
        if (ToolSearchPlaceholder == null)
            return;
        // A null or empty catalogue falls back to the wording without a count.
        var count = _tools?.Count ?? 0;
        ToolSearchPlaceholder.Text = count > 0
            ? UiI18n.Pick($"搜尋 {count} 項工程工具…", $"Search {count} engineering tools...",
                $"{count} 件のツールを検索…")
            : UiI18n.Pick("搜尋工程工具…", "Search engineering tools...", "ツールを検索…");
    }

    /// <summary>Rebuild the active tool and selected-row chrome after a language change.</summary>
    private void UpdateToolHeaderBar()
    {
        // Shared chrome is refreshed first. List items are rebuilt only when their recorded
        // language differs from the current one. With no active tool the method stops here,
        // leaving the default hint set by RefreshToolsChromeTexts.
        UpdateToolSearchPlaceholderText();
        RefreshToolsChromeTexts();
        if (_tools != null && !string.Equals(_toolListLang, UiI18n.CurrentLanguage, StringComparison.Ordinal))
            RebuildToolListItems();
        if (_tool == null)
            return;
        if (_toolHeaderCategoryBadge != null)
            _toolHeaderCategoryBadge.Text = ToolCatalogText.Category(_tool.Category);
        if (_toolHeaderActiveTitle != null)
            _toolHeaderActiveTitle.Text = ToolTitleText(_tool);
        if (_toolHeaderBasisHint != null)
            _toolHeaderBasisHint.Text = ToolboxText.HeaderBasisHint(ToolBasisText(_tool));
    }

    private void RefreshToolsChromeTexts()
    {
        if (_toolHeaderCrumbRoot is not null)
            _toolHeaderCrumbRoot.Text = ToolboxText.CrumbRoot;
        // The default hint is restored only when no tool is active; otherwise the tool's basis
        // text set by UpdateToolHeaderBar stays.
        if (_toolHeaderBasisHint is not null && _tool is null)
            _toolHeaderBasisHint.Text = ToolboxText.HeaderHintDefault;
        if (_toolPromoteBtn is not null)
        {
            _toolPromoteBtn.Content = ToolboxText.PromoteButton;
            _toolPromoteBtn.ToolTip = ToolboxText.PromoteButtonTip;
            AutomationProperties.SetName(_toolPromoteBtn, ToolboxText.PromoteButtonName);
        }
        if (_toolRaftWizardBtn is not null)
        {
            _toolRaftWizardBtn.Content = ToolboxText.RaftWizardButton;
            _toolRaftWizardBtn.ToolTip = ToolboxText.RaftWizardTip;
            AutomationProperties.SetName(_toolRaftWizardBtn, ToolboxText.RaftWizardName);
        }
        if (_toolRebarHubBtn is not null)
        {
            _toolRebarHubBtn.Content = ToolboxText.RebarHubButton;
            _toolRebarHubBtn.ToolTip = ToolboxText.RebarHubTip;
            AutomationProperties.SetName(_toolRebarHubBtn, ToolboxText.RebarHubName);
        }
    }

    /// <summary>
    /// These helpers pass the tool name (and field key) together with the definition's own text to
    /// ToolCatalogText.
    /// </summary>
    private static string ToolTitleText(ToolDef t) => ToolCatalogText.Title(t.Name, t.Title);
    private static string ToolSummaryText(ToolDef t) => ToolCatalogText.Summary(t.Name, t.Summary);
    private static string ToolBasisText(ToolDef t) => ToolCatalogText.Basis(t.Name, t.Basis);
    private static string ToolFieldLabelText(ToolDef t, ToolField f) => ToolCatalogText.FieldLabel(t.Name, f.Key, f.Label);

    private static string ToolGroupLabelText(ToolDef t, string group)
    {
        // Uses the label of the tool's group entry whose key matches; with no Groups list or no
        // match, the group key itself is used.
        var raw = t.Groups?.FirstOrDefault(g => g.Key == group)?.Label ?? group;
        return ToolCatalogText.Group(group, raw);
    }

    /// <summary>
    /// Null or empty help returns "" without a catalog lookup.
    /// </summary>
    private static string ToolFieldHelpText(ToolDef t, ToolField f)
        => string.IsNullOrEmpty(f.Help) ? "" : ToolCatalogText.FieldHelp(t.Name, f.Key, f.Help);

    /// <summary>
    /// Choice values are kept as they are and only labels are localized, so stored input values
    /// remain valid across languages. A new list is built on each call.
    /// </summary>
    private static List<ToolChoice> LocalizedToolChoices(ToolDef t, ToolField f)
        => f.Choices.Select(c => new ToolChoice(c.Value, ToolCatalogText.Choice(t.Name, f.Key, c.Value, c.Label))).ToList();

    /// <summary>
    /// Localizes only when the shown unit exactly equals the field's declared unit. Any other shown
    /// text, or an empty string, is returned unchanged.
    /// </summary>
    private static string ToolUnitText(ToolDef t, ToolField f, string shown)
        => shown.Length > 0 && string.Equals(shown, f.Unit, StringComparison.Ordinal)
            ? ToolCatalogText.FieldUnit(t.Name, f.Key, f.Unit)
            : shown;

    /// <summary>
    /// Three outcomes follow a successful payload build: the host handler receives it, or a project
    /// element is created from the tool, or the payload is reported as ready. Input errors stop
    /// before any of these.
    /// </summary>
    internal void PromoteActiveToolToScratchpad()
    {
        if (_tool == null) return;
        var payload = BuildActiveToolExportPayload(out var exprErr, out var paramCount);
        if (payload == null || exprErr != null)
        {
            SetStatus(ToolboxText.FixInputBeforePromote(exprErr), Theme.Warning);
            if (_toolStatus != null) { _toolStatus.Text = ToolboxText.FixInputFirst(exprErr); _toolStatus.Foreground = Theme.Warning; }
            return;
        }
        if (PromoteToolToScratchpadRequested is not null)
        {
            // Both values are cleared before the handler runs, so only what this call's handler
            // sets is read afterwards.
            LastToolExportNotice = null;
            LastToolExportRefused = false;
            PromoteToolToScratchpadRequested(_tool.Name, payload);
            // A refusal shows inline only when the handler also leaves a notice. Otherwise the
            // success path below runs.
            if (LastToolExportRefused && LastToolExportNotice != null)
            {
                if (_toolStatus != null) { _toolStatus.Text = LastToolExportNotice; _toolStatus.Foreground = Theme.Danger; }
                return;
            }
            // A notice left by an accepted export is appended, and both the status bar and the
            // inline status switch from success to warning colour.
            var done = ToolboxText.PromotedToScratchpad(ToolTitleText(_tool), paramCount);
            if (!string.IsNullOrEmpty(LastToolExportNotice))
                done += " " + LastToolExportNotice;
            SetStatus(done, string.IsNullOrEmpty(LastToolExportNotice) ? Theme.Success : Theme.Warning);
            if (_toolStatus != null)
            {
                _toolStatus.Text = done;
                _toolStatus.Foreground = string.IsNullOrEmpty(LastToolExportNotice) ? Theme.Success : Theme.Warning;
            }
            return;
        }
        // This path needs non-blank editor text, at least one parameter and
        // CanCreateProjectElement to agree.
        if (!string.IsNullOrWhiteSpace(Editor?.Text)
            && _allParams.Count > 0
            && CanCreateProjectElement(_tool.Name, out _, out _))
        {
            CreateProjectElementFromTool(null, out _);
            return;
        }
        // No host (e.g. opened standalone): report that the payload is ready and keep
        // the inline status neutral.
        var msg = ToolboxText.PromotePayloadReady(ToolTitleText(_tool), paramCount);
        // The status bar shows success while the inline status uses the primary colour.
        SetStatus(msg, Theme.Success);
        if (_toolStatus != null) { _toolStatus.Text = msg; _toolStatus.Foreground = Theme.Primary; }
    }

    /// <summary>Snapshots the active tool's current fields as an InputJson payload
    /// (the same shape as an editor run), for promotion into the workbench.</summary>
    internal Dictionary<string, object> BuildActiveToolExportPayload(out string exprErr, out int paramCount)
    {
        // Both outputs are set first, so every early return leaves defined values.
        paramCount = 0;
        exprErr = null;
        if (_tool == null) return null;
        // Any expression error in the collected inputs yields a null payload with the error passed
        // back.
        var vals = CollectCurrentSiInputs(out _, out exprErr);
        if (exprErr != null) return null;
        var p = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var f in _tool.Fields)
        {
            // Fields absent from the collected inputs are left out of the payload entirely.
            if (!vals.TryGetValue(f.Key, out var raw))
                continue;
            // Conversion by kind. Bool is true only for exact "true". Choice stays a string.
            // Integer fields parse as invariant ints, and anything else tries a finite double. For
            // example, "2.5" on an integer field fails int parsing and becomes 2.5. "NaN" parses
            // but is not finite, so it stays the raw string.
            if (f.Kind == "bool")
                p[f.Key] = raw == "true";
            else if (f.Kind == "choice")
                p[f.Key] = raw;
            else if (IsIntField(f) && int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var iv))
                p[f.Key] = iv;
            else if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dv) && double.IsFinite(dv))
                p[f.Key] = dv;
            else
                p[f.Key] = raw;
        }
        // Counted before the two metadata keys are added, so the count covers only tool fields.
        paramCount = p.Count;
        // SI unit context and catalog language.
        p["_market"] = EffectiveToolMarket;
        // Metadata keys use a leading underscore.
        p["_locale"] = UiI18n.CurrentLanguage;
        return p;
    }
}
