using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HydroStudio;

// The window's start and shell: constructor, status line, pages and page host state.
public partial class MainWindow
{
    /// <summary>Page in the secondary (split) pane; -1 when the view is not split.</summary>
    private int _splitSecondaryPage = -1;
    /// <summary>Page shown in the detached window; -1 when none is detached.</summary>
    private int _detachedPageIdx = -1;
    private double _uiZoomScale = 1.0;
    /// <summary>Pages floating in their own multi-monitor windows, by page index.</summary>
    private readonly Dictionary<int, MultiMonitorFloatingSlot> _floatingSlots = new();
    private bool _syncingNav;

    // Model explorer state (MainWindow.Designer.cs): tree nodes, expanded node keys, the tree
    // row's height while collapsed, and the signature of the last tree build.
    private readonly System.Collections.ObjectModel.ObservableCollection<ModelTreeNode> _modelTreeRoots = new();
    private readonly HashSet<string> _modelTreeExpandedKeys = new(StringComparer.Ordinal);
    private GridLength _savedModelTreeHeight = new(DefaultModelTreeHeight);
    private string? _lastModelTreeSignature;
    private bool _modelExplorerOpen = true;

    public MainWindow(string? file, string? snapshotOut, string? ipcHandoffOut, string? ipcInstanceOut)
    {
        _snapshotDir = snapshotOut!;
        _selftestDir = UserDataPaths.CommandLineValue("--param-selftest")!;
        _uxTestDir = UserDataPaths.CommandLineValue("--ux-selftest")!;
        InitializeComponent();
        EditorBackdrop.TargetEditor = EditorLineNumbers.TargetEditor = Editor;
        WheelGuard.RegisterGlobalHandlers();
        ShowPage(0);
        LoadThemeSetting();
        // The start-up language (set on UiI18n by App) labels the window and runs the first
        // licence and workspace refresh; saved zoom, units and language follow.
        InitMapTools();
        SetUiLanguage(UiI18n.CurrentLanguage, save: false);
        LoadLocalizationAndZoomSettings();
        ApplyAutosaveIntervalSeconds(_autosaveIntervalSeconds, save: false);
        SyncTopBarGroupLabels();
        RefreshUndoUi();
        BuildWelcomeScratchpadSection();
        RefreshRecent();
        // The window hosts the toolbox's promote button: a promoted tool opens as a scratchpad.
        PromoteToolToScratchpadRequested += (toolId, values) => OpenToolInScratchpad(toolId, values!);
        if (ReportView is not null)
            ReportView.IsVisibleChanged += (_, _) => RestoreParkedReportDocument();
        SetStatus(UiI18n.Pick("就緒", "Ready", "準備完了"), Theme.Muted);
        Loaded += async (_, _) => await OnStartLoadedAsync(file);
    }

    /// <summary>
    /// Opens the project named on the command line, or offers autosave recovery; with --snapshot
    /// it runs the project and writes the page screenshots, which closes the window.
    /// </summary>
    private async Task OnStartLoadedAsync(string? file)
    {
        StartAutoRenew();
        if (file != null)
        {
            try
            {
                LoadProject(file);
            }
            catch (Exception ex)
            {
                _syncingInputs = false;
                SetStatus(ProjectFileText.OpenFailed(ProjectErrorText.Localize(OsErrorText.Describe(ex))), Theme.Danger);
            }
        }
        else
            OfferAutosaveRecovery();
        OfferOrphanScratchpadRecovery();
        if (_snapshotDir == null) return;
        if (!string.IsNullOrWhiteSpace(Editor.Text))
            await RunAsync(null);
        await SnapshotAsync();
    }

    /// <summary>Shows a message in the status line in the given colour.</summary>
    internal void SetStatus(string text, Brush color)
    {
        if (StatusText == null) return;
        StatusText.Text = text;
        StatusText.Foreground = color;
    }

