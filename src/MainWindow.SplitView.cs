/*
 * Lets one content page fill the host, or shows a split view with the primary page beside a
 * secondary page chosen in SplitPageBox, and can move one page at a time into a separate floating
 * window. SetSplitView resizes the two pane columns and hands the secondary page to
 * AssignSecondaryPageCore. Turning split view off moves the secondary page back into the primary
 * slot. DetachPageToWindow takes a page out of PageHost and hosts it in a ContentControl inside a
 * newly built window. RestoreDetachedElementToPageHost puts it back, either when the user closes
 * that window or through DockBackDetachedWindow. The _syncingSplitUi and _syncingDetachedUi flags
 * make the selection handlers ignore combo box changes that the code makes itself.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Turns split view on or off and returns early if any required layout element is missing.
    /// preferredSecondary is used only if it is in range, differs from the primary page and is not
    /// floating; otherwise PickDefaultSecondaryPage chooses the page.
    /// </summary>
    internal void SetSplitView(bool on, int preferredSecondary = -1)
    {
        if (PrimaryPaneCol is null || SecondaryPaneCol is null || SplitViewSplitter is null || SplitSecondaryHeader is null)
            return;
        EnsureSplitPageItems();
        var pages = Pages;
        if (!on)
        {
            // An out-of-range index, such as -1 when no secondary page is assigned, skips
            // restoring a page.
            if (_splitSecondaryPage >= 0 && _splitSecondaryPage < pages.Length)
            {
                var old = _splitSecondaryPage;
                // HGL playback stops only when page 1 leaves the secondary pane and is neither the
                // primary page nor floating, so nothing else still shows it.
                if (old == 1 && _primaryPage != 1 && !IsPageDetached(1))
                    StopHglPlayback();
                // A floating page stays in its window. Only a docked page is moved back to the
                // primary slot, and it is hidden unless it is also the primary page.
                if (!IsPageDetached(old))
                {
                    PlaceInPrimarySlot(pages[old]);
                    if (old != _primaryPage)
                        pages[old].Visibility = Visibility.Collapsed;
                }
            }
            _splitSecondaryPage = -1;
            PrimaryPaneCol.Width = new GridLength(1, GridUnitType.Star);
            // MinWidth is reset before the width is set to zero, because the 260 minimum from
            // split mode would otherwise keep the column open.
            SecondaryPaneCol.MinWidth = 0;
            SecondaryPaneCol.Width = new GridLength(0);
            SplitViewSplitter.Visibility = Visibility.Collapsed;
            SplitSecondaryHeader.Visibility = Visibility.Collapsed;
            if (SecondaryEmptyPage is not null) SecondaryEmptyPage.Visibility = Visibility.Collapsed;
            if (SplitViewButton is not null) SplitViewButton.Content = UiI18n.Pick("◫ 並排檢視", "◫ Split", "◫ 2画面並立");
            AdjustReportNavWidth();
            return;
        }
        // The primary page is the checked navigation item. If none is checked, it falls back to
        // _primaryPage, or to page 0 when that is unset.
        var primary = Array.FindIndex(NavItems, n => n.IsChecked == true);
        if (primary < 0)
            primary = _primaryPage >= 0 ? _primaryPage : 0;
        _primaryPage = primary;
        var second = preferredSecondary >= 0 && preferredSecondary < pages.Length && preferredSecondary != primary && !IsPageDetached(preferredSecondary)
            ? preferredSecondary
            : PickDefaultSecondaryPage(primary);
        // Star sizes of 1.15 and 1 give the primary pane about 53.5% of the shared width (1.15 /
        // 2.15). The secondary pane never goes below 260.
        PrimaryPaneCol.Width = new GridLength(1.15, GridUnitType.Star);
        SecondaryPaneCol.MinWidth = 260;
        SecondaryPaneCol.Width = new GridLength(1, GridUnitType.Star);
        SplitViewSplitter.Visibility = Visibility.Visible;
        SplitSecondaryHeader.Visibility = Visibility.Visible;
        if (SplitViewButton is not null) SplitViewButton.Content = UiI18n.Pick("◫ 單欄檢視", "◫ Single", "◫ 単画面");
        AssignSecondaryPageCore(second);
    }

    internal void ToggleSplitViewFromPalette()
    {
        SetSplitView(!IsSplitViewActive);
    }

    private void OnSplitViewToggle(object sender, RoutedEventArgs e)
    {
        SetSplitView(!IsSplitViewActive);
    }

    private void OnCloseSplitView(object sender, RoutedEventArgs e)
    {
        SetSplitView(false);
    }

    /// <summary>
    /// Shows the current secondary page through ShowPage and does nothing outside split view.
    /// </summary>
    private void OnSwapSplitPanes(object sender, RoutedEventArgs e)
    {
        if (!IsSplitViewActive) return;
        ShowPage(_splitSecondaryPage);
    }

    /// <summary>
    /// Picking a floating page reverts the selection and activates its window. Picking the primary
    /// page reverts the selection and shows that page through ShowPage. Any other page becomes the
    /// new secondary page.
    /// </summary>
    private void OnSplitPageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSplitUi || !IsSplitViewActive || SplitPageBox is null) return;
        var idx = SplitPageBox.SelectedIndex;
        if (idx < 0 || idx >= Pages.Length) return;
        if (IsPageDetached(idx))
        {
            // The guard flag stops this reverting assignment from running the handler again.
            _syncingSplitUi = true;
            try { SplitPageBox.SelectedIndex = _splitSecondaryPage; }
            finally { _syncingSplitUi = false; }
            _detachedWin?.Activate();
            SetStatus(ViewExtrasText.AlreadyFloating(SplitPageLabels[idx]), Theme.Muted);
            return;
        }
        if (idx == _primaryPage)
        {
            _syncingSplitUi = true;
            try { SplitPageBox.SelectedIndex = _splitSecondaryPage; }
            finally { _syncingSplitUi = false; }
            ShowPage(idx);
            return;
        }
        AssignSecondaryPageCore(idx);
    }

    /// <summary>
    /// Decides whether the placeholder hint covers the secondary pane. The first matching branch
    /// sets the hint, and a null hint hides the placeholder.
    /// </summary>
    internal void UpdateSecondaryEmpty()
    {
        if (SecondaryEmptyPage is null) return;
        if (!IsSplitViewActive)
        {
            SecondaryEmptyPage.Visibility = Visibility.Collapsed;
            return;
        }
        var idx = _splitSecondaryPage;
        // For page 3 without results, draft slopes are built from the editor text when none exist
        // yet, so the checks below see the new HasAnyDraftSection state.
        if (idx == 3 && _results is null && !HasAnyDraftSection &&
            !string.IsNullOrWhiteSpace(Editor?.Text))
            RefreshDraftSlopes();

        string? hint = null;
        // These two branches set null so that page 3 with drafts, and page 2 with a map preview,
        // show their content instead of falling into the generic no-results branch.
        if (idx == 3 && _results is null && HasAnyDraftSection)
            hint = null;
        else if (idx == 2 && _results is null && _mapDiagActive && (Map?.HasPreviewNetwork ?? false))
            hint = null;
        else if (idx is not (0 or 8 or 10) && _results is null)
            hint = _running ? ViewExtrasText.HintRunning
                : ViewExtrasText.HintNoResults(SplitPageLabels[8], SplitPageLabels[ToolsPage]);
        else if (idx == 3 && _slopes.Count == 0 && !HasAnyDraftSection && SlopeBox.Items.Count == 0)
            hint = ViewExtrasText.HintNoSlopes;
        else if (idx == 6 && ScenarioGrid.ItemsSource is null && _sweeps.Count == 0)
            hint = _resultFast ? ViewExtrasText.HintFastNoScenarios : ViewExtrasText.HintNoScenarios;
        SecondaryEmptyPage.Visibility = hint is null ? Visibility.Collapsed : Visibility.Visible;
        if (hint is not null)
            SecondaryEmptyHint.Text = hint;
    }

    /// <summary>
    /// In split view with page 7 docked, the nav card width follows the width of the pane that
    /// holds page 7. Before layout, when ActualWidth is 0, it uses 48% of PageHost. For example, a
    /// 600-wide pane gives 156 and a 700-wide pane gives 210. If PageHost also measures 0, the
    /// result is 210.
    /// </summary>
    internal void AdjustReportNavWidth()
    {
        if (ReportNavCard is null || ReportPage is null || PageHost is null) return;
        if (IsSplitViewActive && !IsPageDetached(7))
        {
            var paneW = _splitSecondaryPage == 7 ? SecondaryPaneCol.ActualWidth : PrimaryPaneCol.ActualWidth;
            if (paneW <= 0) paneW = PageHost.ActualWidth * 0.48;
            ReportNavCard.Width = paneW > 0 && paneW < 680 ? 156 : 210;
            // A NaN width lets the page stretch inside the pane, up to 816.
            ReportPage.Width = double.NaN;
            ReportPage.MaxWidth = 816;
            ReportPage.HorizontalAlignment = HorizontalAlignment.Stretch;
            return;
        }
        // In single or floating mode the page has a fixed 816 width and is centred beside a
        // 250-wide nav card.
        ReportNavCard.Width = 250;
        ReportPage.MaxWidth = double.PositiveInfinity;
        ReportPage.Width = 816;
        ReportPage.HorizontalAlignment = HorizontalAlignment.Center;
    }

    /// <summary>
    /// The floating window counts as open only when both the window and its page index are set.
    /// </summary>
    internal bool IsDetachedWindowOpen => _detachedWin is not null && _detachedPageIdx >= 0;

    internal int DetachedPageIndex => _detachedPageIdx;

    internal Window? DetachedWindow => _detachedWin;

    private void OnDetachViewToggle(object sender, RoutedEventArgs e)
    {
        if (IsDetachedWindowOpen)
            DockBackDetachedWindow(showInPrimary: true);
        else
            DetachPageToWindow();
    }

    private void OnSplitDetachSecondary(object sender, RoutedEventArgs e)
    {
        if (IsSplitViewActive && _splitSecondaryPage >= 0)
            DetachPageToWindow(_splitSecondaryPage);
    }

    /// <summary>
    /// An out-of-range pageIdx falls back to the secondary page in split view, otherwise to the
    /// primary page. Any page that is already floating is docked back first, so only one page
    /// floats at a time.
    /// </summary>
    internal void DetachPageToWindow(int pageIdx = -1)
    {
        var pages = Pages;
        var idx = pageIdx;
        if (idx < 0 || idx >= pages.Length)
            idx = IsSplitViewActive && _splitSecondaryPage >= 0 ? _splitSecondaryPage : _primaryPage;
        if (IsDetachedWindowOpen)
            DockBackDetachedWindow(showInPrimary: false);

        // The page first leaves its docked role. As the secondary page it closes split view. As
        // the primary page it makes the main area show another page.
        if (IsSplitViewActive && _splitSecondaryPage == idx)
            SetSplitView(false);
        else if (_primaryPage == idx)
        {
            var fallback = PickDefaultSecondaryPage(idx);
            ShowPage(fallback);
        }

        var page = pages[idx];
        // The page must leave PageHost before it becomes ContentControl content, because a WPF
        // element can have only one logical parent.
        if (PageHost.Children.Contains(page))
            PageHost.Children.Remove(page);
        // Made visible because it may have been collapsed while hidden in the main window.
        page.Visibility = Visibility.Visible;
        if (idx == ToolsPage)
            EnsureToolsPage();
        if (idx == 3 && _results is null)
            RefreshDraftSlopes();
        _detachedPageIdx = idx;

        var root = new DockPanel();
        // SetResourceReference keeps these colours following later changes to the theme resources.
        root.SetResourceReference(Panel.BackgroundProperty, "Bg");
        // The new window starts at the main window's zoom. SetUiZoom later updates it through
        // _detachedWin.Content.
        if (Math.Abs(_uiZoomScale - 1.0) > 0.0001)
            root.LayoutTransform = new ScaleTransform(_uiZoomScale, _uiZoomScale);

        var bar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 6, 12, 6)
        };
        bar.SetResourceReference(Border.BackgroundProperty, "SurfaceAlt");
        bar.SetResourceReference(Border.BorderBrushProperty, "Line");
        var barRow = new DockPanel { LastChildFill = false };
        var label = new TextBlock
        {
            Text = ViewExtrasText.DetachedLabel,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        _detachedLabel = label;
        var pageBox = new ComboBox { Width = 172, VerticalAlignment = VerticalAlignment.Center };
        _detachedPageBox = pageBox;
        foreach (var label0 in SplitPageLabels)
            pageBox.Items.Add(label0);
        // The initial selection is made under the guard flag and before the handler is attached,
        // so it does not detach the page a second time.
        _syncingDetachedUi = true;
        pageBox.SelectedIndex = idx;
        _syncingDetachedUi = false;
        pageBox.SelectionChanged += OnDetachedPageSelectionChanged;
        var runBtn = new Button
        {
            Content = ViewExtrasText.DetachedRun,
            Style = (Style)FindResource("SmallButton"),
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = ViewExtrasText.DetachedRunTip
        };
        _detachedRunButton = runBtn;
        // The Run button and F5 in this window both call the main window's OnRun.
        runBtn.Click += (_, _) => OnRun(this, new RoutedEventArgs());
        var dock = new Button
        {
            Content = PresentationText.DockToMain,
            Style = (Style)FindResource("PrimaryButton"),
            Padding = new Thickness(12, 4, 12, 4),
            ToolTip = ViewExtrasText.DetachedDockTip
        };
        _detachedDockButton = dock;
        // The dock button sits on the right edge. With LastChildFill off, the other bar items
        // stack from the left.
        DockPanel.SetDock(dock, Dock.Right);
        dock.Click += (_, _) => DockBackDetachedWindow(showInPrimary: true);
        _detachedInfoText = new TextBlock
        {
            Text = ProjectName?.Text ?? "HyGeoWorks",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
            Foreground = Theme.Muted,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        barRow.Children.Add(label);
        barRow.Children.Add(pageBox);
        barRow.Children.Add(runBtn);
        barRow.Children.Add(dock);
        barRow.Children.Add(_detachedInfoText);
        bar.Child = barRow;
        DockPanel.SetDock(bar, Dock.Top);

        _detachedHost = new ContentControl
        {
            Content = page,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        root.Children.Add(bar);
        root.Children.Add(_detachedHost);

        _detachedWin = new Window
        {
            Title = ViewExtrasText.DetachedTitle(SplitPageLabels[idx]),
            Width = 1040,
            Height = 760,
            MinWidth = 620,
            MinHeight = 460,
            FontFamily = FontFamily,
            FontSize = FontSize,
            Content = root,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        _detachedWin.SetResourceReference(Control.BackgroundProperty, "Bg");
        _detachedWin.SetResourceReference(Control.ForegroundProperty, "Ink");
        _detachedWin.PreviewKeyDown += (_, ke) =>
        {
            if (ke.Key == Key.F5)
            {
                OnRun(this, new RoutedEventArgs());
                ke.Handled = true;
            }
        };
        // When the user closes the window, the page is restored here. When DockBackDetachedWindow
        // closes it, _closingDetachedInternally skips this step because the restore has already
        // run.
        _detachedWin.Closed += (_, _) =>
        {
            if (!_closingDetachedInternally)
                RestoreDetachedElementToPageHost(false);
        };
        // Show opens the window modelessly, so the main window stays usable.
        _detachedWin.Show();

        if (DetachViewButton is not null)
            DetachViewButton.Content = UiI18n.Pick("📌 歸位視窗", "📌 Dock", "📌 結合");
        AdjustReportNavWidth();
        UpdatePageEmpty(_primaryPage);
        SetStatus(ViewExtrasText.Detached(SplitPageLabels[idx]), Theme.Success);
    }

    /// <summary>
    /// Choosing another page re-runs DetachPageToWindow, which docks the current page and opens a
    /// new window for the chosen one.
    /// </summary>
    private void OnDetachedPageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDetachedUi || _detachedPageBox is null || !IsDetachedWindowOpen) return;
        var idx = _detachedPageBox.SelectedIndex;
        if (idx < 0 || idx >= Pages.Length || idx == _detachedPageIdx) return;
        DetachPageToWindow(idx);
    }

    /// <summary>
    /// Returns early when nothing is floating. The flag is set before Close so the Closed handler
    /// does not restore the page twice. The finally block clears the window fields even if Close
    /// throws.
    /// </summary>
    internal void DockBackDetachedWindow(bool showInPrimary = false)
    {
        if (_detachedWin is null && _detachedPageIdx < 0) return;
        var idx = _detachedPageIdx;
        var win = _detachedWin;
        _closingDetachedInternally = true;
        try
        {
            RestoreDetachedElementToPageHost(false);
            win?.Close();
        }
        finally
        {
            _closingDetachedInternally = false;
            _detachedWin = null;
            _detachedHost = null;
            _detachedPageBox = null;
            _detachedInfoText = null;
        }
        // Uses idx captured earlier, because the restore resets _detachedPageIdx to -1.
        if (showInPrimary && idx >= 0 && idx < Pages.Length)
            ShowPage(idx);
        SetStatus(ViewExtrasText.Docked, Theme.Muted);
    }

    /// <summary>
    /// Resets the floating index first, then returns the page to PageHost. The page is visible
    /// there only if it is the primary page.
    /// </summary>
    private void RestoreDetachedElementToPageHost(bool showInPrimary)
    {
        var idx = _detachedPageIdx;
        _detachedPageIdx = -1;
        // Clearing Content detaches the page from the window so PageHost can take it as a child
        // again.
        if (_detachedHost is not null) _detachedHost.Content = null;
        if (idx >= 0 && idx < Pages.Length)
        {
            var page = Pages[idx];
            if (!PageHost.Children.Contains(page))
                PageHost.Children.Add(page);
            PlaceInPrimarySlot(page);
            page.Visibility = idx == _primaryPage ? Visibility.Visible : Visibility.Collapsed;
        }
        _detachedWin = null;
        _detachedHost = null;
        _detachedPageBox = null;
        _detachedInfoText = null;
        if (DetachViewButton is not null)
            DetachViewButton.Content = UiI18n.Pick("❐ 拆出視窗", "❐ Float", "❐ 別窓分離");
        AdjustReportNavWidth();
        if (showInPrimary && idx >= 0)
            ShowPage(idx);
        else
            UpdatePageEmpty(_primaryPage);
    }

    /// <summary>
    /// Adds the project name to the title and info text, with a fixed fallback name when
    /// ProjectName is null.
    /// </summary>
    internal void RefreshDetachedWindowTitle()
    {
        if (_detachedWin is null || _detachedPageIdx < 0 || _detachedPageIdx >= SplitPageLabels.Length) return;
        var project = ProjectName?.Text ?? "HyGeoWorks";
        _detachedWin.Title = ViewExtrasText.DetachedTitleWithProject(SplitPageLabels[_detachedPageIdx], project);
        if (_detachedInfoText is not null)
            _detachedInfoText.Text = project;
    }

    /// <summary>
    /// Rebuilds both page combo boxes and the floating window's texts in the current language. The
    /// guard flags keep the rebuild from switching pages.
    /// </summary>
    internal void RefreshPanelsAfterLanguageSwitch()
    {
        if (SplitPageBox is { Items.Count: > 0 })
        {
            var idx = SplitPageBox.SelectedIndex;
            _syncingSplitUi = true;
            try
            {
                // Clearing Items resets the selection, so the index is saved beforehand and
                // restored afterwards.
                SplitPageBox.Items.Clear();
                foreach (var label in SplitPageLabels)
                    SplitPageBox.Items.Add(label);
                SplitPageBox.SelectedIndex = idx;
            }
            finally
            {
                _syncingSplitUi = false;
            }
        }
        if (IsDetachedWindowOpen)
        {
            if (_detachedPageBox is not null)
            {
                _syncingDetachedUi = true;
                try
                {
                    _detachedPageBox.Items.Clear();
                    foreach (var label in SplitPageLabels)
                        _detachedPageBox.Items.Add(label);
                    _detachedPageBox.SelectedIndex = _detachedPageIdx;
                }
                finally
                {
                    _syncingDetachedUi = false;
                }
            }
            if (_detachedLabel is not null)
                _detachedLabel.Text = ViewExtrasText.DetachedLabel;
            if (_detachedRunButton is not null)
            {
                _detachedRunButton.Content = ViewExtrasText.DetachedRun;
                _detachedRunButton.ToolTip = ViewExtrasText.DetachedRunTip;
            }
            if (_detachedDockButton is not null)
            {
                _detachedDockButton.Content = PresentationText.DockToMain;
                _detachedDockButton.ToolTip = ViewExtrasText.DetachedDockTip;
            }
            if (_detachedWin is not null && _detachedPageIdx >= 0 && _detachedPageIdx < SplitPageLabels.Length)
                _detachedWin.Title = ViewExtrasText.DetachedTitle(SplitPageLabels[_detachedPageIdx]);
        }
        RefreshFloatingSlotsLanguage();
        if (HglPlayButton is not null)
            HglPlayButton.Content = _hglTimer?.IsEnabled == true ? ProfileChartText.Pause : ProfileChartText.Play;
        UpdatePerspectiveCapsuleUI();
        UpdateSecondaryEmpty();
        _scenarioPinBoard?.RefreshUiLanguage();
        _tornadoPanel?.RefreshUiLanguage();
    }

}
