/*
 * A WPF element that draws a two-dimensional cross-section (ground, soil layers, bedrock, water
 * and supports) along with slip surfaces, slices and a safety-factor grid, and this part of the
 * class holds its state, theme palette, JSON readers and draft loading. LoadDraft calls Clear,
 * copies the draft geometry into the shared fields, rebuilds the geometry warnings, fits the world
 * rectangle `_w` and view `_view` around every point, then requests a redraw. The palette
 * properties re-read the canvas theme on every access, so RefreshTheme only needs to trigger
 * repainting. `_hatches` holds one entry per layer in `_layers` order, followed by the bedrock
 * hatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace HydroStudio;

/// <summary>
/// 二維剖面檢視:地層/水位/支保 + 滑動面與切片,以及格網安全係數。
/// </summary>
public sealed partial class SectionView : FrameworkElement
{
    /// <summary>
    /// The bedrock hatch is appended to `_hatches` after all the layer hatches, so it is the last
    /// entry.
    /// </summary>
    private string? _base;                                  // 基盤底緣(岩層)— 恆為最深層
    private Point[]? _water;
    /// <summary>
    /// `_fsMapBmp` being non-null is what HasSmoothFsMap reports, and Clear resets it to null.
    /// `_isDraft` is set true by LoadDraft and false by Clear.
    /// </summary>
    private BitmapSource? _fsMapBmp; private Point _hoverAt; private Point? _drag; private Rect _dragView; private bool _isDraft;
    private Rect? _searchRect;
    private JsonElement? _wallCase;
    private bool _wallMode;
    private JsonElement? _damBody;
    private JsonElement? _damCase;
    private bool _damMode;
    private bool _lockWhiteCanvas;
    private const double ML = 56, MR = 210, MT = 40, MB = 40;
    private bool _edit;
    private (string kind, int layer, int index)? _dragV;
    private (string key, double value)? _dragWall;
    private int? _dragSearch;
    private (int index, bool isHead)? _dragSup;
    private DispatcherTimer? _flashTimer;
    private bool _wallDraftMode, _damDraftMode, _pondDraftMode;
    private WallSketchData? _wallSketch;
    private DamSketchData? _damSketch;
    private PondSketchData? _pondSketch;
    private bool _gabionMode, _mseMode, _profileMode, _culvertMode, _tankMode, _channelMode;
    private JsonElement? _gGeo, _gCase, _mse;
    private double _mseEmbed;
    private JsonElement? _prof;
    private (string, double, double, double, double, double, double)? _culvertSpec;
    private (string, double, double, double, double, double)? _tankSpec;
    private (string, double, double, double, double, double)? _channelSpec;
    private bool _showTrialEnvelope;
    private TrialSurfaceInfo _hoverTrial;
    private TrialSurfaceInfo _pinnedTrial;
    private string? _boxGridStatsNote;
    private Point? _secBoxStart; private Point _secBoxNow;
    private double _minSlipDepthFilterM, _minSlipVolumeFilterM3;
    private bool _gridBoundaryHit;
    private Point? _gridBoundaryHitCenter;
    private bool _rulerMode;
    private Point? _rulerStartWorld, _rulerEndWorld, _rulerHoverScreen;
    private DispatcherTimer? _secPulseTimer;
    private Point? _secPulseWorld;
    private string? _secPulseLabel;
    private int _secPulseTick;
    private Rect _secAnimStartView, _secAnimTargetView;
    private const int SecTicksPerPulse = 12;
    private const int SecTargetPulses = 3;
    /// <summary>
    /// These setters redraw on every assignment, even when the value is unchanged, unlike
    /// LockWhiteCanvas.
    /// </summary>
    public bool ShowFsMap { get => _showFsMap; set { _showFsMap = value; InvalidateVisual(); } }
    public bool ShowHatch { get => _showHatch; set { _showHatch = value; InvalidateVisual(); } }
    public bool ShowSlices { get => _showSlices; set { _showSlices = value; InvalidateVisual(); } }
    public bool ShowStress { get => _showStress; set { _showStress = value; InvalidateVisual(); } }
    public bool ShowDims { get => _showDims; set { _showDims = value; InvalidateVisual(); } }
    public bool ShowWater { get => _showWater; set { _showWater = value; InvalidateVisual(); } }
    /// <summary>
    /// When hatching is on, this records "hatch" in DrawnLayers and asks for the patterned brush by
    /// key. Otherwise the key is dropped and an empty key is passed with the same colours.
    /// </summary>
    private System.Windows.Media.Brush Fill(string key, System.Windows.Media.Color bg, System.Windows.Media.Color ink)
    { if (_showHatch) { DrawnLayers.Add("hatch"); return Hatches.Brush(key, bg, ink); } return Hatches.Brush("", bg, ink); }
    /// <summary>目前的垂直誇張率(1=實際比例)。</summary>
    internal double VerticalExaggeration => _vex;
    /// <summary>畫布狀態列訊息。</summary>
    public event Action<string>? Info;

    internal bool IsDraft => _isDraft;
    internal int GeoWarningCount => _geoWarnings.Count;
    internal Rect View => _view;
    internal int SliceCount => _slices.Count;
    internal int SupportCount => _supports.Count;
    internal int GridCount => _grid.Count;
    internal int RegionCount => _regions.Count;
    internal int RigidRegionCount => _regions.Count(r => r.Rigid);
    internal IReadOnlyList<string> LayerHatches => _hatches;
    internal IReadOnlyList<string> DimLabels => _dimLabels;
    /// <summary>
    /// This builds a new list on every read, with `_notes` first and `_overlayNotes` after them.
    /// </summary>
    internal IReadOnlyList<string> Notes => _notes.Concat(_overlayNotes).ToList();
    internal bool DamMode => _damMode;
    internal bool WallMode => _wallMode;
    internal Rect? SearchRect => _searchRect;
    internal int HoverSlice => _hover;
    internal int PinnedSlice => _pinned;

    internal int ContourCount => _fsContours.Sum(c => c.Segs.Count);

    internal bool HasSmoothFsMap => _fsMapBmp != null;

    internal int FemEquipotentialCount => _femEquipotentials.Count;

    public bool LockWhiteCanvas
    {
        get => _lockWhiteCanvas;
        set
        {
            // The early return skips a theme refresh and repaint when the value does not change.
            if (_lockWhiteCanvas == value)
                return;
            _lockWhiteCanvas = value;
            RefreshTheme();
        }
    }

    /// <summary>
    /// Both the main visual and the overlay are redrawn, because each reads the palette properties
    /// below.
    /// </summary>
    public void RefreshTheme()
    {
        InvalidateVisual();
        RenderOverlay();
    }

    /// <summary>
    /// Every colour and brush property below evaluates this on each access, so nothing cached has
    /// to be reset when the theme flips.
    /// </summary>
    private bool IsDarkCanvas => CanvasThemePalette.ShouldUseDarkCanvas(_lockWhiteCanvas);
    private Color[] SoilColors => IsDarkCanvas ? DarkSoilColors : LightSoilColors;
    private Color SubsoilBg => IsDarkCanvas ? Color.FromRgb(36, 32, 27) : Color.FromRgb(239, 230, 214);
    private Color HatchInk => IsDarkCanvas ? Color.FromRgb(184, 159, 134) : Color.FromRgb(109, 76, 65);
    private Color ConcreteBg => IsDarkCanvas ? Color.FromRgb(55, 67, 80) : Color.FromRgb(207, 216, 220);
    private Color ConcreteInk => IsDarkCanvas ? Color.FromRgb(167, 184, 200) : Color.FromRgb(69, 90, 100);
    private Color GabionBg => IsDarkCanvas ? Color.FromRgb(59, 68, 78) : Color.FromRgb(224, 224, 224);
    private Color GabionInk => IsDarkCanvas ? Color.FromRgb(176, 190, 197) : Color.FromRgb(66, 66, 66);
    private Color CW => IsDarkCanvas ? Color.FromRgb(215, 180, 158) : Color.FromRgb(93, 64, 55);
    private Color CN => IsDarkCanvas ? Color.FromRgb(102, 187, 106) : Color.FromRgb(46, 125, 50);
    private Color CS => IsDarkCanvas ? Color.FromRgb(255, 107, 107) : Color.FromRgb(198, 40, 40);
    private Color CU => IsDarkCanvas ? Color.FromRgb(100, 181, 246) : Color.FromRgb(21, 101, 192);
    private Color CEL => IsDarkCanvas ? Color.FromRgb(206, 147, 216) : Color.FromRgb(106, 27, 154);
    private Color CER => IsDarkCanvas ? Color.FromRgb(77, 208, 225) : Color.FromRgb(0, 131, 143);
    private SolidColorBrush CanvasBgBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(17, 24, 34)
        : CanvasThemePalette.Brush(255, 255, 255);
    private SolidColorBrush InkBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(220, 229, 238)
        : CanvasThemePalette.Brush(31, 41, 51);
    private SolidColorBrush MutedBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(148, 163, 184)
        : CanvasThemePalette.Brush(107, 119, 133);
    /// <summary>
    /// A new Pen is allocated on each read.
    /// </summary>
    private Pen GridPen => new(
        IsDarkCanvas ? CanvasThemePalette.Brush(30, 43, 58) : CanvasThemePalette.Brush(238, 241, 245),
        1);
    private SolidColorBrush WaterBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(79, 195, 247)
        : CanvasThemePalette.Brush(21, 101, 192);
    private SolidColorBrush CrimsonBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(255, 107, 107)
        : CanvasThemePalette.Brush(198, 40, 40);
    private SolidColorBrush OrangeBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(255, 183, 77)
        : CanvasThemePalette.Brush(230, 81, 0);
    private SolidColorBrush GreenBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(102, 187, 106)
        : CanvasThemePalette.Brush(46, 125, 50);
    private SolidColorBrush PurpleBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(206, 147, 216)
        : CanvasThemePalette.Brush(106, 27, 154);
    private SolidColorBrush BrownForceBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(215, 180, 158)
        : CanvasThemePalette.Brush(109, 76, 65);
    private SolidColorBrush GroundLineBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(224, 195, 162)
        : CanvasThemePalette.Brush(62, 44, 28);
    private SolidColorBrush HaloBgBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(222, 17, 24, 34)
        : CanvasThemePalette.Brush(215, 255, 255, 255);
    private SolidColorBrush HandleFillBrush => IsDarkCanvas
        ? CanvasThemePalette.Brush(24, 34, 48)
        : CanvasThemePalette.Brush(255, 255, 255);

    /// <summary>
    /// The three search-kind labels are matched exactly, then any label starting with "通過" gets
    /// orange, and everything else falls to green. For example, a label of "通過點A" takes the prefix
    /// branch.
    /// </summary>
    private Color KindColor(string k) => IsDarkCanvas
        ? (k switch
        {
            "圓弧格網搜尋" => Color.FromRgb(255, 107, 107),
            "非圓弧最佳化" => Color.FromRgb(206, 147, 216),
            "軟弱層塊體搜尋" => Color.FromRgb(100, 181, 246),
            _ when k.StartsWith("通過") => Color.FromRgb(255, 183, 77),
            _ => Color.FromRgb(129, 199, 132),
        })
        : (k switch
        {
            "圓弧格網搜尋" => Color.FromRgb(198, 40, 40),
            "非圓弧最佳化" => Color.FromRgb(142, 36, 170),
            "軟弱層塊體搜尋" => Color.FromRgb(21, 101, 192),
            _ when k.StartsWith("通過") => Color.FromRgb(239, 108, 0),
            _ => Color.FromRgb(46, 125, 50),
        });

    /// <summary>
    /// Each array element must be a two-item numeric array [x, y]. GetDouble throws on a
    /// non-number, and indexing throws on a short element.
    /// </summary>
    private static Point[] Pts(JsonElement a) => a.EnumerateArray().Select(p => new Point(p[0].GetDouble(), p[1].GetDouble())).ToArray();
    /// <summary>
    /// Opt returns null for a missing or non-numeric property, while Num below returns NaN for the
    /// same cases.
    /// </summary>
    private static double? Opt(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    private static double Num(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;
    /// <summary>
    /// Linear interpolation along a polyline assumed sorted by X. Values clamp to the end Y outside
    /// the range, an empty line gives NaN, and the 1e-12 floor prevents division by zero on
    /// repeated X. For example, with (0,0),(10,5): x=4 gives 0+0.4*5=2, x=-3 gives 0, and x=12
    /// gives 5.
    /// </summary>
    private static double At(Point[] l, double x)
    {
        if (l.Length == 0) return double.NaN; if (x <= l[0].X) return l[0].Y;
        for (int i = 1; i < l.Length; i++) if (x <= l[i].X) return l[i - 1].Y + ((x - l[i - 1].X) / Math.Max(1e-12, l[i].X - l[i - 1].X)) * (l[i].Y - l[i - 1].Y);
        return l[l.Length - 1].Y;
    }

    /// <summary>
    /// This resets every piece of loaded geometry, mode and selection. `_hover` and `_pinned` set
    /// to -1 mean nothing is hovered or pinned.
    /// </summary>
    private void Clear()
    {
        _ground = Array.Empty<Point>(); _layers.Clear(); _regions.Clear(); _surfs.Clear(); _slices.Clear(); _supports.Clear(); _acts.Clear();
        _grid.Clear(); _gridXs = _gridZs = Array.Empty<double>(); _fsMapBmp = null; _fsContours.Clear(); _femEquipotentials.Clear(); _hatches.Clear(); _govPts = Array.Empty<Point>();
        _wallBodies.Clear(); _wallCase = null; _wallMode = false;
        _damBody = null; _damCase = null; _damMode = false;
        ClearModes();
        ClearDraftSketchModes();
        // Emptying `_w` and `_view` here matters: LoadDraft checks `_view` before calling Clear,
        // and SetSearchRect skips fitting while `_w` is empty.
        _vex = 1; _water = null; _base = null; _isDraft = false; _searchRect = null; _geoWarnings.Clear(); _w = _view = Rect.Empty; _title = "";
        _hover = _pinned = -1; ClearTrialAndSelectionState(); _dimLabels.Clear(); _notes.Clear();
    }

    /// <summary>顯示塊體搜尋的搜尋矩形(x/z範圍)於剖面圖上。</summary>
    public void SetSearchRect(Rect? rect)
    {
        // The rectangle is stored and drawn even when the world is empty or the rectangle has no
        // area. In those cases the world is simply not enlarged.
        _searchRect = rect;
        if (rect.HasValue)
        {
            var sr = rect.Value;
            if (!_w.IsEmpty && sr.Width > 0 && sr.Height > 0)
            {
                // The view follows the enlarged world only if it currently equals the world, so a
                // user's zoom or pan is left alone.
                bool followView = _view == _w;
                // The world grows to cover the rectangle plus padding, and it never shrinks.
                // Padding is 4% of the width in X (at least 1), 4% of the height on top and 6% on
                // the bottom. For example, with a width of 50 the pad is 2, so with `_w.Right` at
                // 55 and `sr.Right` at 60 the new right edge is 62.
                double padX = Math.Max(1, _w.Width * 0.04);
                double l = Math.Min(_w.Left, sr.Left - padX), r = Math.Max(_w.Right, sr.Right + padX);
                double t = Math.Min(_w.Top, sr.Top - Math.Max(1, _w.Height * 0.04)), b = Math.Max(_w.Bottom, sr.Bottom + Math.Max(1, _w.Height * 0.06));
                _w = new Rect(l, t, r - l, b - t);
                if (followView) _view = _w;
            }
        }
        InvalidateVisual();
    }

    /// <summary>載入草稿剖面(地表、地層、基盤、水位、支保與搜尋矩形)。</summary>
    public void LoadDraft(string title, Point[] ground, IEnumerable<(string, Point[], string)> layers, string baseName, string baseHatch,
        Point[]? water, IEnumerable<(string, string, Point, Point, double)> supports, Rect? searchRect, bool keepView = false)
    {
        var oldView = _view;
        // This is computed before Clear, which empties the view and turns off the modes. The old
        // view is kept only when the caller asks for it, a view exists, and no wall, dam, gabion,
        // MSE or profile mode was active.
        bool keep = keepView && !_view.IsEmpty && !_wallMode && !_damMode && !_gabionMode && !_mseMode && !_profileMode;
        Clear();
        _isDraft = true; _title = title;
        _ground = ground ?? Array.Empty<Point>();
        foreach (var (name, pts, hatch) in layers)
        {
            _layers.Add((name, pts));
            // A blank hatch falls back to "soil" for layers and "rock" for the base, which keeps
            // `_hatches` aligned one-to-one with `_layers`.
            _hatches.Add(string.IsNullOrWhiteSpace(hatch) ? "soil" : hatch);
        }
        _base = baseName;
        _hatches.Add(string.IsNullOrWhiteSpace(baseHatch) ? "rock" : baseHatch);
        // An empty water array is stored as null, the same as no water line.
        _water = water != null && water.Length != 0 ? water : null;
        foreach (var (type, mode, head, end, force) in supports)
            _supports.Add(new SupportDef(type, mode, head, end, force));
        _searchRect = searchRect;
        RebuildGeoWarnings();

        var all = new List<Point>();
        all.AddRange(_ground);
        foreach (var (_, pts) in _layers) all.AddRange(pts);
        if (_water != null) all.AddRange(_water);
        foreach (var s in _supports) { all.Add(s.Head); all.Add(s.End); }
        // Two corners of the search rectangle are added so the fitted world covers it.
        if (searchRect is { Width: > 0, Height: > 0 } sr) { all.Add(new Point(sr.X, sr.Y)); all.Add(new Point(sr.Right, sr.Bottom)); }
        // With fewer than two points, `_w` and `_view` stay empty from Clear.
        if (all.Count >= 2)
        {
            double x0 = all.Min(p => p.X), x1 = all.Max(p => p.X), z0 = all.Min(p => p.Y), z1 = all.Max(p => p.Y);
            // The minimum spans of 4 in X and 3 in Z avoid a degenerate box. X is padded 8% on
            // each side, and Z gets max(2, 16%) below plus extra height of max(4, 34%). For
            // example, x 0..100 and z 10..40 give a rect at (-8, 5.2) sized 116 by 40.2.
            double dx = Math.Max(x1 - x0, 4), dz = Math.Max(z1 - z0, 3);
            _w = new Rect(x0 - dx * 0.08, z0 - Math.Max(2, dz * 0.16), dx * 1.16, dz + Math.Max(4, dz * 0.34));
            _view = keep ? oldView : _w;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// First each line is checked on its own. Then, only if the ground has at least two points with
    /// strictly increasing X (which At relies on), each layer vertex is compared with the ground
    /// and with the layer listed before it.
    /// </summary>
    private void RebuildGeoWarnings()
    {
        _geoWarnings.Clear();
        CheckPolyline(SectionViewText.LineGround, _ground);
        CheckPolyline(SectionViewText.LineWater, _water);
        bool groundOk = _ground.Length >= 2 && Enumerable.Range(1, _ground.Length - 1).All(i => _ground[i].X > _ground[i - 1].X);
        for (int li = 0; li < _layers.Count; li++)
        {
            var (name, pts) = _layers[li];
            string label = name.Length > 0 ? SectionViewText.LayerNamed(name) : SectionViewText.LayerNo(li + 1);
            CheckPolyline(label, pts);
            if (!groundOk) continue;
            foreach (var p in pts)
            {
                // Only vertices within the ground's X span are tested, and 0.001 of tolerance is
                // allowed before a vertex counts as above the ground.
                if (p.X >= _ground[0].X && p.X <= _ground[^1].X && p.Y > At(_ground, p.X) + 0.001)
                    _geoWarnings.Add((p, SectionViewText.GeoWarnLayerAboveGround(label)));
                if (li > 0)
                {
                    // The layer before must itself have two or more points with strictly
                    // increasing X. Otherwise the crossing test is skipped for it, just as with
                    // the ground.
                    var prev = _layers[li - 1].Item2;
                    if (prev.Length >= 2 && Enumerable.Range(1, prev.Length - 1).All(i => prev[i].X > prev[i - 1].X)
                        && p.X >= prev[0].X && p.X <= prev[^1].X && p.Y > At(prev, p.X) + 0.001)
                        _geoWarnings.Add((p, SectionViewText.GeoWarnLayerCrossesUpper(label)));
                }
            }
        }
    }
}