    /// <summary>
    /// The page host's pages, by page index: 0 overview, 1 hydrograph, 2 map, 3 section, 4 3D,
    /// 5 checks, 6 scenarios, 7 report, 8 editor, 9 output files, 10 tools.
    /// </summary>
    internal FrameworkElement[] Pages => new FrameworkElement[]
    {
        PageOverview, PageChart, PageMap, SectionPage, ScenePage, PageChecks,
        PageScenarios, ReportPage, PageEditor, PageFiles, PageTools,
    };

    /// <summary>The navigation buttons, one per page, in page order.</summary>
    private RadioButton[] NavItems => new[]
    {
        NavOverview, NavChart, NavMap, NavSection, Nav3D, NavChecks,
        NavScenarios, NavReport, NavEditor, NavFiles, NavTools,
    };

    /// <summary>
    /// Makes a page the primary one. A page that floats in its own window is brought forward
    /// there instead.
    /// </summary>
    internal void ShowPage(int page)
    {
        var pages = Pages;
        if (page < 0 || page >= pages.Length) return;
        if (IsPageDetached(page))
        {
            _detachedWin?.Activate();
            return;
        }
        if (_floatingSlots.TryGetValue(page, out var slot))
        {
            slot.Window.Activate();
            return;
        }
        var old = _primaryPage;
        HandlePrimaryPageChanging(page);
        for (var i = 0; i < pages.Length; i++)
        {
            if (IsPageDetached(i) || _floatingSlots.ContainsKey(i)) continue;
            pages[i].Visibility = i == page || i == _splitSecondaryPage ? Visibility.Visible : Visibility.Collapsed;
        }
        _syncingNav = true;
        try { NavItems[page].IsChecked = true; }
        finally { _syncingNav = false; }
        if (old == 1 && page != 1 && !IsPageVisibleInSplit(1))
            StopHglPlayback();
        if (page == ToolsPage) EnsureToolsPage();
        if (page == 3 && _results is null) RefreshDraftSlopes();
        if (page == 7) RestoreParkedReportDocument();
        UpdatePageEmpty(page);
        AdjustReportNavWidth();
    }

    /// <summary>Re-labels the drawing views (charts, map, section, 3D) after a language switch.</summary>
    private void RefreshGraphicsViewsLanguage()
    {
        Chart?.RefreshUiLanguage();
        SweepChart?.RefreshUiLanguage();
        MapProfileChart?.RefreshUiLanguage();
        Map?.RefreshUiLanguage();
        Section?.RefreshUiLanguage();
        Scene?.RefreshUiLanguage();
    }

    /// <summary>
    /// Redraws the editor's TOML colouring and line numbers (TomlSyntaxBackdrop and
    /// TomlLineNumberMargin beside the editor) after a theme change.
    /// </summary>
    private void RefreshEditorVisuals()
    {
        if (Editor?.Parent is not Panel host) return;
        foreach (var child in host.Children)
            if (child is TomlSyntaxBackdrop or TomlLineNumberMargin)
                ((UIElement)child).InvalidateVisual();
        Editor.InvalidateVisual();
    }

    /// <summary>Name of the toolbox tool now open, or null when none is.</summary>
    private string? CurrentToolCode() => _tool?.Name;

    /// <summary>A read-only list column showing one property of each row.</summary>
    private static GridViewColumn ClosingMessageColumn(string header, string path, double width)
        => new() { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = width };

    /// <summary>Navigation button checked: its Tag is the page index.</summary>
    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        if (_syncingNav || sender is not FrameworkElement { Tag: string tag } || !int.TryParse(tag, out var page)) return;
        ShowPage(page);
    }
}

/// <summary>Win32 POINT, passed by value to MonitorFromPoint.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Win32Point
{
    public int X;
    public int Y;
}

/// <summary>Win32 RECT.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Win32Rect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

/// <summary>Win32 MONITORINFO; cbSize must be set before GetMonitorInfo.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MonitorInfoNative
{
    public int cbSize;
    public Win32Rect rcMonitor;
    public Win32Rect rcWork;
    public uint dwFlags;
}
