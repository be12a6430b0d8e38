/*
 * Controls which parameters the list shows, based on the project perspective held by
 * ProjectPerspectiveManager, and also handles section choice, group expansion and short field
 * highlighting. A perspective is switched at load or from the capsule button's menu. Each switch
 * sets the manager's state and recomputes the non-empty groups it keeps, saves the choice to
 * settings unless a snapshot, self-test or UX-test directory is set, then reapplies the filter and
 * refreshes the default view of _params. EnsurePerspectiveCollectionFilterAttached attaches that
 * view's filter and grouping once; UpdateSectionChoices calls it before building the section
 * dropdown. _temporarilyRevealedPath is cleared on every switch; while it is set, the filter can
 * show one path outside the perspective.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using static HydroStudio.Theme;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTreeView = System.Windows.Controls.TreeView;

namespace HydroStudio;

public partial class MainWindow
{
    #region M6: Flash

    /// <summary>使指定欄位閃爍數次引導視線。</summary>
    internal void FlashParams(IEnumerable<ParamItem> items)
    {
        // The input is copied to a list so the timer clears exactly the items it set, even if the
        // input is a lazy or one-shot sequence.
        var targets = items.ToList();
        foreach (var p in targets) p.Flash = true;
        // The sequence number is bumped on every call so that overlapping flashes can be told apart; the
        // third field is true when every target reports Flash after it was set.
        LastFlash = (targets, LastFlash.seq + 1, targets.All(p => p.Flash));
        // Each call starts its own timer, and the timer clears its targets 1.6 s after that call.
        // A later call on the same item does not extend an earlier call's timer.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        t.Tick += (_, _) =>
        {
            foreach (var p in targets) p.Flash = false;
            // Stopping inside the tick makes the timer fire only once.
            t.Stop();
        };
        t.Start();
    }
    #endregion
    #region M2: Set all groups open/closed
    /// <summary>全部展開 (true) / 全部關閉 (false)。
    /// 實作方式:清空 Collapsed 集合(=全展開)或填入目前所有 Group(=全關閉),再刷新 CollectionView。</summary>
    internal void SetAllGroups(bool open)
    {
        ParamGroupState.Collapsed.Clear();
        // Group names come from _params, the list behind the view. Items only in _allParams add no
        // entries.
        if (!open)
            foreach (var g in _params.Select(p => p.Group).Distinct())
                ParamGroupState.Collapsed.Add(g);
        // Refresh makes the view re-read its items and groups against the changed Collapsed set.
        CollectionViewSource.GetDefaultView(_params).Refresh();
    }
    #endregion

    // === Project Modeling perspectives: UI shell ===

    /// <summary>目前專案工作視角；只改變專案模型擴充區，不改 native 參數 JSON。</summary>
    public ProjectPerspectiveKind CurrentProjectPerspective => ProjectPerspectiveManager.CurrentKind;

    /// <summary>
    /// Restores the saved perspective and custom module list. When any test or snapshot directory
    /// is set, the saved value is ignored and FullExpert is forced, so those runs always show every
    /// field.
    /// </summary>
    internal void LoadSavedProjectPerspectiveSetting()
    {
        if (_snapshotDir != null || _selftestDir != null || _uxTestDir != null)
        {
            ProjectPerspectiveManager.SetPerspective(ProjectPerspectiveKind.FullExpert);
            UpdatePerspectiveCapsuleUI();
            return;
        }

        try
        {
            var settings = LoadSettings();
            // A missing key or a value that is not a string gives null here, not an exception.
            string? raw = settings["project_perspective"] is JsonValue pv && pv.TryGetValue<string>(out var s) ? s : null;
            string? rawCustom = settings["project_perspective_custom"] is JsonValue cv && cv.TryGetValue<string>(out var cs) ? cs : null;
            // The custom list is stored comma-separated. For example, " a, ,b" becomes ["a","b"]
            // because entries are trimmed and empty ones dropped.
            string[]? customModules = string.IsNullOrWhiteSpace(rawCustom)
                ? null
                : rawCustom.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // With no saved code, the manager keeps whatever perspective it already has.
            if (!string.IsNullOrWhiteSpace(raw))
                ProjectPerspectiveManager.SetPerspective(ProjectPerspectiveManager.ParseCode(raw), customModules);
        }
        catch { /* 設定不存在或損壞時採預設值 */ }
        // Runs even after a failed read, so the capsule always matches the manager's actual state.
        UpdatePerspectiveCapsuleUI();
    }

    public void SetProjectPerspective(ProjectPerspectiveKind kind, bool save = true)
    {
        // The reveal exception belongs to the old view, so it is dropped before switching.
        _temporarilyRevealedPath = null;
        ProjectPerspectiveManager.SetPerspective(kind);
        // Non-empty state is recomputed before filtering because ShouldShowPath's non-empty
        // protection and the retained count below depend on it.
        ProjectPerspectiveManager.RefreshProjectNonEmptyState(_allParams, WorkingJson());
        if (save && _snapshotDir == null && _selftestDir == null && _uxTestDir == null)
            SaveSetting("project_perspective", ProjectPerspectiveManager.ToCode(kind));
        ApplyFilter();
        // Refresh re-runs FilterParamItemByPerspective on every item.
        CollectionViewSource.GetDefaultView(_params)?.Refresh();
        UpdatePerspectiveCapsuleUI();
        int retained = ProjectPerspectiveManager.RetainedNonEmptyGroups.Count;
        // The note is left empty when no groups are retained, so the status message then only
        // names the new perspective.
        string retainedNote = retained > 0
            ? ParamOpsText.PerspectiveRetainedNote(retained, ProjectPerspectiveManager.RetainedBadgeText)
            : "";
        SetStatus(ParamOpsText.PerspectiveSwitched(ProjectPerspectiveManager.GetTitle(kind), retainedNote),
                  Theme.Success);
    }

    public void SetCustomProjectPerspective(IEnumerable<string> moduleIds, bool save = true)
    {
        // A null argument becomes an empty list. Blank IDs are removed, and duplicates are removed
        // ignoring case, so "A" and "a" count once.
        var modules = moduleIds?.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                      ?? new List<string>();
        _temporarilyRevealedPath = null;
        ProjectPerspectiveManager.SetPerspective(ProjectPerspectiveKind.Custom, modules);
        ProjectPerspectiveManager.RefreshProjectNonEmptyState(_allParams, WorkingJson());
        if (save && _snapshotDir == null && _selftestDir == null && _uxTestDir == null)
        {
            SaveSetting("project_perspective", "custom");
            // The IDs are saved from the manager, not from the local list, and comma-joined in the
            // format LoadSavedProjectPerspectiveSetting splits.
            SaveSetting("project_perspective_custom", string.Join(",", ProjectPerspectiveManager.CustomModuleIds));
        }
        ApplyFilter();
        CollectionViewSource.GetDefaultView(_params)?.Refresh();
        UpdatePerspectiveCapsuleUI();
        SetStatus(ParamOpsText.CustomPerspectiveApplied(ProjectPerspectiveManager.CustomModuleIds.Count),
                  Theme.Success);
    }

    internal void UpdatePerspectiveCapsuleUI()
    {
        // Returns quietly when the button is not available.
        if (PerspectiveCapsuleButton == null) return;
        var kind = ProjectPerspectiveManager.CurrentKind;
        PerspectiveCapsuleButton.Content = ProjectPerspectiveManager.GetCapsuleButtonText(kind);
        if (kind == ProjectPerspectiveKind.FullExpert)
        {
            // Clearing the local values lets the button's style or default brushes apply again, so
            // FullExpert looks like a plain button.
            PerspectiveCapsuleButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            PerspectiveCapsuleButton.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            return;
        }
        // Any other perspective gets a translucent blue fill (alpha 115 of 255) and a light
        // border, so a narrowed view is easy to notice.
        PerspectiveCapsuleButton.Background = new SolidColorBrush(Color.FromArgb(115, 29, 78, 216));
        PerspectiveCapsuleButton.BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253));
    }

    private void OnPerspectiveCapsuleClick(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so its check marks and counts reflect the current
        // state.
        var menu = new ContextMenu
        {
            PlacementTarget = PerspectiveCapsuleButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        var header = new MenuItem { Header = ParamOpsText.PerspectiveMenuHeader, IsEnabled = false, FontWeight = FontWeights.SemiBold };
        menu.Items.Add(header);
        menu.Items.Add(new Separator());

        foreach (var preset in ProjectPerspectiveManager.Presets)
        {
            var captured = preset;
            var item = new MenuItem
            {
                Header = captured.Title + "  —  " + captured.Summary,
                IsCheckable = true,
                IsChecked = ProjectPerspectiveManager.CurrentKind == captured.Kind
            };
            item.Click += (_, _) => SetProjectPerspective(captured.Kind);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());

        var custom = new MenuItem
        {
            Header = ProjectPerspectiveManager.CurrentKind == ProjectPerspectiveKind.Custom
                ? ParamOpsText.CustomPerspectiveActive(ProjectPerspectiveManager.CustomModuleIds.Count)
                : ParamOpsText.CustomPerspectiveChoose,
            IsCheckable = true,
            IsChecked = ProjectPerspectiveManager.CurrentKind == ProjectPerspectiveKind.Custom
        };
        custom.Click += (_, _) =>
        {
            // The dialog starts from the native module IDs of the current perspective.
            var seed = ProjectPerspectiveManager.GetNativeModuleIds(ProjectPerspectiveManager.CurrentKind);
            var dlg = new CustomPerspectiveDialog(seed) { Owner = this };
            // A cancelled dialog leaves the perspective unchanged.
            if (dlg.ShowDialog() == true)
                SetCustomProjectPerspective(dlg.SelectedModuleIds);
        };
        menu.Items.Add(custom);

        if (ProjectPerspectiveManager.RetainedNonEmptyGroups.Count > 0)
        {
            menu.Items.Add(new Separator());
            // This entry is disabled; it only reports how many non-empty groups the perspective
            // keeps visible.
            menu.Items.Add(new MenuItem
            {
                Header = ParamOpsText.PerspectiveRetainedMenu(ProjectPerspectiveManager.RetainedNonEmptyGroups.Count,
                    ProjectPerspectiveManager.RetainedBadgeText),
                IsEnabled = false
            });
        }

        menu.IsOpen = true;
    }

    private void EnsurePerspectiveCollectionFilterAttached()
    {
        if (_perspectiveCollectionFilterAttached) return;
        // The list shows _params through this same view, so it is bound here once as well.
        ParamList.ItemsSource = _params;
        var view = CollectionViewSource.GetDefaultView(_params);
        // If no view is available, the flag stays false, so a later call tries again.
        if (view == null) return;
        view.Filter = FilterParamItemByPerspective;
        // Rows are grouped by parameter group; each group header toggles it (OnParamGroupToggle).
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ParamItem.Group)));
        _perspectiveCollectionFilterAttached = true;
    }

    private bool FilterParamItemByPerspective(object obj)
    {
        // Objects that are not ParamItem always pass.
        if (obj is not ParamItem p) return true;
        // The element field filter is a case-insensitive substring match on the label, display
        // label, path or alias keywords. It applies before every other rule.
        if (_elementFieldFilter.Length > 0 &&
            !(p.Label.Contains(_elementFieldFilter, StringComparison.OrdinalIgnoreCase) ||
              p.DisplayLabel.Contains(_elementFieldFilter, StringComparison.OrdinalIgnoreCase) ||
              p.Path.Contains(_elementFieldFilter, StringComparison.OrdinalIgnoreCase) ||
              ParamAliasCatalog.BuildExtendedKeywords(p.Path, p.Group, p.Label).Contains(_elementFieldFilter, StringComparison.OrdinalIgnoreCase)))
            return false;

        // The reveal exception below is used only when no search text, prefix, multi-selection
        // (more than one) or "only changed" option is active.
        bool searchActive = (ParamFilter?.Text.Trim().Length ?? 0) > 0
                            || !string.IsNullOrEmpty(_selPrefix)
                            || MultiSelectedCount > 1
                            || (OnlyChanged?.IsChecked ?? false);
        // The revealed path and everything under it are shown regardless of perspective. For
        // example, "a.b" matches "a.b" and "a.b.c", but not "a.bc".
        if (!searchActive && !string.IsNullOrEmpty(_temporarilyRevealedPath) &&
            (string.Equals(p.Path, _temporarilyRevealedPath, StringComparison.Ordinal) ||
             p.Path.StartsWith(_temporarilyRevealedPath + ".", StringComparison.Ordinal)))
            return true;

        return ProjectPerspectiveManager.ShouldShowPath(p.Path, includeNonEmptyProtection: true);
    }
    #region M3: Section dropdown (sections come from the file, no hard-coded list)
    private void UpdateSectionChoices()
    {
        if (ParamSection == null) return;
        EnsureModelExplorerUI();
        RefreshParamOpsLanguage();
        EnsurePerspectiveCollectionFilterAttached();
        ProjectPerspectiveManager.RefreshProjectNonEmptyState(_allParams, WorkingJson());
        UpdatePerspectiveCapsuleUI();
        // Sections are the first path segments of visible parameters. For example, "x.y.z" gives
        // "x"; empty segments are skipped.
        var sections = _allParams
            .Where(p => ProjectPerspectiveManager.ShouldShowPath(p.Path, includeNonEmptyProtection: true))
            .Select(p => p.Path.Split('.')[0]).Where(k => k.Length > 0).Distinct().ToList();
        // The empty key, meaning "All Sections", is always first. Known sections follow in
        // SectionOrder order, then the rest in ordinal order.
        var ordered = new List<string> { "" };
        ordered.AddRange(SectionOrder.Where(sections.Contains));
        ordered.AddRange(sections.Where(k => !SectionOrder.Contains(k)).OrderBy(k => k, StringComparer.Ordinal));

        // The flag stops OnParamSectionChanged from acting on the selection changes that the
        // rebuild causes.
        _updatingSection = true;
        ParamSection.Items.Clear();
        foreach (var k in ordered)
            ParamSection.Items.Add(new ComboBoxItem
            {
                Content = k.Length == 0 ? UiI18n.Pick("全部區段", "All Sections", "全セクション") : ParamBuilder.GroupLabelText(k),
                Tag = k
            });
        _updatingSection = false;

        // If the current section vanished, it falls back to "". IndexOf below then returns at
        // least 0, because "" is at index 0.
        if (!ordered.Contains(_section)) _section = "";
        _updatingSection = true;
        ParamSection.SelectedIndex = ordered.IndexOf(_section);
        _updatingSection = false;
        RefreshModelExplorer();
        RefreshElementFormHeader();
    }

    private void OnParamSectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingSection) return;
        // Tag holds the section key, with "" for all sections.
        if (ParamSection.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not string key) return;
        _section = key;
        ApplyFilter();
    }

    /// <summary>程式化切換區段(不經 SelectionChanged 避免重入)。</summary>
    internal void SetParamSection(string key)
    {
        // The dropdown selection is not updated here, so it can differ from _section until
        // UpdateSectionChoices runs.
        _section = key;
        ApplyFilter();
        ParamListScrollViewer()?.ScrollToTop();
    }

    /// <summary>取得 ParamList 內實際 ScrollViewer 供跳轉復位使用。</summary>
    private ScrollViewer? ParamListScrollViewer()
    {
        // Breadth-first search through the visual tree, so the ScrollViewer closest to ParamList
        // is found first. The result is null when there is none.
        var q = new Queue<DependencyObject>();
        q.Enqueue(ParamList);
        while (q.Count > 0)
        {
            var d = q.Dequeue();
            if (d is ScrollViewer sv) return sv;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                q.Enqueue(VisualTreeHelper.GetChild(d, i));
        }
        return null;
    }
    #endregion

    // ===== Element table window =====
    /// <summary>以獨立視窗逐元件排版表格列出陣列參數。</summary>
    internal ElementTableDialog CreateElementTableDialog(string arrayPath, IEnumerable<int>? preselectedIndices = null)
        => new ElementTableDialog(this, arrayPath, _allParams, preselectedIndices) { Owner = this };

    internal void OpenElementTable(string arrayPath, IEnumerable<int>? preselectedIndices = null)
    {
        var dlg = CreateElementTableDialog(arrayPath, preselectedIndices);
        // When there are no rows, a warning is shown instead of an empty dialog.
        if (dlg.AllRows.Count == 0)
        {
            SetStatus(ParamOpsText.NoElementsForTable(ParamBuilder.ElementNameText(arrayPath)), Theme.Warning);
            return;
        }
        // Modal, so this call returns only when the table window closes.
        dlg.ShowDialog();
    }

    // ===== Section helpers =====
    private bool InSection(ParamItem p) =>
        _section.Length == 0 || p.Path == _section || p.Path.StartsWith(_section + ".", StringComparison.Ordinal);

}
