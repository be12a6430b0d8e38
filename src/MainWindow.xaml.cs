/*
 * Declares the state of the main window's partial class: references to controls, guard flags,
 * cached JSON and run results, timers, and constants used as size limits and fixed inputs. The
 * only members with behaviour are the two user32 imports and a static property that reads and
 * writes RuleCoach.PackPath rather than its own storage. Static fields hold one value for the
 * whole process and are shared by every MainWindow instance, while the other fields belong to a
 * single window. Reference fields without an initializer start as null, so code that reads them
 * has to handle null.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json.Nodes;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window {
    /// <summary>
    /// 16L &lt;&lt; 20 equals 16 × 1,048,576 = 16,777,216 bytes (16 MiB); the L suffix makes the
    /// shift run on a 64-bit long, so the constant is a long rather than an int.
    /// </summary>
    internal const long MaxCapsuleTextureBytes = 16L << 20;
    /// <summary>
    /// 24L &lt;&lt; 20 equals 24 × 1,048,576 = 25,165,824 bytes (24 MiB), which is larger than the
    /// texture limit above.
    /// </summary>
    internal const long MaxCapsuleAnimBytes = 24L << 20;

    private int _libWarnGen;
    private string? _activeModelingStep;
    private bool _draftLanguageWatchAttached;
    private bool _imeComposing;
    private bool _updatingOutline;
    private bool _autosaveExplicitlyCleared;
    private Button? _topQuickScratchpadButton;
    private ScratchpadSession? _pendingOrphanScratchpad;
    private Func<string?>? _autosaveBannerLabel;
    private TextBlock? _welcomeScratchpadTitle;
    private TextBlock? _welcomeScratchpadDesc;
    private Button? _welcomeScratchpadBrowse;
    private Native.PreparedRun? _prepared;
    private bool _exportingOnly;
    private string? _exportError;
    private string? _retryWriteDir;
    private int _exportFileCount;
    private bool _updatingChapterChecks;
    private bool _advancedExportUiMounted;
    private Button? _html3dFilesButton;
    private Button? _procFilesButton;
    private Button? _html3dReportButton;
    private Button? _procReportButton;
    /// <summary>
    /// This flag and the next are static, so one value is shared by all windows in the process
    /// rather than one per window.
    /// </summary>
    private static bool _gen2AllAutoStarted;
    private static bool _gen2Wave2AutoStarted;
    private List<string>? _intlChoices;
    /// <summary>
    /// Static, so there is one value for the whole process rather than one per window instance.
    /// </summary>
    private static bool _moreToolsMenuHookRegistered;
    private UpdateTitleCapsule? _updateCapsule;
    private SealedModeTitleShield? _sealedTitleShield;
    private bool _updateHooksAttached;
    private bool _crashPromptCheckedOnLoad;
    private bool _mapDiagActive;
    /// <summary>
    /// The explicit 0 matches the default value an int field would have anyway.
    /// </summary>
    private int _basemapIndex = 0;
    private bool _loadingSettings;

    // ---- map right-click context menu ----

    private Action? _refreshMapContextMenuHeaders;

    private string? _crsSyncedCode;
    private JsonObject? _crsAuto;

    /// <summary>
    /// A nullable tuple with named elements Xs and Ys; HasValue is false until a pair of arrays is
    /// assigned.
    /// </summary>
    private (double[] Xs, double[] Ys)? _lastProfile;

    private string _selPrefix = "";
    private bool _settingFilter;

    private MapView.FloodProbeResult? _activeFloodProbe;
    private StackPanel? _floodProbeActionsPanel;

    private CheckBox? _secChipTrialSurf;
    private CheckBox? _secChipTrialEnv;
    /// <summary>
    /// Nested map: an outer string key, then an int key, each leading to an array of doubles.
    /// </summary>
    private Dictionary<string, Dictionary<int, double[]>>? _scenQ;
    private string? _scenKey;
    private bool _scenBusy;

    private bool _showSliders;

    private bool _updatingSection;

    private bool _modelExplorerMounted;

    private bool _syncingModelTree;
    private RowDefinition? _modelTreeRowDef;
    private RowDefinition? _modelTreeSplitterRowDef;
    private const double DefaultModelTreeHeight = 150;
    private bool _slopeFilterCollapsed;
    private Border? _modelTreeBodyBorder;
    private TreeView? _modelTreeView;
    private TextBox? _modelTreeFilterBox;
    private TextBlock? _modelTreeSummaryBadge;
    private ToggleButton? _modelTreeCollapseBtn;
    private Button? _modelTreeShowAllBtn;
    private Border? _elementFormHeader;
    private TextBlock? _elementFormTitle;
    private TextBlock? _elementFormSubtitle;
    private TextBox? _elementFieldFilterBox;
    private WrapPanel? _elementFormActions;
    private List<ParamItem>? _hookedParamsRef;

    // ---- slope visibility filter card ----
    private Border? _slopeFilterCard;
    private TextBlock? _slopeFilterTargetBadge;
    private Slider? _minDepthSlider;
    private TextBox? _minDepthBox;
    private Slider? _minVolumeSlider;
    private TextBox? _minVolumeBox;
    private ToggleButton? _toggleSwccPinBtn;
    private bool _syncingFilterCard;

    // ---- SWCC mini-chart card ----
    private Border? _swccChartCard;
    private ComboBox? _swccTextureCombo;
    private TextBlock? _swccParamSummaryTxt;
    private SwccMiniChartControl? _swccChart;
    private bool _swccManualPinned;
    private bool _syncingSwccCard;

    private string? _temporarilyRevealedPath;
    private bool _perspectiveCollectionFilterAttached;

    private bool _isPresentationMode;
    private bool _wasDarkBeforePresentation;
    private bool _wasReportLightBeforePresentation;
    private bool _layoutHookAttached;
    private bool _applyingPresentationMask;
    private Border? _editorMaskOverlay;

    /// <summary>
    /// With MONITOR_DEFAULTTONULL as dwFlags, MonitorFromPoint returns a zero handle when no
    /// monitor contains the point. nint matches the pointer-sized HMONITOR on both 32- and 64-bit
    /// processes.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Win32Point pt, uint dwFlags);

    /// <summary>
    /// Win32 requires the caller to set the size member of the passed structure before calling; the
    /// function fills the structure through the ref parameter and returns false on failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref MonitorInfoNative lpmi);

    /// <summary>
    /// Passing 0 as the flag tells MonitorFromPoint to return a null handle instead of falling back
    /// to the nearest or primary monitor.
    /// </summary>
    private const uint MONITOR_DEFAULTTONULL = 0;

    private Window? _enhancedDetachedWinRef;

    private DispatcherTimer? _hglTimer;
    private string? _hglKey;
    private int _hglStep;
    private int _hglStepCount;
    private bool _hglUpdatingSlider;

    private string? _templateSource;

    private ScratchpadSession? _activeScratchpad;

    private TextBlock? _scratchpadBannerSummaryText;

    /// <summary>
    /// Internal and static, so any type in the assembly can read or set it, and the value is shared
    /// across all windows.
    /// </summary>
    internal static string? RecentOverride;

    private Point _ctxWorld; // world position of the last right-click

    // --- 地籍圖 / 國測圖 overlay state ---
    private bool _dmapsEnabled;
    private bool _landsectEnabled;
    private NlscBasemap? _dmapsLayer;
    private NlscBasemap? _landsectLayer;

    // --- 測量 / 示意圖 submenu (Survey) ---
    private bool _cadastralUiInjected;
    private bool _cadastralMenuInjected;
    private Button? _cadastralToolbarBtn;
    private MenuItem? _refWizardMenuItem;
    private MenuItem? _miSurveyClean;
    private MenuItem? _miDwgOverlay;
    private MenuItem? _miCadastralRoot;
    private Button? _cleanToolbarBtn;

    private bool _reportLayoutSyncing;
    private string _reportLayoutText = "";

    private int _totalFileCount;

    private bool _gen2Wave3Mounted;

    private bool _gen2SelfTestTriggered;

    private ToggleButton? _mapRulerToggle;
    private ToggleButton? _secRulerToggle;
    private ToggleButton? _chartRulerToggle;

    private TextBlock? _overviewPinBadge;
    private PlainDiagnosticPanel? _plainDiagPanel;
    private PlainDiagnosticPanel? _issueBannerDiagPanel;
    private ScenarioPinDecisionBoard? _scenarioPinBoard;
    private TornadoSensitivityPanel? _tornadoPanel;
    private Button? _overviewPinButton;
    private Button? _overviewCompareButton;
    private Func<string>? _overviewPinBadgeLabel;

    /// <summary>
    /// Static, so it is one flag for the process and shared by every window instance.
    /// </summary>
    private static bool _sealedPrivacySelfTestStarted;

    /// <summary>
    /// A fixed JSON object held as a compile-time string. It has top-level program settings such as
    /// rates, lock_days and currency, a nested stats object with seat counts and credit amounts,
    /// and a recent_records array with one entry.
    /// </summary>
    private const string ReferralSealedStubJson =
        "{\"ok\":true,\"license_no\":\"LIC-DESK-TWD\",\"program_enabled\":true,\"eligible\":true," +
        "\"referral_code\":\"REF-QK5B5W\",\"share_url\":\"https://shop.example/?ref=REF-QK5B5W#pricing\"," +
        "\"referee_rate_off\":0.08,\"referrer_credit_rate\":0.1,\"lock_days\":14,\"max_redeem_ratio\":0.5," +
        "\"credit_expiry_months\":24,\"currency\":\"TWD\"," +
        "\"stats\":{\"quoted_count\":3,\"pending_seats\":1,\"confirmed_seats\":3,\"pending_credit\":3600," +
        "\"available_credit\":7200,\"reserved_credit\":0,\"redeemed_credit_total\":2400}," +
        "\"recent_records\":[{\"month\":\"2026-11\",\"plan_category\":\"solo_geo\",\"seats\":1," +
        "\"status\":\"pending_lock\",\"unlock_date\":\"2026-11-22\",\"credit_amount\":3600}]}";

    /// <summary>
    /// Static, so one flag covers all windows in the process.
    /// </summary>
    private static bool _tactical3dSelfTestStarted;

    /// <summary>
    /// A TOML project with one braced-cut design named E1 and a 3D scene entry that refers to it
    /// through design = "E1", so the two names must match. The polygon is a 24 m by 16 m rectangle
    /// (250024 − 250000 and 2650016 − 2650000), and the single king post at (250012, 2650008) sits
    /// at its centre. The strut levels 1.5, 4.5 and 7.0 m all lie within the 9.0 m depth. The wall
    /// tip depth of 18 m is twice the cut depth.
    /// </summary>
    private const string Engine3dBracedCutToml =
        "[project]\n" +
        "name = \"深開挖 3D\"\n" +
        "\n" +
        "[[geotech.braced_cuts]]\n" +
        "name = \"E1\"\n" +
        "depth_m = 9.0\n" +
        "gamma = 18.0\n" +
        "soil = { type = \"sand\", ka = 0.3 }\n" +
        "strut_levels_m = [1.5, 4.5, 7.0]\n" +
        "strut_spacing_m = 4.0\n" +
        "strut_length_m = 8.0\n" +
        "strut = { section = \"300x300\" }\n" +
        "waler = { section = \"350x350\" }\n" +
        "\n" +
        "[scene]\n" +
        "\n" +
        "[[scene.braced_cuts_3d]]\n" +
        "design = \"E1\"\n" +
        "polygon = [[250000.0, 2650000.0], [250024.0, 2650000.0], [250024.0, 2650016.0], [250000.0, 2650016.0]]\n" +
        "ground_elev = 100.0\n" +
        "wall_thickness_m = 0.8\n" +
        "wall_tip_depth_m = 18.0\n" +
        "cap_beam_size_m = [1.0, 0.8]\n" +
        "cap_beam_chamfer_m = 0.05\n" +
        "corner_brace_offset_m = 3.0\n" +
        "king_posts = [[250012.0, 2650008.0]]\n" +
        "king_post_section = \"400x400\"\n" +
        "king_post_tip_depth_m = 20.0\n" +
        "bracket_spacing_m = 4.0\n";

    private List<ToolDef>? _tools;
    private List<ToolDef>? _extraRebarTools;
    private string? _jurisdictionOverrideForTest;
    private string? _toolMarketUserChoice;
    private string? _toolMarketProjectText;
    private string? _toolMarketProjectPreset;
    private string? _toolLastCalcInputJson;
    private ComboBox? _toolMarketBox;
    private TextBlock? _toolMarketSourceText;
    private ToolDef? _tool;
    private bool _toolDraftsLoaded;
    private bool _buildingToolForm;
    private bool _toolsHooksAttached;
    private bool _toolsChromeSuppressed;
    private bool _toolsSingleColumnMode;
    private bool _toolsSplitterInitialized;
    /// <summary>
    /// JsonElement is a struct, so it is wrapped in Nullable; HasValue false means no tool output
    /// is held.
    /// </summary>
    private JsonElement? _toolOut;
    private Contracts.ToolOutputDto? _toolOutputDto;
    private string? _toolError;
    private System.Windows.Threading.DispatcherTimer? _toolTimer;
    private TextBlock? _toolHeaderCategoryBadge;
    private TextBlock? _toolHeaderActiveTitle;
    private TextBlock? _toolHeaderBasisHint;
    private TextBlock? _toolHeaderCrumbRoot;
    private Button? _toolPromoteBtn;
    private Button? _toolRaftWizardBtn;
    private Button? _toolRebarHubBtn;

    /// <summary>Tools page list-rail language (ZH/EN); "" means not loaded yet.</summary>
    private string _toolListLang = "";

    private System.Windows.Controls.Border? _toolStackedFormSlot;
    private System.Windows.Controls.GridSplitter? _toolInnerSplitter;
    private ColumnDefinition? _toolOuterListCol;
    private TextBlock? _toolStatus;
    private TextBlock? _toolDraftBadge;
    private System.Windows.Controls.StackPanel? _toolResult;
    private ToolSketchView? _toolSketch;
    private Button? _toolCopy;
    private Button? _toolApply;
    private const string ToolboxDraftKey = "__toolbox";
    private bool _syncingToolMarket;
    private Button? _toolMarketFollowBtn;
    private string? _toolLastInputJson;
    private JsonElement? _toolDefaultScene;
    private Border? _wallTrialBar;
    private ComboBox? _wallTrialBar_Bar;
    private Slider? _wallTrialSpacing;
    private Slider? _wallTrialCutoff;
    private TextBlock? _wallTrialSpacingText;
    private TextBlock? _wallTrialCutoffText;
    private bool _wallTrialSync;
    private double _wallSketchWidth;
    private double _wallSketchHeight;
    private bool _wallSketchPending;

    private Button? _modCompanionButton;

    private RadioButton? _slitDamPlainRadio;
    private RadioButton? _slitDamRcRadio;

    /// <summary>
    /// EditSnapshot is a type nested inside MainWindow, so its full name is qualified here.
    /// </summary>
    private MainWindow.EditSnapshot? _current;
    private bool _restoring;
    private Dictionary<string, ParamItem.ParamState>? _pendingStates;
    private string? _batchKey;
    private string? _batchLabel;

    /// <summary>
    /// Static, so every MainWindow instance sees the same dictionary instance once it is assigned.
    /// </summary>
    private static ResourceDictionary? _dark;

    private System.Windows.Documents.FlowDocument? _parkedReportDoc;
    private int _primaryPage;
    private bool _syncingSplitUi;
    private Window? _detachedWin;
    private ContentControl? _detachedHost;
    private ComboBox? _detachedPageBox;
    private TextBlock? _detachedInfoText;
    private TextBlock? _detachedLabel;
    private Button? _detachedRunButton;
    private Button? _detachedDockButton;
    private bool _syncingDetachedUi;
    private bool _closingDetachedInternally;

    /// <summary>
    /// Internal const, so its value is compiled directly into every place in the assembly that uses
    /// it.
    /// </summary>
    internal const double MinLayoutWidthForZoom = 1100;
    private bool _syncingStatusZoom;

    private bool _syncingInputs;

    private bool _resultFast;
    private bool _runFast;
    private bool _runExport;
    private bool _lastRunFailed;
    private long _inputRevision;

    /// <summary>When the last evaluation finished.</summary>
    private DateTime? _resultTime;

    private bool _gen2Wave1Initialized;

    private string? _b2ChromeLanguage;

    private Func<string>? _projectPathLabel;

    private Func<string>? _projectNameLabel;

    private string? _projectPathLabelShown;

    private string? _projectNameLabelShown;

    private Native.RunControl? _runCtl;
    private string? _projectPath;
    /// <summary>
    /// JsonDocument is IDisposable, and a JsonElement taken from a document becomes unusable once
    /// that document is disposed. Replacing or disposing this field therefore affects any element
    /// still held from it.
    /// </summary>
    private JsonDocument? _envelope;
    private JsonElement? _results;
    /// <summary>
    /// A non-nullable DateTime, so it reads as DateTime.MinValue until something assigns it.
    /// </summary>
    private DateTime _lastTick;
    private bool _running;
    private bool _rerun;
    private string? _pendingWriteDir;           // file-export target
    private int _projectGen;
    private string? _lastOutDir;                // current project's own outputs folder
    /// <summary>
    /// This field and the next two are readonly, so they can only be assigned in their declaration
    /// or in a constructor.
    /// </summary>
    private readonly string _snapshotDir;
    private readonly string _selftestDir;
    private readonly string _uxTestDir;

    private bool _ffiMissing;
    private string _projectNamePlaceholder = "";
    private string? _paramInputErrorStatus;
    private bool _overviewShowsFailure;
    private const int ToolsPage = 10;

    private string _schemaError = "";

    private const int KpiChart = 1, KpiMap = 2, KpiSection = 3, KpiChecks = 5;

    private bool _inCanvasSectionEdit;
    private bool _radarInitialized;
    private bool _bypassRadarRunGuardOnce;

    private Button? _radarCapsuleButton;
    private RadarPanelControl? _radarDrawer;
    private DispatcherTimer? _radarDebounceTimer;
    /// <summary>
    /// A nullable pair of ints; HasValue is false until a pair of counts is stored.
    /// </summary>
    private (int, int)? _radarBadgeCounts;
    /// <summary>
    /// This has no backing field of its own. Getting or setting it goes straight to
    /// RuleCoach.PackPath, so a change made here is visible through RuleCoach and the reverse.
    /// </summary>
    private static string? _rulePackPath { get => RuleCoach.PackPath; set => RuleCoach.PackPath = value; }
    /// <summary>
    /// Static, so the value is shared by all windows rather than kept per instance.
    /// </summary>
    private static string? _ruleAgency;
}
