/*
 * A hand-drawn WPF line chart with an optional bar panel, a secondary Y axis, zoom and pan, series
 * toggling, a distance ruler, draggable profile nodes and PNG/CSV export. The base drawing is
 * requested through InvalidateVisual. Transient marks are redrawn much more often by RenderOverlay
 * into a separate DrawingVisual child: the time cursor, the ruler, the drag health card, the
 * box-selection rectangle and the probe tooltip. Mouse and keyboard handlers convert screen points
 * to data coordinates through the plot rectangle _plot and the frame snapshot _fi. They then
 * update shared state: the X window _xr, the hidden-series set, the ruler points and the dragged
 * node index. A node drag writes each new elevation into DraggableNodes, pushes it through
 * LiveSeriesMutator and re-runs SewerProfileLiveSolver; on release, NodeDragCommitted fires only
 * if the elevation actually changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MD = HydroStudio.MarkdownView;
using System.Text;
using Microsoft.Win32;

namespace HydroStudio;

/// <summary>WPF 自繪折線圖：格線、多序列、副軸、十字游標、滑鼠滾輪/拖拉縮放、平移、
/// 右鍵匯出 PNG 與當下可見 CSV。</summary>
public sealed class ChartView : FrameworkElement
{
    /// <summary>
    /// X and Y are paired by index and only the first min(X.Length, Y.Length) pairs are plotted or
    /// probed. Interp binary-searches X, so X is expected in ascending order. Secondary selects the
    /// y2 mapping in RenderOverlay.
    /// </summary>
    public sealed record Series( string Name, double[] X, double[] Y, Color Color,
        bool Secondary = false, bool Dashed = false, bool Markers = false, bool Area = false,
        string? PeakLabel = null, (double X, double Y)? PeakAt = null );

    /// <summary>柱狀面板（最大流深等）：與折線分開的第二面板；暗畫布時以 CanvasThemePalette 調色。</summary>
    public sealed record BarPanel(
        string Title,
        double[] X0, double[] X1, double[] Y, bool[] Dark,
        Color Light, Color DarkColor,
        string LightLabel, string DarkLabel );

    /// <summary>
    /// Layout snapshot of one frame: plot and bar rectangles in screen coordinates, the X window,
    /// the y1/y2 ranges, the bar ceiling and the visible series. RenderOverlay maps data to screen
    /// only through these values, so overlay marks line up with the base drawing.
    /// </summary>
    sealed class FrameInfo
    {
        public Rect Plot, BarsRect = Rect.Empty;
        /// <summary>
        /// BHi is written by DrawBars with the rounded-up bar ceiling.
        /// </summary>
        public double XMin, XMax, Y1Lo, Y1Hi, Y2Lo, Y2Hi, BHi;
        public List<Series> Vis = new();
    }

    /// <summary>
    /// After changing this list, call Refresh so stale hidden names and an out-of-range zoom window
    /// are dropped.
    /// </summary>
    public List<Series> Data { get; } = new();
    public string Title { get; set; } = "";
    public string XTitle { get; set; } = "";
    public string YTitle { get; set; } = "";
    public string Y2Title { get; set; } = "";
    /// <summary>y1 軸自 0 起算。</summary>
    public bool YFromZero { get; set; } = true;

    public (string From, string To)? Reduction { get; set; }

    /// <summary>柱狀面板；null 表示不畫。</summary>
    public BarPanel? Bars { get; set; }

    public double? YMax { get; set; }

    /// <summary>游標處的 X/Z 讀值文字。</summary>
    public string LastCursorReadout { get; private set; } = "";

    /// <summary>
    /// When set, ExportCsv calls this for unentitled users instead of showing the license prompt.
    /// </summary>
    public System.Action? ExportBlockedAction { get; set; }

    /// <summary>固定探針位置（X）；設定時重畫疊層。</summary>
    internal double? ProbeX { get => _probe; set { _probe = value; RenderOverlay(); } }

    /// <summary>畫布字級倍率（0.5–3）。</summary>
    public double PresentationScale
    {
        get => _presentationScale;
        set
        {
            // Example: a value of 5 becomes 3.0 and 0.2 becomes 0.5. The next check then skips the
            // redraw when the clamped value equals the current one.
            double v = Math.Clamp(value, 0.5, 3.0);
            if (Math.Abs(_presentationScale - v) < 1e-6) return;
            _presentationScale = v;
            // Both layers redraw because Text multiplies every font size by this scale.
            InvalidateVisual();
            RenderOverlay();
        }
    }

    bool _rulerMode;
    double? _probe;
    double _presentationScale = 1;
    /// <summary>
    /// Ruler endpoints are kept in data coordinates, so they stay attached to the data when the X
    /// window changes.
    /// </summary>
    Point? _rulerStartWorld;
    Point? _rulerEndWorld;
    double? _cursor;
    bool _lockWhiteCanvas;
    (double A, double B)? _xr;
    /// <summary>
    /// Last pointer position in element coordinates; null after the pointer leaves, which
    /// suppresses the crosshair and the tooltip.
    /// </summary>
    Point? _mouse;
    /// <summary>
    /// Set on a left press inside the probe area; while non-null, a box-select or pan is in
    /// progress and the probe tooltip is not drawn.
    /// </summary>
    Point? _dragStart;
    /// <summary>
    /// Decided once at press time by the Shift key: true pans, false box-zooms.
    /// </summary>
    bool _panning;
    (double A, double B) _panFrom;
    /// <summary>
    /// Plot rectangle used by ScreenToX and ScreenToY1 for mouse conversions.
    /// </summary>
    Rect _plot;
    FrameInfo? _fi;

    /// <summary>圖面測距模式（R 切換、Esc 結束）：第一次點擊定 a+，游標預覽 b+，再點擊定 b+；
    /// 顯示直線距離與方位角。開啟時游標改十字。</summary>
    public bool RulerMode
    {
        get => _rulerMode;
        set
        {
            if (_rulerMode == value) return;
            _rulerMode = value;
            // Leaving ruler mode drops both points, so the next overlay pass draws no ruler.
            if (!value)
            {
                _rulerStartWorld = null;
                _rulerEndWorld = null;
            }
            // The cross cursor marks ruler mode; the hover logic in OnMouseMove leaves it alone
            // while ruler mode is on.
            Cursor = value ? Cursors.Cross : Cursors.Arrow;
            RulerModeChanged?.Invoke(value);
            RenderOverlay();
        }
    }

    public event System.Action<bool>? RulerModeChanged;
    public event System.Action<string>? CursorReadoutChanged;
    public SectionRulerResult? LastRulerResult { get; private set; }

    /// <summary>剖面節點拖曳：開啟時可以滑鼠上下拖拉導線節點高程。</summary>
    bool _profileDragEnabled;
    public bool ProfileDragEnabled
    {
        get => _profileDragEnabled;
        set
        {
            // Toggling drag mode also abandons any node drag in progress, without firing
            // NodeDragCommitted.
            if (_profileDragEnabled == value) return;
            _profileDragEnabled = value;
            _draggingNodeIdx = -1;
            InvalidateVisual();
            RenderOverlay();
        }
    }

    /// <summary>
    /// Node positions are in data units (StationM, InvertOrGradeElevM) and are hit-tested after
    /// conversion to screen points.
    /// </summary>
    public System.Collections.Generic.List<ProfileDraggableNode> DraggableNodes { get; } = new();
    public System.Collections.Generic.List<CrossingUtilityObstacle> CrossingObstacles { get; } = new();
    public SewerLiveDragFeedback? LastLiveDragFeedback { get; private set; }
    /// <summary>
    /// Elevation at drag start, used on release to decide whether the drag changed anything.
    /// </summary>
    double _dragOrigElevM;
    /// <summary>
    /// -1 means no node is being dragged (or hovered, for the next field).
    /// </summary>
    int _draggingNodeIdx = -1;
    int _hoverNodeIdx = -1;

    /// <summary>拖拉期間即時更新序列（節點索引、新高程）。</summary>
    public System.Action<int, double>? LiveSeriesMutator { get; set; }

    /// <summary>放開且高程有變動時觸發（節點、原高程、新高程）。</summary>
    public System.Action<ProfileDraggableNode, double, double>? NodeDragCommitted { get; set; }

    /// <summary>
    /// Resets the drag context and callbacks but leaves ProfileDragEnabled as it is.
    /// </summary>
    public void ClearProfileDragContext()
    {
        DraggableNodes.Clear();
        CrossingObstacles.Clear();
        LiveSeriesMutator = null;
        NodeDragCommitted = null;
        LastLiveDragFeedback = null;
        _draggingNodeIdx = -1;
        _hoverNodeIdx = -1;
    }

    public bool IsExportEntitled { get; set; }   // CSV 匯出需授權；未授權的 PNG 加浮水印

    /// <summary>測距（測試用）：兩點皆為圖表世界坐標。</summary>
    public SectionRulerResult MeasurePointsForTest(Point worldA, Point worldB)
    {
        // Writes the backing field directly, so the cursor shape and RulerModeChanged are
        // untouched, unlike the RulerMode setter.
        _rulerMode = true;
        _rulerStartWorld = worldA;
        _rulerEndWorld = worldB;
        LastRulerResult = CanvasRulerMath.MeasureSection(worldA, worldB);
        RenderOverlay();
        return LastRulerResult;
    }

    /// <summary>模擬一步節點拖曳，走與滑鼠拖曳相同的路徑。</summary>
    public SewerLiveDragFeedback SimulateNodeDragStep(int nodeIndex, double newElevM)
    {
        if (nodeIndex < 0 || nodeIndex >= DraggableNodes.Count)
            throw new ArgumentOutOfRangeException(nameof(nodeIndex));
        // The original elevation is captured only when a drag on a different node starts, so
        // repeated steps on one node still compare against the pre-drag value.
        if (_draggingNodeIdx != nodeIndex)
        {
            _draggingNodeIdx = nodeIndex;
            _dragOrigElevM = DraggableNodes[nodeIndex].InvertOrGradeElevM;
        }
        // Order matters: the node is updated first, then the series, then the solver is evaluated
        // on the already-updated node list.
        DraggableNodes[nodeIndex].InvertOrGradeElevM = newElevM;
        LiveSeriesMutator?.Invoke(nodeIndex, newElevM);
        LastLiveDragFeedback = SewerProfileLiveSolver.EvaluateNodeDrag(
            DraggableNodes, nodeIndex, newElevM, CrossingObstacles);
        InvalidateVisual();
        RenderOverlay();
        return LastLiveDragFeedback;
    }

    /// <summary>模擬放開左鍵：高程有變動時觸發 NodeDragCommitted。</summary>
    public void CommitSimulatedNodeDrag(int nodeIndex, double newElevM)
    {
        // Runs one step at the final elevation first, so the node, series and feedback match what
        // a real mouse release would see.
        SimulateNodeDragStep(nodeIndex, newElevM);
        ProfileDraggableNode nd = DraggableNodes[nodeIndex];
        double orig = _dragOrigElevM;
        _draggingNodeIdx = -1;
        // Example: original 12.3 and new 12.3000005 differ by 5e-7, below 1e-6, so no commit event
        // fires.
        if (Math.Abs(newElevM - orig) > 1e-6)
            NodeDragCommitted?.Invoke(nd, orig, newElevM);
        InvalidateVisual();
        RenderOverlay();
    }

    /// <summary>時間游標（紅色虛線）。</summary>
    public double? TimeCursor
    {
        get => _cursor;
        set { _cursor = value; RenderOverlay(); }
    }

    /// <summary>固定白畫布（不隨暗色主題切換）。</summary>
    public bool LockWhiteCanvas
    {
        get => _lockWhiteCanvas;
        // An unchanged value returns early and avoids a needless redraw.
        set { if (_lockWhiteCanvas == value) return; _lockWhiteCanvas = value; RefreshTheme(); }
    }

    /// <summary>主題切換時重畫底圖與疊層。</summary>
    public void RefreshTheme() { InvalidateVisual(); RenderOverlay(); }

    internal int RenderCount { get; private set; }
    /// <summary>
    /// Counts RenderOverlay calls, including those that exit early because no frame snapshot exists
    /// yet.
    /// </summary>
    internal int OverlayCount { get; private set; }

    /// <summary>介面語言切換時更新選單文字。</summary>
    internal void RefreshUiLanguage()
    {
        _menuPng.Header = ChartViewText.MenuExportPng;
        _menuCsv.Header = ChartViewText.MenuExportCsv;
        _menuReset.Header = ChartViewText.MenuResetView;
        InvalidateVisual();
    }
    /// <summary>
    /// Kept as fields so RefreshUiLanguage can relabel the items after a language switch.
    /// </summary>
    readonly MenuItem _menuPng, _menuCsv, _menuReset;

    /// <summary>參考線：(位置、標籤、色)。ClearExtras 會清。</summary>
    public List<(double Y, string Label, Color C)> VMarks { get; } = new();

    /// <summary>
    /// DrawBars appends a bar-panel summary line here each time it runs.
    /// </summary>
    internal List<string> Annotations { get; } = new();

    /// <summary>最近一次探針浮窗的各行文字。</summary>
    internal List<string> CrossText { get; } = new();

    /// <summary>
    /// Hidden series are keyed by name, so series sharing a name are hidden and shown together.
    /// </summary>
    readonly HashSet<string> _hidden = new();
    /// <summary>
    /// Screen rectangle of the bar panel; empty when there is none, and Probe then covers only the
    /// plot.
    /// </summary>
    Rect _barsRect = Rect.Empty;
    /// <summary>
    /// Legend hit boxes, checked before anything else on a left press.
    /// </summary>
    readonly List<(Rect Box, string Name)> _legendBoxes = new();
    /// <summary>
    /// Separate visual, so crosshair and tooltip updates need not re-render the whole chart.
    /// </summary>
    readonly DrawingVisual _overlay = new();

    /// <summary>文字排版快取。</summary>
    readonly TextCache _texts = new("Microsoft JhengHei UI, Segoe UI", FontWeights.Bold);

    /// <summary>探針浮窗卡片的筆刷與畫筆（凍結的單例）。</summary>
    static readonly SolidColorBrush CardBg = Frozen(Color.FromArgb(232, 38, 50, 56));
    /// <summary>
    /// Frozen brushes are immutable, so these single instances are shared by every chart.
    /// </summary>
    static readonly SolidColorBrush CardInk = Frozen(Color.FromRgb(236, 239, 241));
    static readonly SolidColorBrush CardBgDark = Frozen(Color.FromArgb(238, 12, 19, 28));
    static readonly Pen CardBorderDark = FrozenPen(new Pen(Frozen(Color.FromRgb(58, 76, 97)), 1));
    static readonly Pen CursorPen = FrozenPen(new Pen(Frozen(Color.FromRgb(208, 48, 48)), 1.2) { DashStyle = DashStyles.Dot });   // 紅色虛線（§5.1）
    static readonly Pen CursorPenDark = FrozenPen(new Pen(Frozen(Color.FromRgb(255, 107, 107)), 1.3) { DashStyle = DashStyles.Dot });

    public ChartView()
    {
        // The reset item clears both the zoom window and all hidden series.
        ContextMenu = new System.Windows.Controls.ContextMenu();
        _menuPng = new System.Windows.Controls.MenuItem { Header = ChartViewText.MenuExportPng };
        _menuPng.Click += (_, _) => ExportPng();
        _menuCsv = new System.Windows.Controls.MenuItem { Header = ChartViewText.MenuExportCsv };
        _menuCsv.Click += (_, _) => ExportCsv();
        _menuReset = new System.Windows.Controls.MenuItem { Header = ChartViewText.MenuResetView };
        _menuReset.Click += (_, _) => { _xr = null; _hidden.Clear(); InvalidateVisual(); };
        ContextMenu.Items.Add(_menuPng);
        ContextMenu.Items.Add(_menuCsv);
        ContextMenu.Items.Add(new System.Windows.Controls.Separator());
        ContextMenu.Items.Add(_menuReset);
        // Focus is required for OnKeyDown to receive R and Esc; OnMouseLeftButtonDown calls Focus
        // on every press.
        Focusable = true;
        // 疊層作為視覺子節點
        AddVisualChild(_overlay);
        UiLanguageWatch.Attach(this, RefreshUiLanguage);
        // 圖表掛上主視窗時，確保主視窗相關元件已掛載
        Loaded += (_, _) => (Window.GetWindow(this) as MainWindow)?.EnsureGen2Wave3Mounted();
        Dispatcher.BeginInvoke(new System.Action(EnsureMainWindowMounted), System.Windows.Threading.DispatcherPriority.Loaded);
    }
    void EnsureMainWindowMounted()
    {
        // Falls back to the application's main window when the chart is not inside a MainWindow
        // yet.
        var m = Window.GetWindow(this) as MainWindow ?? System.Windows.Application.Current?.MainWindow as MainWindow;
        m?.EnsureGen2Wave3Mounted();
    }
    /// <summary>
    /// Exactly one child exists, the overlay, at index 0.
    /// </summary>
    protected override int VisualChildrenCount => 1;
    protected override System.Windows.Media.Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _overlay;
    }
    /// <summary>
    /// Clears only the extras: series data, the hidden set and the zoom window stay as they are.
    /// </summary>
    public void ClearExtras() { Bars = null; VMarks.Clear(); YMax = null; }
    public void Refresh()
    {
        // Forgets hidden names that no longer match any series.
        _hidden.RemoveWhere(n => Data.All(s => s.Name != n));
        // Example: data spans 0–100 and the window is (150, 200); A >= 100, so the window resets
        // to the full view.
        if (_xr is { } xr && Data.Count > 0 && (xr.B <= DataXMin || xr.A >= DataXMax))
            _xr = null;
        InvalidateVisual();
    }

    static Pen FrozenPen(Pen p) { p.Freeze(); return p; }
    static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
    /// <summary>
    /// Returns the text inside the last parentheses, for example "Flow (m³/s)" gives "m³/s".
    /// Full-width brackets are tried only when there is no ASCII '(', and the result is empty when
    /// no valid pair is found.
    /// </summary>
    static string Unit(string title)
    {
        int a = title.LastIndexOf('('), b = title.LastIndexOf(')');
        if (a < 0) { a = title.LastIndexOf('（'); b = title.LastIndexOf('）'); }
        return a >= 0 && b > a ? title[(a + 1)..b].Trim() : "";
    }
    internal IReadOnlyCollection<string> Hidden => _hidden;
    internal (double A, double B)? XRange => _xr;
    /// <summary>未隱藏的序列。</summary>
    IEnumerable<Series> Visible => Data.Where(s => !_hidden.Contains(s.Name));
    /// <summary>資料的 X 範圍下界／上界。</summary>
    double DataXMin => Data.Count > 0 ? Data.Min(s => s.X.DefaultIfEmpty(0).Min()) : 0.0;
    double DataXMax => Data.Count > 0 ? Data.Max(s => s.X.DefaultIfEmpty(1).Max()) : 1.0;

    /// <summary>取 1/2/5/10 × 10^n 的刻度間距。</summary>
    static double NiceStep(double range, int target)
    {
        if (range <= 0) return 1;
        double raw = range / target;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double f = raw / mag;
        return (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10) * mag;
    }
    /// <summary>
    /// Snaps values within a millionth of a step to 0, so accumulated floating-point error in tick
    /// loops prints as 0.
    /// </summary>
    static double Tick(double v, double step) => Math.Abs(v) < step * 1e-6 ? 0 : v;

    /// <summary>
    /// Font size is scaled by the presentation scale and capped at 38 × scale.
    /// </summary>
    System.Windows.Media.FormattedText Text(string s, double size, System.Windows.Media.Brush b, bool bold = false)
        => _texts.Get(this, s, Math.Min(size * _presentationScale, 38 * _presentationScale), b, bold);

    /// <summary>文字快取命中／排版次數。</summary>
    internal (int Hits, int Misses) TextCacheStats => (_texts.Hits, _texts.Misses);

    /// <summary>序列在 x 處的線性內插值（圖例數值 §5.1；x 越界回 NaN）。</summary>
    internal static double Interp(Series s, double x)
    {
        int n = Math.Min(s.X.Length, s.Y.Length);   // 配對 X 才有定義；較長那段只算進 DataXMax
        // Outside the paired X span the result is NaN, and callers skip that series.
        if (n == 0 || x < s.X[0] || x > s.X[n - 1]) return double.NaN;
        int i = Array.BinarySearch(s.X, 0, n, x);
        // An exact X hit returns its Y without interpolating.
        if (i >= 0) return s.Y[i];
        // The complement gives the insertion index, so X[i-1] < x < X[i]. Example: X {0, 10}, Y
        // {2, 6}, x = 2.5 gives i = 1, t = 0.25 and a result of 3.
        i = ~i;
        if (i <= 0 || i >= n) return double.NaN;
        double t = (x - s.X[i - 1]) / (s.X[i] - s.X[i - 1]);
        return s.Y[i - 1] + (s.Y[i] - s.Y[i - 1]) * t;
    }

    (double A, double B) XRangeNow()
    { double a = DataXMin, b = DataXMax; if (_xr is { } r) { a = r.A; b = r.B; } if (b <= a) b = a + 1; return (a, b); }
    /// <summary>
    /// Scales the window about the data point 'at', which stays under the cursor. Example: window
    /// 0–100, at 50, factor 0.8 gives 10–90. A result narrower than 1e-4 of the data span is
    /// ignored; one covering the whole span returns to the full view; otherwise it is clamped to
    /// the data extent.
    /// </summary>
    internal void ZoomX(double at, double factor)
    {
        var (a, b) = XRangeNow();
        double na = at - (at - a) * factor, nb = at + (b - at) * factor;
        double span = DataXMax - DataXMin;
        if (nb - na < span * 1e-4) return;
        _xr = nb - na >= span ? null : (Math.Max(DataXMin, na), Math.Min(DataXMax, nb));
        InvalidateVisual();
    }
    /// <summary>
    /// Remove returns false when the name was visible, so the same call either hides or reveals the
    /// series.
    /// </summary>
    internal void ToggleSeries(string name) { if (!_hidden.Remove(name)) _hidden.Add(name); InvalidateVisual(); }

    double ScreenToX(double sx)
    {
        var (a, b) = XRangeNow();
        // Linear mapping over the current window; the width is floored at 1 pixel to avoid
        // dividing by zero.
        return a + (sx - _plot.Left) / Math.Max(1, _plot.Width) * (b - a);
    }

    double ScreenToY1(double sy)
    {
        // Returns 0 before any frame exists or when the plot is at most 1 pixel tall.
        if (_fi == null || _plot.Height <= 1) return 0;
        // 與 WorldToPlotScreen 同式：plot.Bottom = Y1Lo。
        return _fi.Y1Lo + (_plot.Bottom - sy) / _plot.Height * (_fi.Y1Hi - _fi.Y1Lo);
    }

    Point WorldToPlotScreen(Point w)
    {
        if (_fi == null) return default;
        // The 1e-9 floor keeps a zero-width range from dividing by zero.
        double left = _fi.Plot.Left + (w.X - _fi.XMin) / Math.Max(1e-9, _fi.XMax - _fi.XMin) * _fi.Plot.Width;
        double top = _fi.Plot.Bottom - (w.Y - _fi.Y1Lo) / Math.Max(1e-9, _fi.Y1Hi - _fi.Y1Lo) * _fi.Plot.Height;
        return new Point(left, top);
    }

    /// <summary>命中最近的可拖曳節點（螢幕 13 px × 字級倍率內）；無則 -1。</summary>
    int HitTestDraggableNode(Point screenPt)
    {
        if (!_profileDragEnabled || _fi == null || DraggableNodes.Count == 0) return -1;
        int best = -1;
        // The hit radius is 13 px times the scale, for example 19.5 px at scale 1.5. Because the
        // radius shrinks to each hit's distance, the closest node wins, and on equal distance the
        // later index wins.
        double bd = 13 * _presentationScale;
        for (int i = 0; i < DraggableNodes.Count; i++)
        {
            var p0 = WorldToPlotScreen(new Point(DraggableNodes[i].StationM, DraggableNodes[i].InvertOrGradeElevM));
            double d = (p0 - screenPt).Length;
            if (d <= bd) { bd = d; best = i; }
        }
        return best;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // R acts only without modifiers, so combinations such as Ctrl+R pass through.
        if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.None)   // R：圖面測距
        { RulerMode = !RulerMode; e.Handled = true; }
        else if (e.Key == Key.Escape && (_rulerMode || _rulerStartWorld is not null))   // Esc：結束測距
        { _rulerStartWorld = null; _rulerEndWorld = null; LastRulerResult = null; RulerMode = false; e.Handled = true; }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Data.Count == 0) return;
        // Wheel up zooms in by 0.8 and wheel down zooms out by 1.25, both about the X under the
        // pointer.
        ZoomX(ScreenToX(e.GetPosition(this).X), e.Delta > 0 ? 0.8 : 1 / 0.8);
        e.Handled = true;
    }

    /// <summary>探針範圍：繪圖區加上柱狀面板。</summary>
    Rect Probe => _barsRect.IsEmpty ? _plot : Rect.Union(_plot, _barsRect);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        Focus();
        // Priority order: legend toggle, node drag, ruler click, double-click reset, then box or
        // pan start.
        foreach (var (box, name) in _legendBoxes)
            if (box.Contains(p)) { ToggleSeries(name); e.Handled = true; return; }
        int hn = HitTestDraggableNode(p);
        if (hn >= 0)
        {
            _draggingNodeIdx = hn; _dragOrigElevM = DraggableNodes[hn].InvertOrGradeElevM;
            LastLiveDragFeedback = SewerProfileLiveSolver.EvaluateNodeDrag(
                DraggableNodes, hn, _dragOrigElevM, CrossingObstacles);
            CaptureMouse(); RenderOverlay(); e.Handled = true; return;
        }
        if (_rulerMode && _fi != null && _plot.Contains(p))
        {
            Point world = new(ScreenToX(p.X), ScreenToY1(p.Y));
            // A press starts a new measurement when there is no start point, or when a finished
            // measurement exists and this is a single click; otherwise it sets the end point and
            // measures.
            if (_rulerStartWorld is null || (_rulerStartWorld is { } && _rulerEndWorld is { } && e.ClickCount == 1))
            { _rulerStartWorld = world; _rulerEndWorld = null; LastRulerResult = null; }
            else
            { _rulerEndWorld = world; LastRulerResult = CanvasRulerMath.MeasureSection(_rulerStartWorld.Value, world); }
            RenderOverlay(); e.Handled = true; return;
        }
        // A double-click outside ruler mode resets the zoom window.
        if (e.ClickCount == 2) { _xr = null; InvalidateVisual(); return; }
        if (!Probe.Contains(p)) return;
        _dragStart = p;
        _panning = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // The window at press time is the pan reference, so each move offsets from the press point
        // instead of accumulating.
        _panFrom = XRangeNow();
        // Capture keeps move and up events coming when the pointer leaves the element mid-drag.
        CaptureMouse();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_draggingNodeIdx >= 0 && _draggingNodeIdx < DraggableNodes.Count)
        {
            int nodeIdx = _draggingNodeIdx;
            var nd = DraggableNodes[nodeIdx];
            double orig = _dragOrigElevM, elev = nd.InvertOrGradeElevM;
            _draggingNodeIdx = -1; ReleaseMouseCapture();
            // A drag that ends within 0.00001 m of the starting elevation is treated as no change.
            if (Math.Abs(elev - orig) > 0.00001) NodeDragCommitted?.Invoke(nd, orig, elev);
            InvalidateVisual(); RenderOverlay(); e.Handled = true; return;
        }
        bool moved = false;
        // Horizontal travel over 6 px counts as a box zoom; anything shorter acts as a click and
        // only refreshes the overlay.
        if (_dragStart is { } s && Math.Abs(p.X - s.X) > 6 && !_panning)
        {
            double x1 = ScreenToX(Math.Min(s.X, p.X)), x2 = ScreenToX(Math.Max(s.X, p.X));
            _xr = (Math.Max(DataXMin, x1), Math.Min(DataXMax, x2));   // 框選縮放限於資料範圍
            moved = true;
        }
        bool panned = _dragStart is not null && _panning;
        _dragStart = null;
        ReleaseMouseCapture();
        if (moved || panned) InvalidateVisual();   // 換 XRange 才需重畫底圖
        else RenderOverlay();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        _mouse = e.GetPosition(this);
        if (_fi != null && _plot.Contains(_mouse.Value))
        {
            double xv = ScreenToX(_mouse.Value.X);
            double y1v = ScreenToY1(_mouse.Value.Y);
            // The readout uses the y1 axis and always shows two decimals in metres.
            LastCursorReadout = $"⌖ X = {xv:0.00} m ｜ Z = {y1v:0.00} m";
            CursorReadoutChanged?.Invoke(LastCursorReadout);
        }
        if (_draggingNodeIdx >= 0 && _draggingNodeIdx < DraggableNodes.Count && e.LeftButton == MouseButtonState.Pressed)
        {
            // The elevation is rounded to three decimals, so dragged nodes land on millimetre
            // values.
            double zz = Math.Round(ScreenToY1(_mouse.Value.Y), 3);
            DraggableNodes[_draggingNodeIdx].InvertOrGradeElevM = zz;
            LiveSeriesMutator?.Invoke(_draggingNodeIdx, zz);
            LastLiveDragFeedback = SewerProfileLiveSolver.EvaluateNodeDrag(
                DraggableNodes, _draggingNodeIdx, zz, CrossingObstacles);
            // Returns early, so ruler preview, hover cursor and panning are skipped while a node
            // is dragged.
            InvalidateVisual(); return;
        }
        int hn2 = HitTestDraggableNode(_mouse.Value);
        // The cursor changes only when the hovered node changes; ruler mode keeps its cross.
        if (hn2 != _hoverNodeIdx)
        {
            _hoverNodeIdx = hn2;
            if (!_rulerMode) Cursor = hn2 >= 0 ? Cursors.SizeNS : Cursors.Arrow;
        }
        // While only the start point is fixed, the measurement follows the pointer as a live
        // preview.
        if (_rulerMode && _rulerStartWorld is { } ws && _rulerEndWorld is null && _fi is not null && _plot.Contains(_mouse.Value))
            LastRulerResult = CanvasRulerMath.MeasureSection(ws, new Point(ScreenToX(_mouse.Value.X), ScreenToY1(_mouse.Value.Y)));
        if (_dragStart is { } s && _panning && e.LeftButton == MouseButtonState.Pressed)
        {   // Shift+拖拉＝平移（誤觸 BOX 代價高，故需修飾鍵）
            double dx = _mouse.Value.X - s.X;
            // Pixels per data unit are computed from the window at press time.
            double ppu = Math.Max(1, _plot.Width) / (_panFrom.B - _panFrom.A);
            double na = _panFrom.A - dx / ppu, nb = _panFrom.B - dx / ppu;
            // Shifts the window back inside the data while keeping its width. Example: data 0–100,
            // window 20–40, and a rightward drag worth 30 units gives −10..10, which shifts to
            // 0..20.
            if (na < DataXMin) { nb += DataXMin - na; na = DataXMin; }
            if (nb > DataXMax) { na -= nb - DataXMax; nb = DataXMax; }
            _xr = (na, nb);
            InvalidateVisual();
        }
        else RenderOverlay();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _mouse = null;                 // 游標離開圖表 → 收掉十字游標與 X/Y 浮窗
        RenderOverlay();
    }

    /// <summary>柱狀面板：自 0 起算，刻度另計。</summary>
    void DrawBars(
        DrawingContext dc, BarPanel bars,
        double xmin, double xmax, Func<double, double> X,
        Pen grid, Pen axis, bool dark, Brush tickBrush, Brush labelBrush)
    {
        Rect br = _barsRect;
        // hi becomes the largest finite Y among bars that overlap the visible X range.
        double hi = 0;
        for (int i = 0; i < bars.Y.Length; i++)
            if (bars.X1[i] >= xmin && bars.X0[i] <= xmax && double.IsFinite(bars.Y[i]) && bars.Y[i] > hi) hi = bars.Y[i];
        if (hi <= 0) hi = 1;   // 全 0：給個刻度，別除以 0
        double step = NiceStep(hi, 3);
        // Adds 12% headroom and rounds up to a whole step. Example: max 4.3 gives step 1, and
        // ceil(4.816) gives a ceiling of 5.
        hi = Math.Ceiling(hi * 1.12 / step) * step;
        if (_fi is not null) _fi.BHi = hi;

        // The 1e-9 tolerance keeps the top tick even when repeated addition falls just below hi.
        for (double tv = step; tv <= hi + 1e-9; tv += step)
        {
            double sy = br.Bottom - tv / hi * br.Height;
            dc.DrawLine(grid, new Point(br.Left, sy), new Point(br.Right, sy));
            var t = Text(tv.ToString("0.##"), 10.5, tickBrush);
            dc.DrawText(t, new Point(br.Left - t.Width - 6, sy - t.Height / 2));
        }
        // The clip keeps bars partly outside the X window from spilling past the panel.
        dc.PushClip(new RectangleGeometry(br));
        var pLight = CanvasThemePalette.Brush(dark ? CanvasThemePalette.AdaptColorForDark(bars.Light, 0.56) : bars.Light);
        var pDark = CanvasThemePalette.Brush(dark ? CanvasThemePalette.AdaptColorForDark(bars.DarkColor, 0.64) : bars.DarkColor);
        for (int i = 0; i < bars.Y.Length; i++)
        {
            if (!double.IsFinite(bars.Y[i]) || bars.Y[i] <= 0) continue;
            double sa = X(bars.X0[i]), sb = X(bars.X1[i]);
            double top = br.Bottom - bars.Y[i] / hi * br.Height;
            // The 0.5 px inset and 1 px width reduction leave a gap between adjacent bars; the
            // width never drops below 1 px.
            var rect = new Rect(Math.Min(sa, sb) + 0.5, top, Math.Max(1, Math.Abs(sb - sa) - 1), br.Bottom - top);
            // Bars without a Dark flag use the light color.
            dc.DrawRectangle(i < bars.Dark.Length && bars.Dark[i] ? pDark : pLight, null, rect);
        }
        dc.Pop();
        dc.DrawRectangle(null, axis, br);
        var title = Text(bars.Title, 11.5, labelBrush, bold: true);
        dc.DrawText(title, new Point(br.Left + 6, br.Top + 3));
        double lx = br.Left + title.Width + 20;
        // Legend swatches follow the title, each advancing by its label width plus 34 px.
        foreach (var (b, label) in new[] { (pLight, bars.LightLabel), (pDark, bars.DarkLabel) })
        {
            dc.DrawRectangle(b, null, new Rect(lx, br.Top + 6, 12, 10));
            var t = Text(label, 11, labelBrush);
            dc.DrawText(t, new Point(lx + 16, br.Top + 3));
            lx += t.Width + 34;
        }
        // The summary counts bars flagged dark, including flags beyond Y.Length.
        Annotations.Add(ChartViewText.BarsAnnotation(
            bars.Title, bars.Y.Length,
            bars.DarkLabel,
            bars.Dark.Count(d => d)));
    }

    /// <summary>疊層（時間游標／測距／拖曳卡片／框選／探針浮窗）畫於獨立 DrawingVisual，作為視覺樹直接子節點。</summary>
    void RenderOverlay()
    {
        OverlayCount++;
        CrossText.Clear();
        // RenderOpen replaces the previous overlay content, and the finally block closes it even
        // on early return, so with no frame snapshot the overlay is empty.
        var dc = _overlay.RenderOpen();
        try
        {
        var fi = _fi;
        if (fi == null) return;
        bool dark = CanvasThemePalette.ShouldUseDarkCanvas(_lockWhiteCanvas);
        var plot = fi.Plot;
        double barsTop = fi.BarsRect.IsEmpty ? plot.Top : fi.BarsRect.Top;

        Color Tint(Color c) => dark ? CanvasThemePalette.AdaptColorForDark(c, 0.62) : c;
        // Same data-to-screen mapping as the base drawing, taken from the snapshot instead of live
        // fields.
        double X(double v) => plot.Left + (v - fi.XMin) / (fi.XMax - fi.XMin) * plot.Width;
        double Y(double v, bool sec) => sec
            ? plot.Bottom - (v - fi.Y2Lo) / (fi.Y2Hi - fi.Y2Lo) * plot.Height
            : plot.Bottom - (v - fi.Y1Lo) / (fi.Y1Hi - fi.Y1Lo) * plot.Height;

        // 時間游標（紅色虛線，橫跨繪圖區＋面板）
        if (TimeCursor is double ct && ct >= fi.XMin && ct <= fi.XMax)
        {
            // The cursor is drawn only when it lies inside the visible X window, from the bar
            // panel top to the plot bottom.
            double wx = X(ct);
            dc.DrawLine(dark ? CursorPenDark : CursorPen, new Point(wx, barsTop), new Point(wx, plot.Bottom));
        }
        // 量測板「尺」：a+/b+ 兩實點﹢虛連線﹢距離/8方位角讀值；預覽中則固定游標錨點，b+ 跟游標走。
        if (_rulerStartWorld is { } ruleA)
        {
            // The end point is the fixed second click or, in ruler mode with the pointer over the
            // plot, the pointer position.
            var ruleEnd = _rulerEndWorld ?? (_rulerMode && _mouse is { } rm && plot.Contains(rm) ? new Point(ScreenToX(rm.X), ScreenToY1(rm.Y)) : (Point?)null);
            // A zero-length ruler is not drawn.
            if (ruleEnd is { } ruleB && (Math.Abs(ruleB.X - ruleA.X) > 1e-6 || Math.Abs(ruleB.Y - ruleA.Y) > 1e-6))
            {
                var res = CanvasRulerMath.MeasureSection(ruleA, ruleB);
                LastRulerResult = res;
                CanvasRulerMath.DrawSectionRulerOverlay(dc, WorldToPlotScreen(ruleA), WorldToPlotScreen(ruleB), res, dark, Text, plot);
            }
        }

        // 側拖時於左上角疊健康度卡片（交通燈色）
        if (_draggingNodeIdx >= 0 || (_profileDragEnabled && LastLiveDragFeedback is not null))
        {
            // The card shows during a drag and, while drag mode stays on, keeps showing the last
            // feedback afterwards.
            SewerLiveDragFeedback? fb = LastLiveDragFeedback;
            if (fb is not null)
            {
                // Red and Yellow map to their colors; any other status is shown green.
                Color trafficC = fb.Light switch
                {
                    TrafficLightStatus.Red => Color.FromRgb(239, 68, 68),
                    TrafficLightStatus.Yellow => Color.FromRgb(245, 158, 11),
                    _ => Color.FromRgb(16, 185, 129),
                };
                var cardBg = CanvasThemePalette.Brush(242, 15, 23, 42);
                Brush trafficInk = CanvasThemePalette.Brush(trafficC);
                var ft0 = Text(fb.Headline, 11.5, trafficInk, bold: true);
                var ft1 = Text(fb.DetailLine1, 11, Brushes.White);
                var ft2 = Text(fb.DetailLine2, 11, CanvasThemePalette.Brush(Color.FromRgb(203, 213, 225)));
                // The card is sized to the widest of the three lines plus padding.
                double cw = Math.Max(ft0.Width, Math.Max(ft1.Width, ft2.Width)) + 20;
                double ch = ft0.Height + ft1.Height + ft2.Height + 16;
                var cardR = new Rect(plot.Left + 12, plot.Top + 10, cw, ch);
                dc.DrawRoundedRectangle(cardBg, new Pen(trafficInk, 1.8), cardR, 7, 7);
                dc.DrawText(ft0, new Point(cardR.X + 10, cardR.Y + 5));
                dc.DrawText(ft1, new Point(cardR.X + 10, cardR.Y + 8 + ft0.Height));
                dc.DrawText(ft2, new Point(cardR.X + 10, cardR.Y + 11 + ft0.Height + ft1.Height));
            }
        }

        // The selection rectangle appears only during a box drag, not a pan; it spans the bar
        // panel and plot vertically and is clamped to the plot horizontally.
        if (_dragStart is { } ds && !_panning && _mouse is { } cur)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 33, 150, 243)),
                    new Pen(new SolidColorBrush(Color.FromRgb(33, 150, 243)), 1),
                    new Rect(
                        new Point(Math.Max(plot.Left, Math.Min(ds.X, cur.X)), barsTop),
                        new Point(Math.Min(plot.Right, Math.Max(ds.X, cur.X)), plot.Bottom)));
        // A fixed ProbeX overrides the pointer, with the anchor placed 35% down the plot.
        Point? at = ProbeX is double probe ? new Point(X(probe), plot.Top + plot.Height * 0.35) : _mouse;
        Rect probeArea = fi.BarsRect.IsEmpty ? plot : Rect.Union(plot, fi.BarsRect);
        if (at is not { } mm || !probeArea.Contains(mm) || _dragStart is not null) return;   // 框選／平移拖曳中不彈探針浮窗

        // Converts the anchor back to a data X with the same mapping used by X().
        double probeX = fi.XMin + (mm.X - plot.Left) / Math.Max(1, plot.Width) * (fi.XMax - fi.XMin);
        var cross = dark ? CanvasThemePalette.Brush(185, 148, 163, 184) : CanvasThemePalette.Brush(160, 55, 71, 79);
        var crossPen = new Pen(cross, 1) { DashStyle = DashStyles.Dash };   // 十字探針＝灰色虛線（§5.1）
        dc.DrawLine(crossPen, new Point(mm.X, barsTop), new Point(mm.X, plot.Bottom));
        // The horizontal hair is drawn only over the plot, not over the bar panel.
        if (plot.Contains(mm))
            dc.DrawLine(crossPen, new Point(plot.Left, mm.Y), new Point(plot.Right, mm.Y));

        var rows = new List<(string Text, Color? Color)>();
        rows.Add(($"{(XTitle.Length > 0 ? XTitle : "x")} = {probeX:0.###}", null));
        // Only the first bar whose [X0, X1] contains the probe X adds a row.
        if (Bars is { } bs)
            for (int i = 0; i < bs.Y.Length; i++)
                if (probeX >= bs.X0[i] && probeX <= bs.X1[i])
                {
                    bool d = i < bs.Dark.Length && bs.Dark[i];
                    var c = d ? bs.DarkColor : bs.Light;
                    rows.Add(($"{bs.Title}：{bs.Y[i]:0.##}（{(d ? bs.DarkLabel : bs.LightLabel)}）", dark ? CanvasThemePalette.AdaptColorForDark(c, 0.58) : c));
                    break;
                }
        var rowInk = dark ? CanvasThemePalette.Brush(19, 27, 36) : Brushes.White;
        // Series with no value at the probe X are skipped; dots are drawn only when the value
        // falls within the plot's height.
        foreach (Series s in fi.Vis)
        {
            double v = Interp(s, probeX);
            if (double.IsNaN(v)) continue;
            var c = Tint(s.Color);
            rows.Add(($"{s.Name}：{v:0.####}", c));
            double ym = Y(v, s.Secondary);
            if (ym >= plot.Top && ym <= plot.Bottom)
                dc.DrawEllipse(CanvasThemePalette.Brush(c), new Pen(rowInk, 1.2), new Point(mm.X, ym), 3.6, 3.6);
        }
        // Row 0 is the X header, drawn bold in white; the other rows get a color swatch.
        var lines = rows.Select((x, i) => Text(x.Text, 11.5, i == 0 ? Brushes.White : CardInk, bold: i == 0)).ToList();
        double tw = lines.Max(f => f.Width) + 30;
        double th = lines.Sum(f => f.Height + 3) + 10;
        // The box flips to the left of the anchor when it would cross the plot's right edge.
        // Example: anchor at 700, width 150, right edge 800 gives 864 > 800, so tx = 536.
        double tx = mm.X + 14 + tw > plot.Right ? mm.X - 14 - tw : mm.X + 14;
        // Keeps the box's bottom within the plot.
        double ty = Math.Min(mm.Y + 10, plot.Bottom - th);
         dc.DrawRoundedRectangle(
         dark ? CardBgDark : CardBg,
         dark ? CardBorderDark : null,
         new Rect(tx, ty, tw, th), 5, 5);
        double yy = ty + 5;
        for (int i = 0; i < lines.Count; i++)
        {
            if (rows[i].Color is Color c)
                dc.DrawRectangle(CanvasThemePalette.Brush(c), null, new Rect(tx + 8, yy + lines[i].Height / 2 - 4, 10, 8));
            dc.DrawText(lines[i], new Point(tx + (i == 0 ? 8 : 22), yy));
            yy += lines[i].Height + 3;
        }
        // Rows are recorded so CrossText mirrors the last drawn tooltip.
        CrossText.AddRange(rows.Select(x => x.Text));
        }
        finally
        {
            dc?.Close();
        }
    }
    internal string ToCsv()
    {
        var sb = new System.Text.StringBuilder();
        var vis = Visible.ToList();   // 隱藏序列不進 CSV
        // Uses a wide table when every visible series has an identical X array; otherwise writes
        // long rows of series, x, y.
        if (vis.Count > 0 && vis.All(s => s.X.Length == vis[0].X.Length && s.X.SequenceEqual(vis[0].X)))
        {
            sb.AppendLine(string.Join(",", new[] { CsvCell(XTitle.Length > 0 ? XTitle : "x") }.Concat(vis.Select(s => CsvCell(s.Name)))));
            for (int i = 0; i < vis[0].X.Length; i++)
                sb.AppendLine(string.Join(",", new[] { Num(vis[0].X[i]) }.Concat(vis.Select(s => i < s.Y.Length ? Num(s.Y[i]) : ""))));
        }
        else
        {
            sb.AppendLine("series," + CsvCell(XTitle.Length > 0 ? XTitle : "x") + ",y");
            foreach (var s in vis)
                for (int i = 0; i < Math.Min(s.X.Length, s.Y.Length); i++)
                    sb.AppendLine($"{CsvCell(s.Name)},{Num(s.X[i])},{Num(s.Y[i])}");
        }
        // The bar panel follows after a blank line, with the dark flag written as 1 or 0.
        if (Bars is { } b)
        {
            sb.AppendLine();
            sb.AppendLine($"{CsvCell(b.Title)} x0,x1,y,{CsvCell(b.DarkLabel)}");
            for (int i = 0; i < b.Y.Length; i++)
                sb.AppendLine($"{Num(b.X0[i])},{Num(b.X1[i])},{Num(b.Y[i])},{(i < b.Dark.Length && b.Dark[i] ? 1 : 0)}");
        }
        return sb.ToString();
    }
    /// <summary>
    /// "R" with the invariant culture round-trips the double and always uses '.' as the decimal
    /// separator; NaN becomes an empty cell.
    /// </summary>
    internal static string Num(double v) => double.IsNaN(v) ? "" : v.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Quotes cells that contain a comma or quote and doubles inner quotes, for example a"b,c
    /// becomes "a""b,c".
    /// </summary>
    internal static string CsvCell(string s) => s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    void ExportCsv()
    {
        // Unentitled users get either the host's handler or a yes/no prompt that can open
        // LicenseDialog; nothing is written in either case.
        if (!IsExportEntitled)
        {
            if (ExportBlockedAction != null) { ExportBlockedAction(); return; }
            var win = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow;
            if (UiMessageBox.Show(win, ChartViewText.CsvLicenseMessage, ChartViewText.CsvLicenseTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                new LicenseDialog { Owner = win ?? System.Windows.Application.Current?.MainWindow }.ShowDialog();
            return;
        }
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = (Title.Length > 0 ? Title : "chart") + ".csv" };
        if (UiFileDialogs.Show(dlg) != true) return;
        File.WriteAllText(dlg.FileName, ToCsv(), new UTF8Encoding(true));   // BOM：Excel 直開不亂碼
    }
    internal void SavePng(string path, bool watermark = false)
    {
        // The scope switches the canvas to its light palette for the capture and ends when the
        // method returns.
        using var _ = CanvasThemePalette.EnterLightExportScope(this);
        double w = Math.Max(1, ActualWidth), h = Math.Max(1, ActualHeight);
        // At 96 dpi one device-independent unit is one pixel, so the bitmap matches the element's
        // laid-out size.
        int pxWidth = Math.Max(1, (int)Math.Round(w));
        int pxHeight = Math.Max(1, (int)Math.Round(h));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // 先畫白底，避免透明背景
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            // The brush paints the element together with its overlay child onto the white
            // background.
            var brush = new VisualBrush((Visual)this) { Stretch = Stretch.Fill };
            dc.DrawRectangle(brush, null, new Rect(0, 0, w, h));
            if (watermark) MD.DrawDiagonalWatermarkOverlay(dc, w, h, ChartViewText.TrialWatermark, false);
        }
        var rtb = new RenderTargetBitmap(pxWidth, pxHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        enc.Save(fs);
    }
    void ExportPng()
    {
        var dlg = new SaveFileDialog { Filter = "PNG (*.png)|*.png", FileName = (Title.Length > 0 ? Title : "chart") + ".png" };
        if (UiFileDialogs.Show(dlg) != true) return;
        // 匯出前收掉滑鼠浮窗，以免懸停那點的 X=… Y=… 浮窗燙進圖檔。
        var m0 = _mouse; _mouse = null; RenderOverlay(); UpdateLayout();
        SavePng(dlg.FileName, watermark: !IsExportEntitled);   // 未授權匯出加水印
        // Restores the pointer and redraws the tooltip after saving.
        _mouse = m0; RenderOverlay();
    }
}
