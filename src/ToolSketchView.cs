/*
 * Draws a schematic, roughly to-scale sketch of a calculation tool's inputs and results inside a
 * WPF element. The sketch comes either from a ready-made display scene in JSON or from a per-tool
 * drawing routine. UpdateSketch stores the tool name, title, string inputs and JSON output, and
 * takes an embedded "sketch" object as the scene. UpdateFromSceneJson swaps in a scene alone, and
 * both only invalidate. OnRender and RenderPng both go through DrawScene, which resets the
 * per-pass counters and label boxes, builds a palette, draws the frame, title and notes, then
 * renders the shared scene or dispatches on the tool name. Every label passes through DrawText,
 * which shrinks, clamps and shifts text so it stays inside the canvas, below _curTopSafe and off
 * earlier labels.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HydroStudio;

/// <summary>工具結果的「已輸入條件」側視示意：根據 payload.inputs 繪制最小但見尺寸、見設計量的通用截面。</summary>
internal sealed class ToolSketchView : FrameworkElement
{
    /// <summary>
    /// Cloned tool output: its "values" array feeds OutNum and its "tables" array feeds
    /// OutTableRows. Null means no result yet, which DrawScene marks with a partial-sketch note.
    /// The clone stays valid after the caller disposes the JsonDocument it came from.
    /// </summary>
    private JsonElement? _out;
    /// <summary>
    /// Scene object that, when present, replaces all per-tool drawing. It is set from the output's
    /// "sketch" property or directly by UpdateFromSceneJson.
    /// </summary>
    private JsonElement? _externalScene;
    /// <summary>
    /// True only while RenderPng is drawing. BuildPalette then skips the dark palette, and
    /// DrawScene adds the tool title at the top.
    /// </summary>
    private bool _forceLightForExport;
    /// <summary>
    /// Used as a general 14-DIP offset: the gap below dimension lines, a sideways step in
    /// DrawText's placement search, and several vertical nudges in the tool sketches.
    /// </summary>
    internal const double SceneVerticalInset = 14;
    /// <summary>
    /// Dispatch key for DrawScene's switch and part of the export title. An empty name with no
    /// scene shows the placeholder.
    /// </summary>
    private string _toolName;
    private string _toolTitle;
    /// <summary>
    /// Inputs keyed case-insensitively, so "B" and "b" reach the same entry. Values stay raw
    /// strings until InNum, InOpt, InStr or InBool parse them.
    /// </summary>
    private Dictionary<string, string> _inputs;
    /// <summary>
    /// Padded boxes of every label drawn in the current pass, cleared at the start of DrawScene.
    /// Only text is recorded, so labels avoid other labels but not lines or fills.
    /// </summary>
    private readonly List<Rect> _placedRects;
    /// <summary>
    /// Canvas size of the pass in progress. DrawScene sets it, and DrawText, ClampFontSize callers
    /// and the dimension helpers clamp against it. The initial values only matter before the first
    /// pass.
    /// </summary>
    private double _curW;
    private double _curH;
    /// <summary>
    /// Upper limit for labels and horizontal dimension lines. DrawScene sets it to 8 on screen, to
    /// 28 below an export title, and to at least 24 under the partial-sketch note. The tool
    /// routines lay out their content downward from it.
    /// </summary>
    private double _curTopSafe;

    public ToolSketchView()
    {
        _toolName = "";
        _toolTitle = "";
        _inputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _placedRects = [];
        _curW = 540;
        _curH = 272;
        _curTopSafe = 8;
        // Passes InvalidateVisual to UiLanguageWatch as this element's callback. The sketch keeps
        // no cached drawing, so any redraw rebuilds everything from the stored state.
        UiLanguageWatch.Attach(this, InvalidateVisual);
        // These bounds clamp the width-based height in MeasureOverride. PreferredHeight can raise
        // MaxHeight but never sets it below 368.
        MinHeight = 244;
        MaxHeight = 368;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Clipping cuts off shapes that a tool routine scales past the edge. For example, a
        // minimum pixels-per-metre can push a tall model off the top.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    /// <summary>最近一次 DrawScene 實際繪製的圖元數（驗收：示意不得只有外框）。</summary>
    internal int RenderedShapeCount { get; private set; }

    /// <summary>外部指定的目標高度。</summary>
    private double? _preferredHeight;
    /// <summary>
    /// Setting an equal value returns early to avoid needless layout passes. MaxHeight becomes the
    /// larger of 368 and the value: a preferred 500 lifts the cap to 500, while 200 leaves it at
    /// 368. Null restores 368.
    /// </summary>
    public double? PreferredHeight
    {
        get => _preferredHeight;
        set
        {
            if (_preferredHeight == value) return;
            _preferredHeight = value;
            MaxHeight = Math.Max(368, value ?? 368);
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Height follows width unless a preferred height is set: 46% of the width, rounded and clamped
    /// to MinHeight..MaxHeight. A width of 700 gives 322, and 900 gives 414, clamped to 368. An
    /// infinite width, or one of 80 or less, is replaced by 540 for this step, which gives 248.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var w = double.IsFinite(availableSize.Width) && availableSize.Width > 80
            ? availableSize.Width
            : 540;
        var h = _preferredHeight
                ?? Math.Clamp(
                    Math.Round(w * 0.46),
                    MinHeight,
                    MaxHeight);
        // An available height of 120 or less, or an infinite one, is ignored. Otherwise it caps
        // the computed height.
        if (double.IsFinite(availableSize.Height) && availableSize.Height > 120)
            h = Math.Min(h, availableSize.Height);
        // The reported width is the available width whenever it is finite, even at 80 or less when
        // the height came from 540. Only an infinite width reports 540.
        return new Size(
            double.IsFinite(availableSize.Width) ? availableSize.Width : 540,
            h);
    }

    /// <summary>
    /// Replaces all sketch state at once. Any scene from an earlier UpdateFromSceneJson is dropped
    /// first. A scene is then taken again from an object-valued "sketch" property of the output if
    /// there is one, in which case per-tool drawing is skipped.
    /// </summary>
    public void UpdateSketch(string toolName, string toolTitle,
        IReadOnlyDictionary<string, string> siInputs, JsonElement? output = null)
    {
        _toolName = toolName ?? "";
        _toolTitle = toolTitle ?? "";
        // Copies the inputs, so later changes to the caller's dictionary don't reach the sketch.
        // Keys that differ only in case collide under the case-insensitive comparer, and the
        // constructor then throws.
        _inputs = new Dictionary<string, string>(siInputs, StringComparer.OrdinalIgnoreCase);
        _out = output?.Clone();
        _externalScene = null;
        // Only an object-valued output is searched. A "sketch" property that is not an object
        // leaves _externalScene null.
        if (_out is { ValueKind: JsonValueKind.Object } o
            && o.TryGetProperty("sketch", out var sk)
            && sk.ValueKind == JsonValueKind.Object)
            _externalScene = sk.Clone();
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>直接載入 display scene（可帶 tool／title）。</summary>
    public void UpdateFromSceneJson(JsonElement? scene)
    {
        // Only the scene changes, plus the name and title when the scene carries string "tool" or
        // "title" properties. Inputs and output from the last UpdateSketch stay. Passing null
        // clears the scene, so the next pass falls back to the tool routine with those stored
        // inputs.
        _externalScene = scene?.Clone();
        if (_externalScene is { ValueKind: JsonValueKind.Object } doc)
        {
            if (doc.TryGetProperty("tool", out var tool) && tool.ValueKind == JsonValueKind.String)
                _toolName = tool.GetString() ?? _toolName;
            if (doc.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
                _toolTitle = title.GetString() ?? _toolTitle;
        }

        // No measure invalidation is needed, since MeasureOverride depends only on the available
        // size and PreferredHeight, not on content.
        InvalidateVisual();
    }

    /// <summary>核心圖面 PNG：供複製／存檔至報告目錄（與畫面同圖、淺色底含標題）。</summary>
    public BitmapSource RenderPng(int dpi = 300)
    {
        // Falls back to 560×288 when the element is unlaid-out or 120 DIPs or smaller. A sketch
        // can therefore be exported before it is ever shown.
        var w = ActualWidth > 120 ? ActualWidth : 560;
        var h = ActualHeight > 120 ? ActualHeight : 288;
        // Bitmap pixels are the DIP size times dpi/96, so at 300 dpi a 560-wide sketch becomes
        // 1750 px. Passing the same dpi to RenderTargetBitmap lets DrawScene keep working in DIPs.
        // Math.Max keeps both sizes at least 1.
        var pw = Math.Max(1, (int)Math.Round(w * dpi / 96.0));
        var ph = Math.Max(1, (int)Math.Round(h * dpi / 96.0));
        var vis = new DrawingVisual();
        // The previous flag is restored in finally, so an exception while drawing cannot leave the
        // screen view on the light palette. This pass also overwrites _curW, _curH, the label
        // boxes, RenderedShapeCount and the max-size figures. Those then describe the export until
        // the next OnRender.
        var prev = _forceLightForExport;
        _forceLightForExport = true;          // 匯出一律以淺色底渲染，與螢幕主題無關
        try
        {
            using (var dc = vis.RenderOpen()) DrawScene(dc, w, h);
        }
        finally
        {
            _forceLightForExport = prev;
        }
        var rtb = new RenderTargetBitmap(pw, ph, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(vis);
        // Freezing makes the bitmap immutable and usable from other threads, such as clipboard or
        // file code.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Renders at 220 dpi by default rather than RenderPng's 300, encodes a single PNG frame,
    /// creates the target directory and overwrites any existing file. The path needs a directory
    /// part: a bare file name gives an empty directory name, which Directory.CreateDirectory
    /// rejects.
    /// </summary>
    public void SavePng(string path, int dpi = 220)
    {
        var bmp = RenderPng(dpi);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    // ===== 繪圖基礎 =====
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Below 60 DIPs the defaults 540×272 are used, a lower threshold than RenderPng's 120.
        double w = ActualWidth > 60 ? ActualWidth : 540;
        double h = ActualHeight > 60 ? ActualHeight : 272;
        DrawScene(dc, w, h);
    }

    /// <summary>
    /// Builds one of three palettes. Each construction passes fifteen brushes in SketchPalette's
    /// positional order, Bg first and Warn last, so a new colour role must be added to all three.
    /// Presentation mode is checked first and wins over both the theme test and the export flag.
    /// </summary>
    private SketchPalette BuildPalette()
    {
        // 投影片模式：純白底
        if (CanvasThemePalette.IsPresentationMode)
            return new SketchPalette(
                RBg(255, 255, 255),
                RBg(255, 255, 255, 242),
                RBg(15, 23, 42),
                RBg(51, 65, 85),
                RBg(203, 213, 225),
                RBg(15, 23, 42),
                RBg(100, 181, 246, 196),
                RBg(13, 71, 161),
                RBg(235, 222, 198),
                RBg(121, 85, 72),
                RBg(190, 203, 212),
                RBg(1, 87, 155),
                RBg(27, 94, 32),
                RBg(183, 28, 28),
                RBg(180, 83, 9));

        // The dark palette is used only when not exporting and the application's "Surface"
        // resource is a solid brush with luma below 110 of 255 (0.299 R + 0.587 G + 0.114 B). No
        // application, no such resource, or a non-solid brush all give the light palette.
        var isDark = !_forceLightForExport
            && Application.Current?.Resources["Surface"] is SolidColorBrush bgb
            && (bgb.Color.R * 0.299 + bgb.Color.G * 0.587 + bgb.Color.B * 0.114) < 110;
        if (!isDark)
            return new SketchPalette(
                RBg(250, 252, 255),
                RBg(250, 252, 255, 228),
                RBg(31, 41, 51),
                RBg(96, 125, 139),
                RBg(226, 232, 240),
                RBg(55, 71, 79),
                RBg(144, 202, 249, 172),
                RBg(21, 101, 192),
                RBg(239, 230, 214),
                RBg(161, 136, 127),
                RBg(207, 216, 220),
                RBg(2, 119, 189),
                RBg(46, 125, 50),
                RBg(198, 40, 40),
                RBg(217, 119, 6));
        return new SketchPalette(
            RBg(15, 23, 42),
            RBg(15, 23, 42, 224),
            RBg(226, 232, 240),
            RBg(148, 163, 184),
            RBg(36, 50, 71),
            RBg(203, 213, 225),
            RBg(56, 189, 248, 118),
            RBg(96, 165, 250),
            RBg(74, 63, 53),
            RBg(161, 136, 127),
            RBg(71, 85, 105),
            RBg(56, 189, 248),
            RBg(74, 222, 128),
            RBg(248, 113, 113),
            RBg(251, 191, 36));
    }

    /// <summary>
    /// Arguments run r, g, b, then an optional alpha (default opaque), while Color.FromArgb takes
    /// alpha first. The brush is frozen, so it is immutable and can be shared by every pen and
    /// shape in a pass.
    /// </summary>
    internal static SolidColorBrush RBg(byte r, byte g, byte b, byte a = 255)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        br.Freeze();
        return br;
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" works under any UI locale. NumberStyles.Float
    /// allows a sign, decimal point and exponent but no thousands separator, so "1,5" or "1,000"
    /// fall back. "NaN" and "Infinity" parse but fail the finite check, so they fall back too.
    /// </summary>
    private double InNum(string key, double fb) =>
        _inputs.TryGetValue(key, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? v : fb;

    /// <summary>
    /// Same parsing as InNum, but returns null when the key is absent or unusable. Callers can then
    /// tell "not given" apart from a value such as zero.
    /// </summary>
    private double? InOpt(string key) =>
        _inputs.TryGetValue(key, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? v : (double?)null;

    /// <summary>
    /// Returns the trimmed value, or the fallback for a missing, empty or whitespace entry. Callers
    /// compare the result with exact, case-sensitive strings such as "circle".
    /// </summary>
    private string InStr(string key, string fb = "") =>
        _inputs.TryGetValue(key, out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : fb;

    /// <summary>
    /// True only for "true" in any letter case after trimming. "1", "yes" or a missing key all
    /// count as false.
    /// </summary>
    private bool InBool(string key) =>
        _inputs.TryGetValue(key, out var s) && string.Equals(s.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans output.values for the first entry whose "key" matches and whose "value" converts to a
    /// finite number; later duplicates are ignored. Without an output or a values array it returns
    /// null, which lets every caller chain "?? fallback".
    /// </summary>
    private double? OutNum(string key)
    {
        if (_out is not { } o || !o.TryGetProperty("values", out var vals) || vals.ValueKind != JsonValueKind.Array) return null;
        foreach (var v in vals.EnumerateArray())
            if (v.TryGetProperty("key", out var k) && k.GetString() == key
                && v.TryGetProperty("value", out var val) && ValueNumber(val) is double d && double.IsFinite(d))
                return d;
        return null;
    }

    /// <summary>An output value: a JSON number, or the display string that the tool contract sends.</summary>
    private static double? ValueNumber(JsonElement val) => val.ValueKind == JsonValueKind.Number ? val.GetDouble()
        : val.ValueKind == JsonValueKind.String && double.TryParse(val.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>取 output.tables[idx].rows。</summary>
    private List<string[]> OutTableRows(int tableIndex = 0)
    {
        // Returns an empty list rather than null when the tables array, the index or the rows
        // array is missing. Callers can therefore loop and count without checks.
        var rows = new List<string[]>();
        if (_out is not { } o || !o.TryGetProperty("tables", out var tables)
            || tables.ValueKind != JsonValueKind.Array) return rows;
        if (tableIndex < 0 || tableIndex >= tables.GetArrayLength()) return rows;
        var t = tables[tableIndex];
        if (!t.TryGetProperty("rows", out var rr) || rr.ValueKind != JsonValueKind.Array) return rows;
        // Rows that are not arrays are skipped. Each cell becomes its string value, and a JSON
        // null cell becomes "".
        foreach (var r in rr.EnumerateArray())
            if (r.ValueKind == JsonValueKind.Array)
                rows.Add(r.EnumerateArray().Select(x => x.GetString() ?? "").ToArray());
        return rows;
    }

    /// <summary>
    /// Widths change only when the effective scale exceeds 1.001; scales at or below that leave
    /// them alone. Strokes of 1.25 or more scale fully, and thinner ones by 55% of the excess, so
    /// hairlines thicken less. At scale 1.4, a 2.0 stroke becomes 2.8 and a 1.0 stroke becomes
    /// 1.22.
    /// </summary>
    private Pen MakePen(Brush brush, double thickness = 1.5, double[]? dash = null)
    {
        var widthScale = CanvasThemePalette.EffectiveStrokeScale;
        var scaled = thickness;
        if (widthScale > 1.001)
            scaled = thickness >= 1.25
                ? thickness * widthScale
                : thickness * (1 + (widthScale - 1) * 0.55);
        // Tracks the widest stroke of the pass; DrawScene resets this to zero first.
        if (scaled > LastRenderedMaxStrokeWidth) LastRenderedMaxStrokeWidth = scaled;
        var p = new Pen(brush, scaled);
        // WPF dash lengths are multiples of the pen thickness, so a scaled pen also stretches its
        // dash pattern.
        if (dash != null) p.DashStyle = new DashStyle(dash, 0);
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Largest font size and stroke width used during the last DrawScene pass, both reset to zero
    /// at its start. The font figure is recorded before DrawText shrinks an over-wide label.
    /// </summary>
    internal double LastRenderedMaxFontSize { get; private set; }
    internal double LastRenderedMaxStrokeWidth { get; private set; }

    /// <summary>目前繪製的工具名稱。</summary>
    internal string ActiveToolName => _toolName;

    /// <summary>
    /// Multiplies the request by a width factor and by the presentation font scale, then clamps to
    /// 9.8–12.2 times that scale. The width factor is 0.92 under 360 DIPs, 1.03 over 780 and 1
    /// otherwise. At scale 1, a 12.5 request on a 900-wide canvas gives 12.875, clamped to 12.2. A
    /// 9.4 request on a 300-wide canvas gives 8.65, raised to 9.8.
    /// </summary>
    internal static double ClampFontSize(double requested, double canvasWidth)
    {
        var fitScale = canvasWidth < 360 ? 0.92 : canvasWidth > 780 ? 1.030 : 1.0;
        var presentationScale = CanvasThemePalette.EffectiveFontScale;
        var full = 12.2 * presentationScale;
        var floor = 9.8 * presentationScale;
        return Math.Clamp(requested * fitScale * presentationScale, floor, full);
    }

    /// <summary>
    /// Builds text with a fallback font family list, the invariant culture and left-to-right flow,
    /// whatever the UI language. Pixels-per-DIP comes from this element's DPI; an exception or a
    /// non-positive or non-finite value uses 1.0.
    /// </summary>
    private FormattedText MakeText(string text, double size, Brush fg, bool bold = false)
    {
        var tf = new Typeface(new FontFamily("Microsoft JhengHei UI, Segoe UI"), FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        double ppd = 1.0;
        try
        {
            ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            if (ppd <= 0 || !double.IsFinite(ppd)) ppd = 1.0;
        }
        catch { ppd = 1.0; }
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            tf,
            size,
            fg,
            ppd
        );
    }

    /// <summary>標籤用 badge 遮住背後格線：略放大量測框，並在重疊時橫移或沿 y 掃描找空位。</summary>
    private Rect DrawText(DrawingContext dc, string text, double x, double y, SketchPalette c,
        double size = 11.0, Brush? fg = null, bool bold = false, string align = "left",
        bool badge = true, Point? leaderTarget = null, bool avoidCollision = true)
    {
        // Blank text draws nothing and returns Rect.Empty. It neither counts as a shape nor
        // reserves a box in _placedRects.
        if (string.IsNullOrWhiteSpace(text)) return Rect.Empty;
        var brush = fg ?? c.Ink;
        // ClampFontSize uses the current pass width, so the same request gives different sizes on
        // narrow and wide canvases.
        var fontSize = ClampFontSize(size, _curW);
        if (fontSize > LastRenderedMaxFontSize) LastRenderedMaxFontSize = fontSize;

        var ft = MakeText(text, fontSize, brush, bold);
        // The collision box pads the glyph box by 2.5 DIPs on each side and by 1 above and below,
        // so neighbouring badges keep a small gap.
        Rect BoxAt(double cx, double cy) =>
            new Rect(cx - 2.5, cy - 1, ft.Width + 5, ft.Height + 2);

        bool HitsAny(Rect cand)
        {
            // 已放置的標籤之間不重疊
            for (var i = 0; i < _placedRects.Count; i++)
                if (_placedRects[i].IntersectsWith(cand))
                    return true;
            return false;
        }

        // Text wider than the canvas less 8-DIP margins is remade at a proportionally smaller
        // size, but never below 8.6. A 355-DIP label at size 12 on a 300-wide canvas (284 usable)
        // drops to 9.6. Text that still does not fit is pinned to the left margin by the clamps
        // below.
        double usableW = Math.Max(40, _curW - 16);
        if (ft.Width > usableW)
        {
            var shrunk = Math.Max(8.6, fontSize * (usableW / ft.Width));
            ft = MakeText(text, shrunk, brush, bold);
        }

        // x is the left edge, centre or right edge depending on align. Any value other than
        // "center" or "right" means left.
        double x0 = align switch
        {
            "center" => x - ft.Width / 2,
            "right" => x - ft.Width,
            _ => x,
        };
        // The caller's y acts roughly as a baseline: the box top sits 0.76 of the text height
        // above it. A 16-DIP-high label given y = 100 therefore starts at 87.84.
        double ty = y - ft.Height * 0.76;
        double minX = 8;
        // Math.Max keeps each upper bound at or above its lower bound. Math.Clamp throws when min
        // exceeds max, which text wider or taller than the canvas would otherwise cause.
        double maxX = Math.Max(minX, _curW - 8 - ft.Width);
        double topSafe = _curTopSafe;
        double maxY = Math.Max(topSafe, _curH - 6 - ft.Height);
        double placeX = Math.Clamp(x0, minX, maxX);
        double placeY = Math.Clamp(ty, topSafe, maxY);

        double finalX = placeX, finalY = placeY;
        // A search runs only when the clamped spot overlaps an earlier label. Candidates shift by
        // whole rows (text height plus 3.5) in the order 0, +1, −1 … ±4, and sideways by 0, −14,
        // +14, −28 or +28 DIPs. Each candidate is clamped into the canvas, and overlapping ones
        // are rejected.
        if (avoidCollision && HitsAny(BoxAt(placeX, placeY)))
        {
            var stepY = ft.Height + 3.5;
            double[] rowSteps = [0, 1, -1, 2, -2, 3, -3, 4, -4];
            double[] offsetsX = [0, -14, SceneVerticalInset, -28, 28];
            var found = false;
            var best = double.MaxValue;
            foreach (var dy in rowSteps)
            {
                foreach (var dx in offsetsX)
                {
                    if (dy == 0 && dx == 0) continue;
                    double tx = Math.Clamp(placeX + dx, minX, maxX);
                    double ty2 = Math.Clamp(placeY + dy * stepY, topSafe, maxY);
                    var cand = BoxAt(tx, ty2);
                    if (HitsAny(cand)) continue;
                    // Cost measures distance from the unclamped ideal spot, with sideways moves
                    // weighted at 0.65 of vertical ones. For a 16-high label, a free −14 shift in
                    // the same row costs 9.1 and beats one row down at 19.5. On a tie the earlier
                    // candidate stays, so −14 wins over +14.
                    var cost = Math.Abs(tx - x0) * 0.65 + Math.Abs(ty2 - ty);
                    if (cost < best)
                    {
                        best = cost;
                        finalX = tx;
                        finalY = ty2;
                        found = true;
                    }
                }

                // Because found persists across rows, the loop stops after the first row within
                // two steps that gives any free spot, without trying the other near rows. If
                // nothing is free within ±2, rows ±3 and ±4 are all searched for the cheapest
                // spot. If every candidate overlaps, the label stays at its clamped spot.
                if (found && Math.Abs(dy) <= 2) break;   // 鄰近列已有解就停，保持同列整齊感
            }
        }

        var placed = BoxAt(finalX, finalY);

        // 細引線：標籤被搬離原位時，導回對應線條
        if (leaderTarget is { } lt)
        {
            // The leader starts at the point of the placed box nearest the target. It is drawn
            // only when that point is over 8 DIPs from the target and the label moved more than 8
            // vertically or 10 horizontally from its ideal spot. Edge clamping alone can cause
            // such a move.
            var ax = Math.Clamp(lt.X, placed.Left, placed.Right);
            var ay = Math.Clamp(lt.Y, placed.Top, placed.Bottom);
            var dist = Math.Sqrt((ax - lt.X) * (ax - lt.X) + (ay - lt.Y) * (ay - lt.Y));
            if (dist > 8 && (Math.Abs(finalY - ty) > 8 || Math.Abs(finalX - x0) > 10))
            {
                dc.DrawLine(MakePen(brush, 0.9, new[] { 2.5, 2d }),
                    new Point(ax, ay), new Point(lt.X, lt.Y));
                RenderedShapeCount++;
            }
        }

        // The badge fill sits behind the text to cover grid lines. Its top is 0.5 DIP lower than
        // the collision box, and it shares that box's bottom edge.
        if (badge) dc.DrawRoundedRectangle(c.BadgeBg, null, new Rect(finalX - 2.5, finalY - 0.5, ft.Width + 5, ft.Height + 1.5), 3, 3);
        dc.DrawText(ft, new Point(finalX, finalY));
        // The box is recorded even when avoidCollision is false. Titles, axis labels and other
        // fixed text therefore still push later labels aside.
        _placedRects.Add(placed);
        RenderedShapeCount++;
        return placed;
    }

    /// <summary>
    /// Needs at least two points. The figure is filled only when a fill brush is given, and stroked
    /// only when a pen is given; closed adds the closing edge. One call counts as one shape however
    /// many points it has.
    /// </summary>
    private void DrawPoly(DrawingContext dc, IReadOnlyList<Point> pts, Brush? fill, Pen? pen, bool closed = true)
    {
        if (pts.Count < 2) return;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], fill != null, closed);
            ctx.PolyLineTo(pts.Skip(1).ToList(), pen != null, false);
        }
        g.Freeze();
        dc.DrawGeometry(fill, pen, g);
        RenderedShapeCount++;
    }

    /// <summary>箭頭（可雙向，可帶標籤）：流向／受力方向。</summary>
    private void DrawArrow(DrawingContext dc, Point from, Point to, Brush brush,
        double width = 1.8, double headSize = 6.5, bool bidirectional = false,
        string? label = null, SketchPalette? pal = null)
    {
        // Arrows shorter than 2 DIPs are skipped, which also keeps the unit vector from dividing
        // by a near-zero length. The shaft runs all the way to the tip, under the head.
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 2) return;
        var pen = MakePen(brush, width);
        dc.DrawLine(pen, from, to);
        RenderedShapeCount++;
        double ux = dx / len, uy = dy / len;       // 單位方向
        double nx = -uy, ny = ux;                  // 法向
        // Each head is a triangle whose base sits headSize back from the tip and spreads
        // 0.52·headSize to each side along the normal. An arrow from (0,0) to (100,0) with
        // headSize 6.5 gets base corners at (93.5, ±3.38).
        void DrawHead(Point tip, double dirX, double dirY)
        {
            var a = new Point(tip.X - dirX * headSize + nx * headSize * 0.52, tip.Y - dirY * headSize + ny * headSize * 0.52);
            var b = new Point(tip.X - dirX * headSize - nx * headSize * 0.52, tip.Y - dirY * headSize - ny * headSize * 0.52);
            DrawPoly(dc, new[] { tip, a, b }, brush, null);
        }
        DrawHead(to, ux, uy);
        if (bidirectional) DrawHead(from, -ux, -uy);
        if (!string.IsNullOrEmpty(label) && pal != null)
        {
            // The label sits at the midpoint, pushed 8 DIPs along the normal. It is drawn only
            // when a palette is supplied, because DrawText needs one.
            var mx = (from.X + to.X) / 2 + nx * 8;
            var my = (from.Y + to.Y) / 2 + ny * 8;
            DrawText(dc, label!, mx, my, pal, 10.2, brush, true, "center");
        }
    }

    /// <summary>流向符號：圓圈內畫「×」並附標籤。</summary>
    private void DrawSectionFlowSymbol(DrawingContext dc, double cx, double cy, string label, SketchPalette c)
    {
        const double r = 6;
        var pen = MakePen(c.WaterLine, 1.4);
        dc.DrawEllipse(c.BadgeBg, pen, new Point(cx, cy), r, r);
        // At 0.68 of the radius the cross stays inside the circle: its ends lie 0.68·√2 ≈ 0.96
        // radius from the centre.
        var q = r * 0.68;
        dc.DrawLine(pen, new Point(cx - q, cy - q), new Point(cx + q, cy + q));
        dc.DrawLine(pen, new Point(cx - q, cy + q), new Point(cx + q, cy - q));
        RenderedShapeCount += 3;
        DrawText(dc, label, cx + r + 5, cy + 4, c, 10.2, c.WaterLine, true);
    }

    /// <summary>尺寸標註：跨度 x1→x2 於 y 位置（y 一律夾在安全帶內絕不壓到標題）。</summary>
    private void DrawHDim(DrawingContext dc, double x1, double x2, double y, string label, SketchPalette c, bool labelAbove = false)
    {
        // Spans narrower than 2 DIPs are skipped, label included. The line's y is held from 6 DIPs
        // below _curTopSafe to 18 above the bottom edge.
        if (Math.Abs(x2 - x1) < 2) return;
        var dimY = Math.Clamp(y, _curTopSafe + 6, _curH - 18);
        var pen = MakePen(c.Ink, 1);
        dc.DrawLine(pen, new Point(x1, dimY), new Point(x2, dimY));
        dc.DrawLine(pen, new Point(x1, dimY - 3.5), new Point(x1, dimY + 3.5));
        dc.DrawLine(pen, new Point(x2, dimY - 3.5), new Point(x2, dimY + 3.5));
        RenderedShapeCount += 3;
        // The label goes 6 DIPs above the line or 14 below it. With DrawText's baseline-style y,
        // the default puts the text just under the end ticks.
        var ly = labelAbove
            ? dimY - 6
            : dimY + SceneVerticalInset;
        DrawText(dc, label, (x1 + x2) / 2, ly, c, 10.6, c.Ink, false, "center");
    }

    /// <summary>垂直尺寸：x 位置的 y1→y2 量，貼在構造物側邊。</summary>
    private void DrawVDim(DrawingContext dc, double x, double y1, double y2, string label,
        SketchPalette c, bool leftSide = true)
    {
        if (Math.Abs(y2 - y1) < 2) return;
        // Only x is clamped, to 12 DIPs inside each edge; y1 and y2 are used as given.
        var dimX = Math.Clamp(x, 12, _curW - 12);
        var pen = MakePen(c.Ink, 1);
        dc.DrawLine(pen, new Point(dimX, y1), new Point(dimX, y2));
        dc.DrawLine(pen, new Point(dimX - 3.5, y1), new Point(dimX + 3.5, y1));
        dc.DrawLine(pen, new Point(dimX - 3.5, y2), new Point(dimX + 3.5, y2));
        RenderedShapeCount += 3;
        var labelY = (y1 + y2) / 2 + 4;
        var mid = new Point(dimX, (y1 + y2) / 2);
        // The label is aligned away from the line on the chosen side. It carries a leader back to
        // the line's midpoint in case collision avoidance moves it.
        DrawText(dc, label, leftSide ? dimX - 6 : dimX + 6, labelY, c, 10.6, c.Ink, false,
            leftSide ? "right" : "left", true, mid, true);
    }

    // ===== 情境繪圖 =====
    private void DrawScene(DrawingContext dc, double W, double H)
    {
        // Every pass starts clean: counters, maxima and the placed-label list are cleared and the
        // size is captured before drawing. DrawText and the helpers read _curW, _curH and
        // _placedRects.
        RenderedShapeCount = 0;
        LastRenderedMaxFontSize = 0;
        LastRenderedMaxStrokeWidth = 0;
        _placedRects.Clear();
        _curW = W;
        _curH = H;
        var c = BuildPalette();
        // The frame is inset half a DIP so a one-DIP border sits just inside the element's edge.
        dc.DrawRoundedRectangle(c.Bg, MakePen(c.Grid, 1), new Rect(0.5, 0.5, Math.Max(1, W - 1), Math.Max(1, H - 1)), 6, 6);

        // With neither a tool name nor a scene there is nothing to sketch. A centred placeholder
        // is drawn with no badge and no collision search.
        if (string.IsNullOrEmpty(_toolName) && _externalScene == null)
        {
            _curTopSafe = 8;
            DrawText(dc, ToolSketchText.Placeholder, W / 2, H / 2, c, 12.5, c.Muted, false, "center", badge: false, avoidCollision: false);
            return;
        }

        // Exports draw the catalog title at the top left under a 6-DIP limit, then lower the limit
        // to 28 so all later content clears it. On screen no title is drawn and the limit is 8.
        if (_forceLightForExport)
        {
            _curTopSafe = 6;
            var expTitle = ToolCatalogText.Title(_toolName, _toolTitle.Length > 0 ? _toolTitle : _toolName);
            DrawText(dc, expTitle, 12, 19, c, 12.0, c.Ink, true, "left", badge: false, avoidCollision: false);
            _curTopSafe = 28;
        }
        else _curTopSafe = 8;

        // Without output or scene, a warning note goes at the top right. On screen _curTopSafe
        // then rises to at least 24 to clear it; in an export the title's 28 already does.
        if (_out == null && _externalScene == null)
        {
            DrawText(dc, ToolSketchText.PartialSketch, W - 10, _forceLightForExport ? 19 : 18,
                c, 10.2, c.Warn, true, "right", avoidCollision: false);
            if (!_forceLightForExport) _curTopSafe = Math.Max(_curTopSafe, 24);
        }

        // 有共用 display scene 時只畫它；否則依工具分派
        if (_externalScene is { ValueKind: JsonValueKind.Object } shared)
        {
            // Any object-valued scene wins over the tool switch, even for a known tool name.
            DrawSharedScene(dc, shared, W, H, c);
            return;
        }

        // Tool names are matched exactly and case-sensitively. Unknown names fall through to the
        // open-channel sketch, which still draws from any shape, b, d or y inputs.
        switch (_toolName)
        {
            case "manning_flow":
            case "manning_size":
            case "manning_depth":
                DrawChannel(dc, W, H, c);
                break;
            case "orifice_size":
                DrawOrifice(dc, W, H, c);
                break;
            case "inlet":
                DrawInlet(dc, W, H, c);
                break;
            case "drop":
                DrawDrop(dc, W, H, c);
                break;
            case "steep_ditch":
                DrawSteepDitch(dc, W, H, c);
                break;
            case "check_dam":
                DrawCheckDam(dc, W, H, c);
                break;
            case "outlet_riprap":
                DrawOutletRiprap(dc, W, H, c);
                break;
            case "drop_scour":
                DrawDropScour(dc, W, H, c);
                break;
            case "wall":
                DrawWall(dc, W, H, c);
                break;
            case "bearing":
                DrawBearing(dc, W, H, c);
                break;
            case "liquefaction":
                DrawLiquefaction(dc, W, H, c);
                break;
            case "rain_fs":
                DrawRainFs(dc, W, H, c);
                break;
            case "slope_bishop":
                DrawSlopeBishop(dc, W, H, c);
                break;
            case "swc_detention":
                DrawSwcDetention(dc, W, H, c);
                break;
            case "earthwork_balance":
                DrawEarthwork(dc, W, H, c);
                break;
            case "site_water":
                DrawSiteWater(dc, W, H, c);
                break;
            case "culvert":
                DrawCulvert(dc, W, H, c);
                break;
            case "pile_lateral":
                DrawPileLateral(dc, W, H, c);
                break;
            case "units":
                DrawUnits(dc, W, H, c);
                break;
            default:
                DrawChannel(dc, W, H, c);
                break;
        }
    }

    /// <summary>共用 display scene：多邊形／線／座標軸／箭頭／標籤。</summary>
    private void DrawSharedScene(DrawingContext dc, JsonElement scene, double W, double H, SketchPalette c)
    {
        // The scene defines its own coordinate space of width × height units, each at least 80 and
        // defaulting to 520 × 272. The x axis stretches to the full canvas width and the y axis to
        // the band from _curTopSafe to 6 DIPs above the bottom. The two are scaled independently,
        // so the aspect ratio is not kept.
        var geomW = scene.TryGetProperty("width", out var gw) && gw.ValueKind == JsonValueKind.Number
            ? Math.Max(80, gw.GetDouble()) : 520;
        var bodyH = scene.TryGetProperty("height", out var gh) && gh.ValueKind == JsonValueKind.Number
            ? Math.Max(80, gh.GetDouble()) : 272;
        // The band is at least 60 DIPs. On a 600 × 300 canvas with a 520 × 272 scene and
        // _curTopSafe 8, sx ≈ 1.154 and sy = 286 / 272 ≈ 1.051.
        var cell = Math.Max(60, H - _curTopSafe - 6);
        var sx = W / geomW;
        var sy = cell / bodyH;
        Point Map(double x, double y) => new(x * sx, _curTopSafe + y * sy);
        // Maps tone names to palette brushes. Null or unknown names give Ink, so a mistyped tone
        // still draws.
        Brush Tone(string? tone) => tone switch
        {
            "muted" => c.Muted,
            "grid" => c.Grid,
            "stroke" => c.Stroke,
            "water" => c.Water,
            "water_line" => c.WaterLine,
            "soil" => c.Soil,
            "soil_line" => c.SoilLine,
            "concrete" => c.Conc,
            "accent" => c.Accent,
            "ok" => c.Ok,
            "warn" => c.Warn,
            "error" => c.Ng,
            _ => c.Ink,
        };
        // Patterns are in pen-thickness units. Unknown names, including "solid", mean no dash.
        static double[]? Dash(string? dash) => dash switch
        {
            "dashed" => new[] { 4.5, 3d },
            "dotted" => new[] { 1.5, 2.5 },
            "center_line" => new[] { 6d, 2.5, 1.5, 2.5 },
            _ => null,
        };
        // Layers are drawn in a fixed order: polygons, lines, axes, arrows, then labels, so text
        // lands on top. Point entries with fewer than two numbers are dropped, and a polygon left
        // with under two points draws nothing.
        if (scene.TryGetProperty("polygons", out var polys) && polys.ValueKind == JsonValueKind.Array)
            foreach (var pv in polys.EnumerateArray())
            {
                if (!pv.TryGetProperty("points", out var ptsEl) || ptsEl.ValueKind != JsonValueKind.Array) continue;
                var pts = new List<Point>();
                foreach (var pt in ptsEl.EnumerateArray())
                    if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2)
                        pts.Add(Map(pt[0].GetDouble(), pt[1].GetDouble()));
                // Polygons close unless "closed" is explicitly false, and fill and stroke are each
                // optional. Opacity is clamped to 0–1 and pushed only below 0.999, with the
                // matching Pop right after the polygon.
                var closed = !pv.TryGetProperty("closed", out var cv) || cv.ValueKind != JsonValueKind.False;
                var fill = pv.TryGetProperty("fill", out var fv) && fv.ValueKind == JsonValueKind.String
                    ? Tone(fv.GetString()) : null;
                var sw = pv.TryGetProperty("stroke_width", out var swv) && swv.ValueKind == JsonValueKind.Number
                    ? swv.GetDouble() : 1.5;
                var pen = pv.TryGetProperty("stroke", out var skv) && skv.ValueKind == JsonValueKind.String
                    ? MakePen(Tone(skv.GetString()), sw) : null;
                var opacity = pv.TryGetProperty("opacity", out var ov) && ov.ValueKind == JsonValueKind.Number
                    ? Math.Clamp(ov.GetDouble(), 0d, 1d) : 1d;
                if (opacity < 0.999) dc.PushOpacity(opacity);
                DrawPoly(dc, pts, fill, pen, closed);
                if (opacity < 0.999) dc.Pop();
            }

        // Lines are always open polylines, defaulting to ink, width 1.5 and solid.
        if (scene.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var lv in lines.EnumerateArray())
            {
                if (!lv.TryGetProperty("points", out var ptsEl) || ptsEl.ValueKind != JsonValueKind.Array) continue;
                var pts = new List<Point>();
                foreach (var pt in ptsEl.EnumerateArray())
                    if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2)
                        pts.Add(Map(pt[0].GetDouble(), pt[1].GetDouble()));
                var tone = lv.TryGetProperty("tone", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() : "ink";
                var w = lv.TryGetProperty("width", out var wv) && wv.ValueKind == JsonValueKind.Number ? wv.GetDouble() : 1.5;
                var dash = lv.TryGetProperty("dash", out var dv) && dv.ValueKind == JsonValueKind.String ? dv.GetString() : "solid";
                DrawPoly(dc, pts, null, MakePen(Tone(tone), w, Dash(dash)), closed: false);
            }

        // An axis counts as horizontal when its x extent is at least its y extent. This decides
        // where tick marks and labels go: below a horizontal axis, left of a vertical one. The
        // optional title sits at the "to" end.
        if (scene.TryGetProperty("axes", out var axes) && axes.ValueKind == JsonValueKind.Array)
            foreach (var av in axes.EnumerateArray())
            {
                if (!av.TryGetProperty("from", out var from) || !av.TryGetProperty("to", out var to)) continue;
                var a = Map(from[0].GetDouble(), from[1].GetDouble());
                var b = Map(to[0].GetDouble(), to[1].GetDouble());
                var tone = av.TryGetProperty("tone", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() : "ink";
                var axBr = Tone(tone);
                var axPen = MakePen(axBr, 1.3);
                dc.DrawLine(axPen, a, b);
                RenderedShapeCount++;
                var horizontal = Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y);
                // Each tick adds one to RenderedShapeCount for its 6-DIP mark, and DrawText counts
                // its badge-free label separately.
                if (av.TryGetProperty("ticks", out var ticks) && ticks.ValueKind == JsonValueKind.Array)
                    foreach (var tv2 in ticks.EnumerateArray())
                    {
                        if (!tv2.TryGetProperty("pos", out var posEl) || posEl.GetArrayLength() < 2) continue;
                        var gp = Map(posEl[0].GetDouble(), posEl[1].GetDouble());
                        var label = tv2.TryGetProperty("label", out var lv) && lv.ValueKind == JsonValueKind.String
                            ? lv.GetString() ?? ""
                            : "";
                        if (horizontal)
                        {
                            dc.DrawLine(axPen, new Point(gp.X, gp.Y - 3), new Point(gp.X, gp.Y + 3));
                            DrawText(dc, label, gp.X, gp.Y + 13, c, 9.8, c.Muted, false, "center", false);
                        }
                        else
                        {
                            dc.DrawLine(axPen, new Point(gp.X - 3, gp.Y), new Point(gp.X + 3, gp.Y));
                            DrawText(dc, label, gp.X - 5, gp.Y + 4, c, 9.8, c.Muted, false, "right", false);
                        }

                        RenderedShapeCount++;
                    }

                if (av.TryGetProperty("title", out var titleEl) && titleEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(titleEl.GetString()))
                {
                    if (horizontal)
                    {
                        DrawText(dc, titleEl.GetString()!, b.X, b.Y - 6, c, 10.2, axBr, true, "right");
                    }
                    else
                    {
                        DrawText(dc, titleEl.GetString()!, b.X + 5, b.Y + 6, c, 10.2, axBr, true, "left");
                    }
                }
            }

        // Arrows default to width 1.5 and a 6-DIP head, and carry no label.
        if (scene.TryGetProperty("arrows", out var arrows) && arrows.ValueKind == JsonValueKind.Array)
            foreach (var rv in arrows.EnumerateArray())
            {
                if (!rv.TryGetProperty("from", out var from) || !rv.TryGetProperty("to", out var to)) continue;
                var a = Map(from[0].GetDouble(), from[1].GetDouble());
                var b = Map(to[0].GetDouble(), to[1].GetDouble());
                var tone = rv.TryGetProperty("tone", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() : "ink";
                var w = rv.TryGetProperty("width", out var wv) && wv.ValueKind == JsonValueKind.Number ? wv.GetDouble() : 1.5;
                var hs = rv.TryGetProperty("head_size", out var hs2) && hs2.ValueKind == JsonValueKind.Number ? hs2.GetDouble() : 6;
                var bidir = rv.TryGetProperty("bidirectional", out var bv) && bv.ValueKind == JsonValueKind.True;
                DrawArrow(dc, a, b, Tone(tone), w, hs, bidir);
            }

        // Labels with empty text are skipped. A missing x or y defaults to 0, the top-left corner
        // of the scene band.
        if (scene.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Array)
            foreach (var lv in labels.EnumerateArray())
            {
                var text = lv.TryGetProperty("text", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() ?? "" : "";
                if (text.Length == 0) continue;
                var x = lv.TryGetProperty("x", out var xv) && xv.ValueKind == JsonValueKind.Number ? xv.GetDouble() : 0;
                var y = lv.TryGetProperty("y", out var yv) && yv.ValueKind == JsonValueKind.Number ? yv.GetDouble() : 0;
                var pt = Map(x, y);
                var anchor = lv.TryGetProperty("anchor", out var av) && av.ValueKind == JsonValueKind.String ? av.GetString() : "left";
                // Only the horizontal part of an anchor is used. "top_" and "bottom_" prefixes
                // don't change the vertical position.
                var align = anchor switch
                {
                    "center" or "top_center" or "bottom_center" => "center",
                    "right" or "top_right" or "bottom_right" => "right",
                    _ => "left",
                };
                var tone = lv.TryGetProperty("tone", out var tv2) && tv2.ValueKind == JsonValueKind.String ? tv2.GetString() : "ink";
                var size = lv.TryGetProperty("font_size", out var sv) && sv.ValueKind == JsonValueKind.Number ? sv.GetDouble() : 11;
                var bold = lv.TryGetProperty("bold", out var bv) && bv.ValueKind == JsonValueKind.True;
                // Badges are on unless "badge" is explicitly false. "leader_to" gives an optional
                // leader target in scene units.
                var badge = !lv.TryGetProperty("badge", out var bgv) || bgv.ValueKind != JsonValueKind.False;
                Point? leader = null;
                if (lv.TryGetProperty("leader_to", out var lt) && lt.ValueKind == JsonValueKind.Array && lt.GetArrayLength() >= 2)
                    leader = Map(lt[0].GetDouble(), lt[1].GetDouble());
                DrawText(dc, text, pt.X, pt.Y, c, size, Tone(tone), bold, align, badge,
                    leaderTarget: leader, avoidCollision: true);
            }
    }

    // -------- 明渠／通用截面 --------
    private void DrawChannel(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // b and d come from the output first, then the input, then 0.6, and are never below 0.05.
        // Side slope z applies only to a trapezoid, so any other shape name draws vertical walls.
        var shape = InStr("shape", "trapezoid");
        var b = Math.Max(0.05, OutNum("b") ?? InNum("b", 0.6));
        var d = Math.Max(0.05, OutNum("d") ?? InNum("d", 0.6));
        var z = shape == "trapezoid" ? Math.Max(0, InNum("z", 0.5)) : 0;
        var s = InNum("s", 0.01);
        // For manning_flow the depth y is an input; the other tools draw the computed normal depth
        // yn. A missing critical depth yc becomes 0, which hides its line and label.
        var yIn = _toolName == "manning_flow" ? Math.Max(0, InNum("y", 0.4)) : Math.Max(0, OutNum("yn") ?? InNum("y", 0.35));
        var y = yIn;
        var yc = Math.Max(0, OutNum("yc") ?? 0);

        bool isCirc = shape == "circle";
        // A circle is drawn to its diameter. Other shapes get 32% headroom over the larger of y
        // and yc, but at least 0.65·b or 0.4 m. With b 0.6, y 0.4, yc 0.3 and z 0.5, the section
        // is 0.528 m deep and 1.128 m wide at the top.
        double depth = isCirc ? d : Math.Max(Math.Max(y, yc) * 1.32, Math.Max(b * 0.65, 0.4));
        double topW = isCirc ? d : Math.Max(b + 2 * z * depth, 0.2);

        // A right-hand strip of 30% of the width (128–176 DIPs) is kept for the depth labels. One
        // scale k serves both axes so the section keeps its true shape, and yb is recomputed to
        // centre it vertically.
        var margin = 28.0;
        var listW = Math.Clamp(W * 0.30, 128, 176);
        var drawW = Math.Max(90, W - margin - listW);
        var drawX0 = margin;
        var top = _curTopSafe + 24;
        var yb = H - 34;
        var drawH = Math.Max(80, yb - top);
        var k = Math.Min(drawW / topW, drawH / depth);
        var secW = topW * k;
        var secH = depth * k;
        var x0 = drawX0 + (drawW - secW) / 2;
        yb = top + (drawH + secH) / 2;
        double X(double vx) => x0 + vx * k;
        double Y(double vz) => yb - vz * k;
        // Wall x at height hz for the trapezoid. The left wall starts z·depth in from the left
        // edge, and each wall steps outward by z per metre of height.
        double xLeftAt(double hz) => X(z * (depth - hz));
        double xRightAt(double hz) => X(z * depth + b + z * hz);

        DrawSectionFlowSymbol(dc, Math.Max(22, x0), _curTopSafe + 10,
            ToolSketchText.FlowDirection(s), c);

        var wallPen = MakePen(c.Stroke, 2.5);

        // 過水斷面（水深 y；圓管 y ≥ D 時呈滿流）
        var hW = Math.Clamp(y, 0.0, depth);
        // Water is clamped to the drawn depth. A pipe is labelled full only when y exceeds D by
        // more than 0.1%.
        var isPipeFull = isCirc && y > d * 1.001;
        if (isCirc)
        {
            var rpx = d / 2 * k;
            var ccx = X(d / 2);
            var ccy = Y(d / 2);
            if (hW > 0.0005)
            {
                // At 99.9% of D or more the whole disc fills. Otherwise a circular segment is
                // drawn below the chord at the water level.
                if (hW >= d * 0.999)
                {
                    dc.DrawEllipse(c.Water, null, new Point(ccx, ccy), rpx, rpx);
                    RenderedShapeCount++;
                }
                else
                {
                    // 弓形過水面積：以水面為弦的弧形路徑，水面線另畫。
                    var half = Math.Acos(Math.Clamp(1 - 2 * hW / d, -1, 1));   // 半中心角
                    var surfY = Y(hW);                                          // 水面高度
                    var rincHalf = rpx * Math.Sin(half);                        // 水面上的半弦
                    // The half angle is acos(1 − 2h/D). At h = D/4 that is 60°, so the chord
                    // half-width is r·sin 60° ≈ 0.866 r.
                    var arcGeom = new StreamGeometry();
                    using (var ctx = arcGeom.Open())
                    {
                        ctx.BeginFigure(new Point(ccx - rincHalf, surfY), true, true);
                        // The arc runs counterclockwise on screen from the left chord end to the
                        // right one, which passes through the pipe bottom. The large-arc flag is
                        // set past half full, and the closed figure adds the chord as the top
                        // edge.
                        ctx.ArcTo(new Point(ccx + rincHalf, surfY), new Size(rpx, rpx), 0, hW > d / 2,
                            SweepDirection.Counterclockwise, false, false);
                    }
                    arcGeom.Freeze();
                    dc.DrawGeometry(c.Water, null, arcGeom);
                    RenderedShapeCount++;
                    dc.DrawLine(MakePen(c.WaterLine, 1.8),
                        new Point(ccx - rincHalf, surfY), new Point(ccx + rincHalf, surfY));
                    RenderedShapeCount++;
                }
            }

            // The pipe outline is drawn after the water so it stays visible on top.
            dc.DrawEllipse(null, wallPen, new Point(ccx, ccy), rpx, rpx);
            RenderedShapeCount++;
            DrawHDim(dc, X(0), X(d), yb + 12, $"D = {d:0.000} m", c);
        }
        else
        {
            // The water polygon runs from the left wall at water level, down to both bed corners
            // and up to the right wall. The wall outline after it is an open polyline with no top
            // edge.
            if (hW > 0.0005)
            {
                DrawPoly(dc, new[] { new Point(xLeftAt(hW), Y(hW)), new Point(X(z * depth), Y(0)), new Point(X(z * depth + b), Y(0)), new Point(xRightAt(hW), Y(hW)) }, c.Water, null);
                dc.DrawLine(MakePen(c.WaterLine, 1.8), new Point(xLeftAt(hW), Y(hW)), new Point(xRightAt(hW), Y(hW)));
                RenderedShapeCount++;
            }

            DrawPoly(dc, new[] { new Point(X(0), Y(depth)), new Point(X(z * depth), Y(0)), new Point(X(z * depth + b), Y(0)), new Point(X(2 * z * depth + b), Y(depth)) }, null, wallPen, closed: false);
            // The z note is added to the base-width label only for sloped sides.
            var zStr = z > 0 ? $" (z = {z:0.##})" : "";
            DrawHDim(dc, X(z * depth), X(z * depth + b), yb + 12, $"b = {b:0.00} m{zStr}", c);
        }

        // 標籤欄位於斷面右側
        var ax = X(topW) + 10;
        var liveY = y > 0.0005;
        var liveYC = yc > 0.0005;
        var hYc = Math.Clamp(yc, 0.0, depth);

        // 臨界水深 yc 以虛線標示
        if (liveYC)
        {
            // For a circle the critical-depth chord uses the same acos relation as the water
            // segment; other shapes use the wall positions at yc. A chord under 2 DIPs, as near a
            // pipe's crown or invert, is not drawn.
            double xLc, xRc;
            if (isCirc)
            {
                var rpx = d / 2 * k;
                var ccx = X(d / 2);
                var den = Math.Clamp(1 - 2 * hYc / d, -1, 1);
                var dxOff = rpx * Math.Sin(Math.Acos(den));
                xLc = ccx - dxOff;
                xRc = ccx + dxOff;
            }
            else
            {
                xLc = xLeftAt(hYc);
                xRc = xRightAt(hYc);
            }

            if (Math.Abs(xRc - xLc) > 2)
            {
                dc.DrawLine(MakePen(c.Ng, 1.5, new double[] { 4.5, 3 }),
                    new Point(xLc, Y(hYc)), new Point(xRc, Y(hYc)));
                RenderedShapeCount++;
            }
        }

        // 兩標籤過近時上下錯開
        var yyPx = Y(hW);
        var yycPx = Y(hYc);
        var labelYa = yyPx + 4;
        var labelYc = yycPx + 4;
        // When the two labels would be within 18 DIPs vertically, the upper one moves 7 DIPs above
        // its line and the lower one 12 below. Lines at 100 and 110 put the labels at 93 and 122.
        // Each label keeps a leader to the section's right edge at its level.
        if (liveY && liveYC && Math.Abs(yyPx - yycPx) < 18)
        {
            if (yyPx <= yycPx) { labelYa = yyPx - 7; labelYc = yycPx + 12; }
            else { labelYc = yycPx - 7; labelYa = yyPx + 12; }
        }

        if (liveY)
        {
            // The label reads y when the depth was an input and yn when it was computed.
            var ylab = _toolName == "manning_flow" ? "y" : "yn";
            var note = isPipeFull ? ToolSketchText.FullPipe : "";
            DrawText(dc, $"{ylab} = {y:0.000} m{note}", ax, labelYa, c, 10.8, c.WaterLine, true,
                "left", leaderTarget: new Point(X(topW), yyPx));
        }

        if (liveYC)
            DrawText(dc, $"yc = {yc:0.000} m", ax, labelYc, c, 10.8, c.Ng, true,
                "left", leaderTarget: new Point(X(topW), yycPx));
    }

    // -------- 孔口／堰 --------
    private void DrawOrifice(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Any kind other than "orifice" draws the weir-style section. H is at least 0.1 m, and Q
        // comes from the output, then the input, then 0.5.
        var kind = InStr("kind", "orifice");
        var h = Math.Max(0.1, InNum("h", 1.5));    // 孔口中心水深 / 堰上水頭
        var q = OutNum("q") ?? InNum("q", 0.5);
        var top = _curTopSafe + 16;
        var yb = H - 36;
        if (kind == "orifice")
        {
            // D comes only from the output (default 0.3 m). The count is rounded to at least 1 and
            // appears only in the label.
            var d = Math.Max(0.05, OutNum("d") ?? 0.3);
            var n = Math.Max(1, (int)Math.Round(InNum("count", 1)));
            // The model height is the larger of 1.25·H and 1.5·D, and the scale is at least 20
            // DIPs per metre, so a tall model can run past the top and be clipped. With H 1.5, D
            // 0.3 and 200 DIPs available, depth is 1.875 m and k ≈ 106.7.
            var depth = Math.Max(h * 1.25, d * 1.5);
            var k = Math.Max(20, (yb - top) / depth);       // 模型 metres→像素
            double Y(double vz) => yb - vz * k;
            // Horizontal positions are fixed pixels: the basin starts at 86 DIPs and the wall is
            // at 42% of the width or more. Only heights are to scale.
            var x0 = 86.0;
            var fillX = Math.Max(x0 + 72, W * 0.42);
            var devicePx = 20.0;
            dc.DrawRectangle(c.Water, null, new Rect(x0, Y(h), fillX - x0, Math.Max(2, yb - Y(h))));
            dc.DrawLine(MakePen(c.WaterLine, 2), new Point(x0, Y(h)), new Point(fillX, Y(h)));
            // The plate spans from the top of the model down to height D, leaving an opening D
            // high at the floor.
            dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 2), new Rect(fillX, Y(depth), devicePx, Math.Max(4, Y(d) - Y(depth))));
            DrawPoly(dc, new[] { new Point(x0, Y(depth)), new Point(x0, yb), new Point(fillX + 84, yb) }, null, MakePen(c.Stroke, 2.5), closed: false);
            // The jet is D·k thick, clamped between 6 DIPs and 42% of the usable height (never
            // less than 10).
            var jetH = Math.Clamp(d * k, 6, Math.Max(10, (yb - top) * 0.42));
            DrawPoly(dc, new[] { new Point(fillX + devicePx, yb - jetH), new Point(fillX + devicePx + 46, yb - jetH * 0.65), new Point(fillX + devicePx + 78, yb - 2), new Point(fillX + devicePx + 78, yb), new Point(fillX + devicePx, yb) }, c.Water, null);
            DrawArrow(dc, new Point(x0 + 16, Y(h * 0.42)), new Point(fillX - 10, Y(d * 0.5)), c.WaterLine, 1.8, 6.0);
            DrawArrow(dc, new Point(fillX + devicePx + 8, yb - jetH * 0.5), new Point(fillX + devicePx + 52, yb - jetH * 0.3), c.WaterLine, 1.8, 6.0);
            DrawVDim(dc, x0 - 10, Y(0), Y(h), $"H = {h:0.00} m", c);
            // A front view of the opening sits at 78% of the width. Its radius 0.8·D·k is clamped
            // from 15 DIPs up to the smaller of 44 and 42% of the room right of the wall. The
            // inner Math.Max keeps that limit from dropping below 15, which would make Math.Clamp
            // throw.
            var cxS = W * 0.78;
            var cyS = (top + yb) * 0.52;
            var apx = Math.Clamp(d * k * 0.8, 15, Math.Min(44, Math.Max(15, (W - fillX - 110) * 0.42)));
            dc.DrawEllipse(c.Water, MakePen(c.Stroke, 2.2), new Point(cxS, cyS), apx, apx);
            RenderedShapeCount++;
            DrawHDim(dc, cxS - apx, cxS + apx, cyS + apx + SceneVerticalInset, $"D = {d:0.000} m (n = {n})", c);
            DrawText(dc, $"Q = {q:0.000} m³/s", cxS, cyS - apx - 8, c, 11.0, c.WaterLine, true, "center");
        }
        else
        {
            // The weir length comes only from the output (default 1 m). The crest stands 1.38·H
            // above a sill at 0.72·H, and the vertical scale fits that crest at no less than 20
            // DIPs per metre.
            var l = Math.Max(0.1, OutNum("l") ?? 1.0);
            var curbH = h * 0.72;
            var crest = curbH + h * 1.38;
            var k = Math.Max(20, (yb - top - 12) / crest);
            double Y(double vz) => yb - vz * k;
            var roadX = 56.0;
            var boxW = Math.Max(120.0, W - 136);
            // The notch takes l/(l + 1.5) of the box width, clamped from 72 DIPs to 62% of the
            // box, and is centred. For l = 1 in a 464-DIP box it is 185.6 DIPs wide.
            var devicePx = Math.Clamp(boxW * (l / (l + 1.5)), 72, boxW * 0.62);
            var devX = roadX + (boxW - devicePx) / 2;
            DrawPoly(dc, new[]
            {
                new Point(roadX, Y(crest)), new Point(devX, Y(crest)), new Point(devX, Y(curbH)),
                new Point(devX + devicePx, Y(curbH)), new Point(devX + devicePx, Y(crest)),
                new Point(roadX + boxW, Y(crest)), new Point(roadX + boxW, yb), new Point(roadX, yb)
            }, c.Conc, MakePen(c.Stroke, 2.0), true);
            // The water block fills the notch from the sill to H above it. The dashed surface line
            // extends 16 DIPs past each side.
            dc.DrawRectangle(c.Water, null, new Rect(devX, Y(curbH + h), devicePx, Math.Max(2, Y(curbH) - Y(curbH + h))));
            dc.DrawLine(MakePen(c.WaterLine, 1.8, new double[] { 4, 3 }), new Point(devX - 16, Y(curbH + h)), new Point(devX + devicePx + 16, Y(curbH + h)));
            DrawArrow(dc, new Point(devX + devicePx * 0.5, Y(curbH + h * 0.72)), new Point(devX + devicePx * 0.5, Y(curbH + h * 0.15)), c.WaterLine, 1.8, 6.0);
            DrawHDim(dc, devX, devX + devicePx, Y(curbH) + 15, $"L = {l:0.000} m", c);
            DrawVDim(dc, devX + devicePx + 16, Y(curbH), Y(curbH + h), $"H = {h:0.00} m", c, leftSide: false);
            DrawText(dc, $"Q = {q:0.000} m³/s", devX + devicePx / 2, Y(curbH + h) - 8, c, 11.0, c.WaterLine, true, "center");
        }
    }

    // -------- 路面進水口（側溝斷面）--------
    private void DrawInlet(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Gutter inputs have floors: cross slope 0.005, gutter width 0.15 m, depression 0. Spread
        // T comes from the output, defaulting to 1.8 and never below 0.2.
        var sx = Math.Max(0.005, InNum("cross_slope", 0.02));
        var gw = Math.Max(0.15, InNum("gutter_width_m", 0.6));
        var dep = Math.Max(0.0, InNum("gutter_depression_m", 0));
        var spread = Math.Max(0.20, OutNum("spread") ?? 1.8);
        var qi = OutNum("qi") ?? 0.0;
        var effPct = OutNum("efficiency");
        var design = InStr("design", "grate");
        // The drawn road width is the largest of 1.3·T, 2.5·W and 2.5 m. With T 1.8 and W 0.6 it
        // is 2.5 m.
        var fullFlow = Math.Max(Math.Max(spread * 1.3, gw * 2.5), 2.5);

        // declivity is the drawn curb height: the input, but at least 0.18 m.
        var declivity = Math.Max(InNum("curb_height_m", 0.15), 0.18);
        var curbX = 68.0;
        // Horizontal and vertical scales are separate. Heights can be exaggerated up to 340 DIPs
        // per metre so a shallow cross slope stays visible.
        var xScale = Math.Max(30, (W - 108) / fullFlow);
        var yBase = H - 56;
        var zScale = Math.Min(340, Math.Max(40, (yBase - _curTopSafe - 48) / Math.Max(declivity + dep, fullFlow * sx + 0.06)));
        double X(double vx) => curbX + vx * xScale;
        double Y(double vz) => yBase - vz * zScale;
        // Within the gutter the surface rises linearly from −depression at the curb to W·Sx at the
        // gutter edge, then follows Sx. With depression 0.05, W 0.6 and Sx 0.02, x = 0.3 gives
        // −0.05 + 0.5·0.062 = −0.019 m.
        double ZGutter(double vx) => vx <= gw ? -dep + vx / gw * (dep + gw * sx) : vx * sx;

        // The wet area runs from the curb bottom along the gutter and road to the spread, then
        // back along a level surface at that height. A spread beyond the drawn width is cut at its
        // edge.
        var liveW = Math.Min(spread, fullFlow);
        var wetCurbZ = ZGutter(liveW);
        var sectionPts = new List<Point> { new Point(X(0), Y(-dep)), new Point(X(Math.Min(gw, liveW)), Y(ZGutter(Math.Min(gw, liveW)))) };
        if (liveW > gw) sectionPts.Add(new Point(X(liveW), Y(wetCurbZ)));
        sectionPts.Add(new Point(X(0), Y(wetCurbZ)));
        DrawPoly(dc, sectionPts, c.Water, MakePen(c.WaterLine, 1.4), closed: true);
        // The pavement body includes 0.2 m of curb top behind the face and a slab 0.07 m below the
        // lowest point.
        DrawPoly(dc, new[] { new Point(X(-0.2), Y(declivity)), new Point(X(0), Y(declivity)), new Point(X(0), Y(-dep)),
            new Point(X(gw), Y(gw * sx)), new Point(X(fullFlow), Y(fullFlow * sx)), new Point(X(fullFlow), Y(-dep - 0.07)),
            new Point(X(-0.2), Y(-dep - 0.07)) }, c.Conc, MakePen(c.Stroke, 2.0), closed: true);
        if (design == "grate" || design == "combo")
        {
            // For grate and combo designs a thick dashed stroke marks the grate along the gutter
            // profile. Its width is capped at the gutter width.
            var gRing = Math.Min(InNum("grate_width_m", gw), gw);
            dc.DrawLine(MakePen(c.Warn, 4, new double[] { 3, 2 }), new Point(X(0), Y(-dep)), new Point(X(gRing), Y(ZGutter(gRing))));
            RenderedShapeCount++;
        }

        // The slope arrow points toward the curb, 14 DIPs above the road surface, and carries the
        // Sx label.
        DrawArrow(dc, new Point(X(fullFlow * 0.72), Y(fullFlow * 0.72 * sx) - SceneVerticalInset), new Point(X(fullFlow * 0.38), Y(fullFlow * 0.38 * sx) - SceneVerticalInset), c.WaterLine, 1.8, 6.0, label: $"Sx = {sx:0.###}", pal: c);
        DrawHDim(dc, X(0), X(liveW), Y(-dep - 0.07) + SceneVerticalInset, $"T = {spread:0.00} m (W = {gw:0.00} m)", c);
        // Efficiency is read as a fraction and shown as a percentage. Without it the suffix is
        // left out.
        var effText = effPct is { } ef ? $" (E = {ef * 100:0.0}%)" : "";
        DrawText(dc, $"Qi = {qi:0.0000} m³/s{effText}", W - 12, _curTopSafe + 16, c, 11.0, c.WaterLine, true, "right");
    }

    // -------- 落水工 --------
    private void DrawDrop(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Heights have floors: 0.2 m for the drop and 0.05 m for each depth. dc, basin length and
        // sill height come from the output, with fallbacks of 0.8·h1, 2.2·h and none. sill_x is
        // measured from the drop face and defaults to 0.65 of the length.
        var h = Math.Max(0.2, InNum("height", 1.5));
        var h1 = Math.Max(0.05, InNum("h1", 0.5));
        var h2 = Math.Max(0.05, InNum("h2", 0.5));
        var dc_ = OutNum("dc") ?? h1 * 0.8;
        var length = Math.Max(0.5, OutNum("length") ?? h * 2.2);
        var sillY = OutNum("sill") ?? 0.0;
        var sillX = OutNum("sill_x") ?? length * 0.65;
        // The profile spans an upstream apron of 0.45 L, the basin L and a tail of 0.32 L, so L =
        // 3.3 m gives 5.841 m. The x and z scales are separate, each at least 10 DIPs per metre.
        var apronX = length * 0.45;
        var tailX = length * 0.32;
        var totalX = apronX + length + tailX;
        var maxZ = h + Math.Max(h1, dc_) + 0.55;
        var x0 = 64.0;
        var yb = H - 42;
        var k = Math.Max(10, (W - x0 - 28) / totalX);
        var kz = Math.Max(10, (yb - _curTopSafe - 24) / maxZ);
        double X(double vx) => x0 + vx * k;
        double Y(double vz) => yb - vz * kz;
        // Concrete thickness is 16% of the drop height, capped at 0.25 m.
        var floorThk = Math.Min(0.25, h * 0.16);

        // The concrete outline walks the upstream crest, the vertical drop face and the basin
        // floor, then returns along the underside.
        DrawPoly(dc, new[] { new Point(X(0), Y(h)), new Point(X(apronX), Y(h)), new Point(X(apronX), Y(0)), new Point(X(totalX), Y(0)), new Point(X(totalX), Y(-floorThk)), new Point(X(apronX - floorThk), Y(-floorThk)), new Point(X(apronX - floorThk), Y(h - floorThk)), new Point(X(0), Y(h - floorThk)) }, c.Conc, MakePen(c.Stroke, 2.0), closed: true);
        // The water surface falls from h1 upstream to dc at the brink. It then follows the nappe
        // to 0.68·h at 0.28 L and reaches the tailwater h2 at 0.52 L, closing along the concrete
        // top.
        DrawPoly(dc, new[] { new Point(X(0), Y(h + h1)), new Point(X(apronX), Y(h + dc_)), new Point(X(apronX + length * 0.28), Y(h * 0.68)), new Point(X(apronX + length * 0.52), Y(h2)), new Point(X(totalX), Y(h2)), new Point(X(totalX), Y(0)), new Point(X(apronX), Y(0)), new Point(X(apronX), Y(h)), new Point(X(0), Y(h)) }, c.Water, MakePen(c.WaterLine, 1.4), closed: true);
        DrawArrow(dc, new Point(X(apronX * 0.18), Y(h + h1 * 0.55)), new Point(X(apronX * 0.78), Y(h + dc_ * 0.55)), c.WaterLine, 1.8, 6.0);
        DrawArrow(dc, new Point(X(apronX + length * 0.66), Y(h2 * 0.52)), new Point(X(totalX - tailX * 0.18), Y(h2 * 0.52)), c.WaterLine, 1.8, 6.0);
        // The sill is drawn only when it is over 1 cm high and lies inside the basin.
        if (sillY > 0.01 && sillX < length)
        {
            dc.DrawRectangle(c.Warn, MakePen(c.Stroke, 1.2), new Rect(X(apronX + sillX) - 3.5, Y(sillY), 7, Math.Max(3, Y(0) - Y(sillY))));
            RenderedShapeCount++;
            DrawText(dc, $"H' = {sillY:0.00} m", X(apronX + sillX), Y(sillY) - 6, c, 10.2, c.Warn, true, "center");
        }

        DrawVDim(dc, X(apronX) - 12, Y(0), Y(h), $"H = {h:0.00} m", c);
        DrawHDim(dc, X(apronX), X(apronX + length), Y(-floorThk) + SceneVerticalInset, $"L = {length:0.00} m (dc = {dc_:0.000} m)", c);
    }

    // -------- 陡槽（階段式落差）--------
    private void DrawSteepDitch(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // The input slope s0 is at least 0.02. The bed slope comes from the output or min(s0,
        // 0.04). The step drop comes from the output or (s0 − Sb)·spacing, so s0 0.15, Sb 0.04 and
        // 5 m spacing give 0.55 m.
        var s0 = Math.Max(0.02, InNum("s0", 0.15));
        var bedSlope = OutNum("bed_slope") ?? Math.Min(s0, 0.04);
        var spacing = Math.Max(1, InNum("spacing", 5));
        var dropH = OutNum("drop_height") ?? Math.Max(0, (s0 - bedSlope) * spacing);
        var depth = Math.Max(0.08, OutNum("depth") ?? 0.22);
        // The sketch always shows three steps, whatever the real count.
        const int steps = 3;
        var totalLong = steps * spacing;
        // The channel body is drawn at least 0.55 of the flow depth below the bed.
        var scourDepth = Math.Max(depth * 0.55, totalLong * s0 * 0.08);
        var maxZ = totalLong * s0 + depth * 2.2;
        var x0 = 48.0;
        var yb = H - 42;
        var k = Math.Max(10, (W - x0 - 32) / totalLong);
        var kz = Math.Max(10, (yb - _curTopSafe - 26) / Math.Max(maxZ + scourDepth, 0.5));
        double X(double vx) => x0 + vx * k;
        double Y(double vz) => yb - vz * kz;

        // The dashed line is the unstepped grade at s0, from the full fall down to zero.
        dc.DrawLine(MakePen(c.Muted, 1.4, new double[] { 5, 3 }), new Point(X(0), Y(totalLong * s0)), new Point(X(totalLong), Y(0)));
        RenderedShapeCount++;

        // xs collects bed points and ys the water surface, one depth higher. Each step adds a
        // sloped segment, then a vertical drop when drops exist, and the next step starts from the
        // lower level, never below zero. With 15 m, s0 0.15, Sb 0.04 and 0.55 m drops, the bed
        // goes 2.25 → 2.05, then 1.50 → 1.30, then 0.75 → 0.55.
        var xs = new List<Point>();
        var ys = new List<Point>();
        var prevLeft = totalLong * s0;
        for (var idx = 0; idx < steps; idx++)
        {
            var leftX = idx * spacing;
            var rightX = (idx + 1) * spacing;
            var leftZ = prevLeft;
            var rightZ = leftZ - spacing * bedSlope;

            xs.Add(new Point(X(leftX), Y(leftZ)));
            xs.Add(new Point(X(rightX), Y(rightZ)));
            ys.Add(new Point(X(leftX), Y(leftZ + depth)));
            ys.Add(new Point(X(rightX), Y(rightZ + depth)));

            // Drops of 5 mm or less count as none. The boundaries between steps are then marked
            // with short dashed lines instead, except after the last step.
            if (dropH > 0.005)
            {
                var newLeftZ = Math.Max(0, rightZ - dropH);
                xs.Add(new Point(X(rightX), Y(newLeftZ)));
                ys.Add(new Point(X(rightX), Y(newLeftZ + depth)));
            }
            else if (idx < steps - 1)
            {
                dc.DrawLine(MakePen(c.Muted, 1.0, new double[] { 2.5, 2.5 }), new Point(X(rightX), Y(rightZ - scourDepth)), new Point(X(rightX), Y(rightZ + depth * 1.4)));
                RenderedShapeCount++;
            }

            prevLeft = Math.Max(0, rightZ - dropH);
        }

        // The surface points forward, followed by the bed points in reverse, form one closed water
        // polygon.
        var water = ys.ToList();
        for (var idx = xs.Count - 1; idx >= 0; idx--) water.Add(xs[idx]);
        DrawPoly(dc, water, c.Water, null, closed: true);
        DrawPoly(dc, ys, null, MakePen(c.WaterLine, 1.8), closed: false);

        // The channel body is the bed plus a copy shifted down by the body depth in pixels, at
        // least 5 DIPs.
        var soil = xs.ToList();
        for (var idx = xs.Count - 1; idx >= 0; idx--) soil.Add(new Point(xs[idx].X, xs[idx].Y + Math.Max(5, scourDepth * kz)));
        DrawPoly(dc, soil, c.Conc, MakePen(c.Stroke, 2.0), closed: true);
        // The labelled flow arrow follows the s0 grade from 30% to 56% of the length, 1.65 flow
        // depths above it.
        var flowX = totalLong * 0.30;
        var flowXe = totalLong * 0.56;
        var flowZ = totalLong * s0 - flowX * s0 + depth * 1.65;
        var flowZe = totalLong * s0 - flowXe * s0 + depth * 1.65;
        DrawArrow(dc, new Point(X(flowX), Y(flowZ)), new Point(X(flowXe), Y(flowZe)), c.WaterLine, 1.8, 6.0, label: ToolSketchText.FlowQ, pal: c);
        // Only the first step's spacing is dimensioned, labelled with the bed slope.
        DrawHDim(dc, X(0), X(spacing), yb + SceneVerticalInset, $"s = {spacing:0.0} m (Sb = {bedSlope:0.0000})", c);
        var tailText = dropH <= 0.005
            ? ToolSketchText.DropNotNeeded(dropH, s0)
            : $"H = {dropH:0.00} m · S0 = {s0:0.000}";
        DrawText(dc, tailText, W - 12, _curTopSafe + 16, c, 10.8, c.Ok, true, "right");
    }

    // -------- 檢查壩：左側縱剖面、右側溢流口橫斷面 --------
    private void DrawCheckDam(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Dam height is at least 1.5 m, and he is clamped between 0.5 m and the dam height.
        // Overflow depth, freeboard and apron length come from the output, with fallbacks of 1.2
        // m, 0.6 m and 1.8·he.
        var damH = Math.Max(1.5, InNum("dam_h", 9.5));
        var he = Math.Clamp(InNum("he", 8.0), 0.5, damH);
        var hc = OutNum("h") ?? 1.2;
        var fb = OutNum("freeboard") ?? 0.6;
        var apron = OutNum("apron_l") ?? 1.8 * he;
        var bo = Math.Max(1, InNum("bo", 11));
        var z = Math.Max(0, InNum("z", 0.5));
        // The base is max(2.2, 0.45·H) wide and the crest 1.5 m. Because the base is at least 2.2,
        // the crest's upstream corner at 0.72·base − 1.5 stays at 0.084 m or more.
        var baseW = Math.Max(2.2, damH * 0.45);
        var crestW = 1.5;
        // The left 55% holds the longitudinal section, with separate x and z scales. The right
        // part holds the spillway cross-section at its own single scale.
        var splitX = W * 0.55;
        double rcx, rk, ryb;

        var x0 = 84.0;
        var yb = H - 40;
        var kx = Math.Max(4, (splitX - x0 - 12) / (baseW + apron + 1.5));
        var kz = Math.Max(4, (yb - _curTopSafe - 20) / (damH + hc + fb + 0.8));
        double X(double vx) => x0 + vx * kx;
        double Y(double vz) => yb - vz * kz;
        // RX and RY capture rcx, rk and ryb, which are only assigned for the cross-section further
        // down. C# requires them to be definitely assigned before the first call, so every RX or
        // RY use must come after those assignments.
        double RX(double vx) => rcx + vx * rk;
        double RY(double vz) => ryb - vz * rk;

        // 壩體、護坦與端檻
        DrawPoly(dc, new[] { new Point(X(0), Y(0)), new Point(X(baseW), Y(0)), new Point(X(baseW * 0.72), Y(damH)), new Point(X(baseW * 0.72 - crestW), Y(damH)) }, c.Conc, MakePen(c.Stroke, 2.0), true);
        // The apron is a 6-DIP slab from the dam toe. The end sill at its far end is 0.2·he high.
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 1.5), new Rect(X(baseW), Y(0), Math.Max(6, apron * kx), 6));
        var endSillH = 0.2 * he;
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 1.5), new Rect(X(baseW + apron) - 5, Y(endSillH), 7, Math.Max(4, Y(0) - Y(endSillH))));
        RenderedShapeCount += 2;

        // 溢流水舌
        DrawPoly(dc, new[]
        {
            new Point(X(baseW * 0.72 - crestW), Y(damH + hc)), new Point(X(baseW + apron * 0.28), Y(damH * 0.65)),
            new Point(X(baseW + apron * 0.5), Y(hc * 0.65)), new Point(X(baseW + apron), Y(hc * 0.65)),
            new Point(X(baseW + apron), Y(0)), new Point(X(baseW), Y(0)), new Point(X(baseW * 0.72), Y(damH))
        }, c.Water, null, true);
        DrawArrow(dc, new Point(X(baseW * 0.72 - crestW - 0.5), Y(damH + hc * 0.6)), new Point(X(baseW + apron * 0.22), Y(damH * 0.75)), c.WaterLine, 1.7, 5.8);
        DrawVDim(dc, X(0) - 8, Y(0), Y(damH), $"H = {damH:0.0} m", c);
        DrawHDim(dc, X(baseW), X(baseW + apron), yb + SceneVerticalInset, $"L = {apron:0.0} m", c);

        // 溢流口橫斷面（梯形，底寬 bo、邊坡 z）
        var secDepth = hc + fb;
        // Cross-section depth is overflow plus freeboard, and the top width is bo + 2·z·depth. bo
        // 11, z 0.5, h 1.2 and fb 0.6 give 1.8 m deep and 12.8 m wide.
        var secTop = bo + 2 * z * secDepth;
        var rx0 = splitX + 12;
        var rW = Math.Max(80, W - rx0 - 16);
        var rH = Math.Max(70, yb - _curTopSafe - 46);
        // One scale rk fits the section into the panel and centres it. Floors of 0.5 m width and
        // 0.3 m depth stop a tiny section from inflating the scale.
        rk = Math.Min(rW / Math.Max(secTop, 0.5), rH / Math.Max(secDepth, 0.3));
        rcx = rx0 + (rW - secTop * rk) / 2;
        ryb = _curTopSafe + 30 + (rH + secDepth * rk) / 2;
        // Water stands h deep on the floor. Its top corners meet the side slopes z·fb inside the
        // section's top corners.
        DrawPoly(dc, new[] { new Point(RX(z * fb), RY(hc)), new Point(RX(z * secDepth), RY(0)), new Point(RX(z * secDepth + bo), RY(0)), new Point(RX(z * secDepth + bo + z * hc), RY(hc)) }, c.Water, null, true);
        DrawPoly(dc, new[] { new Point(RX(0), RY(secDepth)), new Point(RX(z * secDepth), RY(0)), new Point(RX(z * secDepth + bo), RY(0)), new Point(RX(secTop), RY(secDepth)) }, null, MakePen(c.Stroke, 2.4), false);
        DrawHDim(dc, RX(z * secDepth), RX(z * secDepth + bo), RY(0) + 13, $"bo = {bo:0.0} m", c);
        DrawText(dc, $"h = {hc:0.00} m, fb = {fb:0.00} m", rx0 + rW / 2, RY(secDepth) - 8, c, 10.4, c.WaterLine, true, "center");
    }

    // -------- 出口保護工（平面）--------
    private void DrawOutletRiprap(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Plan view of a channel of width b (at least 0.2 m). Apron width, apron length and stone
        // size come from the output, else 2.5·b, max(3, 5·depth) and 0.3 m.
        var b = Math.Max(0.2, InNum("width", 0.8));
        var apronW = OutNum("apron_w") ?? 2.5 * b;
        var apronL = OutNum("apron_l") ?? Math.Max(3, 5 * InNum("depth", 0.6));
        var d = OutNum("d") ?? 0.3;
        // The inflow reach drawn before the apron is 42% of the apron length.
        var pipeL = apronL * 0.42;
        var totalL = pipeL + apronL;
        var x0 = 36.0;
        var kx = Math.Max(10, (W - x0 - 96) / totalL);
        var drawH = Math.Max(80, H - _curTopSafe - 68);
        // The cross-stream scale fits the apron width but is capped at 1.25 times the along-stream
        // scale.
        var ky = Math.Min(drawH / Math.Max(apronW, 0.4), kx * 1.25);
        var cy = _curTopSafe + 28 + drawH / 2;
        double X(double vx) => x0 + vx * kx;
        double Y(double vy) => cy + vy * ky;

        // 出水渠段與擴散護坦
        dc.DrawRectangle(c.Water, MakePen(c.Stroke, 2), new Rect(X(0), Y(-b / 2), pipeL * kx, Math.Max(4, b * ky)));
        DrawPoly(dc, new[] { new Point(X(pipeL), Y(-b / 2)), new Point(X(totalL), Y(-apronW / 2)), new Point(X(totalL), Y(apronW / 2)), new Point(X(pipeL), Y(b / 2)) }, c.Soil, MakePen(c.Stroke, 2), true);
        DrawArrow(dc, new Point(X(pipeL * 0.18), cy), new Point(X(pipeL * 0.85), cy), c.WaterLine, 1.8, 6.0);

        // 拋石示意
        var stoneR = Math.Clamp(d * ky * 0.45, 4.5, 11);
        var stonePen = MakePen(c.Stroke, 1);
        // Stone columns sit at 16%, 37%, 58% and 79% of the apron length. Each spreads over 76% of
        // the local half-width at a step of 0.68 of it (at least 0.16 m), which gives three stones
        // per column while the 0.68 step applies.
        for (var t = 0.16; t < 0.9; t += 0.21)
        {
            var half = (b / 2 + (apronW / 2 - b / 2) * t) * 0.76;
            var step = Math.Max(half * 0.68, 0.16);
            for (var v = -half; v <= half + 1e-6; v += step)
            {
                dc.DrawEllipse(c.Conc, stonePen, new Point(X(pipeL + apronL * t), Y(v)), stoneR, stoneR);
                RenderedShapeCount++;
            }
        }

        DrawHDim(dc, X(pipeL), X(totalL), Y(apronW / 2) + SceneVerticalInset, $"L = {apronL:0.00} m", c);
        DrawVDim(dc, X(totalL) + 12, Y(-apronW / 2), Y(apronW / 2), $"W = {apronW:0.00} m", c, leftSide: false);
        DrawText(dc, $"d = {d:0.000} m", X(pipeL + apronL * 0.5), Y(-apronW / 2) - 9, c, 11.0, c.Ok, true, "center");
    }

    // -------- 落差沖刷深度 --------
    private void DrawDropScour(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Drop height, tailwater and maximum scour have floors of 0.5, 0.2 and 0.2 m. Only heights
        // are scaled; horizontal positions are fixed pixels or fractions of the width.
        var hd = Math.Max(0.5, InNum("hd", 3.0));
        var ht = Math.Max(0.2, InNum("ht", 1.0));
        var dse = Math.Max(0.2, OutNum("dse_max") ?? 1.5);
        var midX = W * 0.47;
        var totalH = hd + ht + dse + 0.7;
        var top = _curTopSafe + 16;
        var bottom = H - 24;
        var kz = Math.Max(8, (bottom - top) / totalH);
        // The bed line sits dse above the bottom scale point, so the full scour hole fits below
        // it.
        var yb = bottom - dse * kz;
        double Y(double vz) => yb - vz * kz;

        var shaftX = 24.0;
        var shaftW = 28.0;
        var jetA = shaftX + shaftW;
        // The jet span starts at the shaft's right face. It ends 58 DIPs left of the panel split,
        // but is never shorter than 90 DIPs.
        var jetB = Math.Max(jetA + 90, midX - 58);
        var jetLen = jetB - jetA;
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 2), new Rect(shaftX, Y(hd), shaftW, Math.Max(6, Y(-dse) - Y(hd))));
        RenderedShapeCount++;

        // 沖刷坑與尾水
        var poolX = jetA + jetLen * 0.44;
        // The bed dips to the full scour depth at 44% of the span, with intermediate points at 78%
        // and 52% of that depth.
        var bed = new[]
        {
            new Point(jetA, Y(0)), new Point(jetA + jetLen * 0.22, Y(-dse * 0.78)), new Point(poolX, Y(-dse)),
            new Point(jetA + jetLen * 0.72, Y(-dse * 0.52)), new Point(jetB, Y(0)), new Point(jetB + 16, Y(0))
        };
        // The water area is the bed closed by a level tailwater surface.
        var water = bed.Concat(new[] { new Point(jetB + 16, Y(ht)), new Point(jetA, Y(ht)) }).ToList();
        DrawPoly(dc, water, c.Water, null, true);
        DrawPoly(dc, bed, null, MakePen(c.SoilLine, 2.4), false);

        // 落下水舌
        DrawPoly(dc, new[] { new Point(shaftX + shaftW * 0.5, Y(hd + ht * 0.45)), new Point(jetA + jetLen * 0.24, Y(hd * 0.55)), new Point(poolX, Y(ht)) }, null, MakePen(c.WaterLine, 2.4), false);
        DrawArrow(dc, new Point(shaftX + 4, Y(hd + ht * 0.65)), new Point(jetA + jetLen * 0.2, Y(hd * 0.68)), c.WaterLine, 1.7, 5.8);

        // A dashed line carries the pool bottom across to the scour-depth dimension.
        var dimX = jetB + 8;
        dc.DrawLine(MakePen(c.Muted, 1, new double[] { 3, 2.5 }), new Point(poolX, Y(-dse)), new Point(dimX + 4, Y(-dse)));
        RenderedShapeCount++;
        DrawVDim(dc, dimX, Y(0), Y(-dse), $"dse = {dse:0.00} m", c, leftSide: false);

        // 各公式沖刷深度比較
        var rows = OutTableRows(0);
        var barX0 = midX + 86;
        var barX1 = W - 62;
        // Up to five rows of the first output table become bars, named by the first cell and
        // valued by the third (0 when missing or unparsable). Lengths are scaled to 1.18 times the
        // governing depth, at least 0.5 m. A bar within 1 mm of that depth takes the Ng colour.
        var vMax = Math.Max(dse * 1.18, 0.5);
        var count = Math.Min(rows.Count, 5);
        var rowH = count > 0 ? Math.Min(36, Math.Max(24, (H - _curTopSafe - 36) / count)) : 34;
        for (var i = 0; i < count; i++)
        {
            var label = rows[i].Length != 0 ? rows[i][0] : "";
            var val = rows[i].Length > 2 && double.TryParse(rows[i][2], NumberStyles.Float, CultureInfo.InvariantCulture, out var pv) ? pv : 0;
            var y = _curTopSafe + 18 + i * rowH;
            var barW = Math.Max(3, val / vMax * Math.Max(28, barX1 - barX0));
            DrawText(dc, label, barX0 - 6, y + 12, c, 10.2, c.Ink, false, "right", false);
            dc.DrawRoundedRectangle(Math.Abs(val - dse) < 0.001 ? c.Ng : c.WaterLine, null, new Rect(barX0, y, barW, 16), 3, 3);
            RenderedShapeCount++;
            DrawText(dc, $"{val:0.00} m", barX0 + barW + 5, y + 12, c, 10.2, c.Ink, true, "left");
        }
    }

    // -------- 擋土牆 --------
    private void DrawWall(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Model coordinates are metres, with x from the toe and y up from the base. bodies
        // collects the concrete polygons, and backFace traces the wall's back from the heel bottom
        // to the top, which later bounds the backfill.
        var type = InStr("type", "inverted_t");
        var h = Math.Max(0.8, InNum("height_m", 4));
        var bodies = new List<Point[]>();
        Point[] backFace;
        double baseW;
        if (type == "gravity")
        {
            baseW = Math.Max(0.4, InNum("base_width_m", 2.2));
            var topW = Math.Max(0.2, InNum("top_width_m", 0.5));
            var frontSlope = Math.Max(0, InNum("front_slope", 0.2));
            // The gravity body is a trapezoid whose top face starts front_slope·h in from the toe.
            bodies.Add(new[] { new Point(0, 0), new Point(baseW, 0), new Point(frontSlope * h + topW, h), new Point(frontSlope * h, h) });
            backFace = new[] { new Point(baseW, 0), new Point(frontSlope * h + topW, h) };
        }
        else
        {
            var toe = Math.Max(0, InNum("toe_m", 0.7));
            var stemBot = Math.Max(0.15, InNum("stem_bottom_m", 0.45));
            var stemTop = Math.Max(0.15, InNum("stem_top_m", 0.3));
            var baseT = Math.Max(0.15, InNum("base_thickness_m", 0.5));
            var heel = Math.Max(0, InNum("heel_m", 1.65));
            var batterFront = InBool("batter_front");
            baseW = Math.Max(0.3, toe + stemBot + heel);
            bodies.Add(new[] { new Point(0, 0), new Point(baseW, 0), new Point(baseW, baseT), new Point(0, baseT) });
            // The stem's sloped face is at the front when batter_front is true, otherwise at the
            // back. Both orderings put the back-bottom corner at index 1 and the back-top corner
            // at index 2, which the back face below relies on.
            Point[] stem = batterFront
                ? new[] { new Point(toe, baseT), new Point(toe + stemBot, baseT), new Point(toe + stemBot, h), new Point(toe + stemBot - stemTop, h) }
                : new[] { new Point(toe, baseT), new Point(toe + stemBot, baseT), new Point(toe + stemTop, h), new Point(toe, h) };
            bodies.Add(stem);
            backFace = new[] { new Point(baseW, 0), new Point(baseW, baseT), stem[1], stem[2] };
        }

        var keyD = Math.Max(0, InNum("key_depth_m", 0));
        var keyW = Math.Max(0.15, InNum("key_width_m", 0.4));
        // The shear key defaults to 32% of the base width from the toe and is added only when over
        // 1 cm deep.
        var keyX = InOpt("key_x_m") ?? baseW * 0.32;
        if (keyD > 0.01)
            bodies.Add(new[] { new Point(keyX, 0), new Point(keyX + keyW, 0), new Point(keyX + keyW, -keyD), new Point(keyX, -keyD) });

        // The backfill reaches 1.62 base widths from the toe. Its surface rises from the top of
        // the back face at backfill_slope degrees, clamped to −20..40, with the rise capped at
        // 0.48·h. A 2.2 m gravity base with a 0.5 m top and 0.2 front slope on a 4 m wall ends its
        // back at x = 1.3, so 20° over 2.264 m rises 0.824 m.
        var extent = baseW * 1.62;
        var heelTop = backFace[^1];
        var slopeDeg = Math.Clamp(InNum("backfill_slope", 0), -20, 40);
        var rise = Math.Min((extent - heelTop.X) * Math.Tan(slopeDeg * Math.PI / 180), h * 0.48);
        var left = 88.0;
        var availW = Math.Max(100, W - left - 32);
        var availH = Math.Max(90, H - _curTopSafe - 54);
        var spanZ = Math.Max(h + Math.Max(0, rise) + keyD, 0.5);
        // One scale serves both axes. The drawing sits 35% into the spare width, and yb centres
        // the full height including key depth.
        var k = Math.Min(availW / Math.Max(extent, 0.5), availH / spanZ);
        var drawW = extent * k;
        var drawX0 = left + (availW - drawW) * 0.35;
        var yb = _curTopSafe + 20 + (availH + (h + Math.Max(0, rise) - keyD) * k) / 2;
        Point Map(Point p) => new(drawX0 + p.X * k, yb - p.Y * k);

        // 背填土
        var backfill = backFace.Concat(new[] { new Point(extent, h + rise), new Point(extent, 0) }).Select(Map).ToList();
        DrawPoly(dc, backfill, c.Soil, MakePen(c.SoilLine, 1.2), true);
        // The water line crosses the backfill from the back face and is capped at the wall height.
        var hw = InNum("water_height_m", 0);
        if (hw > 0.01)
        {
            var wl = Math.Min(hw, h);
            dc.DrawLine(MakePen(c.WaterLine, 1.6, new double[] { 4, 3 }), Map(new Point(heelTop.X, wl)), Map(new Point(extent, wl)));
            RenderedShapeCount++;
            DrawText(dc, $"hw = {wl:0.00} m", Map(new Point(extent, wl)).X - 4, Map(new Point(extent, wl)).Y - 5, c, 10.4, c.WaterLine, true, "right");
        }

        var bodyPen = MakePen(c.Stroke, 2);
        foreach (var body in bodies)
            DrawPoly(dc, body.Select(Map).ToList(), c.Conc, bodyPen, true);

        // The arrow labelled Pa points from the backfill at the back face, at 0.36·h.
        DrawArrow(dc, Map(new Point(baseW + (extent - baseW) * 0.45, h * 0.36)), Map(new Point(baseW + 0.05, h * 0.36)), c.Ng, 1.6, 5.8, label: "Pa", pal: c);
        var q = InNum("surcharge_kpa", 0);
        if (q > 0)
            DrawText(dc, $"q = {q:0.0} kPa", (Map(heelTop).X + Map(new Point(extent, h + rise)).X) / 2, Map(new Point(extent, h + rise)).Y - 8, c, 10.4, c.Ink, true, "center");
        // The base dimension sits below the key depth so it clears the key.
        DrawHDim(dc, Map(new Point(0, -keyD)).X, Map(new Point(baseW, -keyD)).X, Map(new Point(0, -keyD)).Y + SceneVerticalInset, $"B = {baseW:0.00} m", c);
        DrawVDim(dc, Map(new Point(0, 0)).X - 12, Map(new Point(0, 0)).Y, Map(new Point(0, h)).Y, $"H = {h:0.00} m", c, true);
    }

    // -------- 淺基礎承載力 --------
    private void DrawBearing(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Width, embedment and eccentricity are inputs. Effective width comes from the output or b
        // − 2|e|, so b 3 and e 0.25 give 2.5 m. The capacity and FS outputs default to 0.
        var b = Math.Max(0.3, InNum("b", 3));
        var df = Math.Max(0, InNum("df", 1));
        var e = InNum("e", 0);
        var bEff = OutNum("b_eff") ?? Math.Max(0.1, b - 2 * Math.Abs(e));
        var qu = OutNum("qu") ?? 0;
        var qa = OutNum("qa") ?? 0;
        var fs = OutNum("fs") ?? 0;
        // The drawn wedge is 0.82·b deep. Y here measures depth below the ground surface,
        // increasing downward.
        var wedge = b * 0.82;
        var spanX = b * 3.1;
        var spanZ = df + wedge + 0.35 * b;
        var ySurf = _curTopSafe + 54;
        // The scale is the smaller of the width fit and the height fit, the latter at least 20
        // DIPs per metre. The footing is centred at half the width.
        var k = Math.Min((W - 96) / spanX, Math.Max(20, (H - ySurf - 38) / Math.Max(spanZ, 0.5)));
        var cx = W / 2;
        double X(double vx) => cx + vx * k;
        double Y(double vd) => ySurf + vd * k;

        dc.DrawRectangle(c.Soil, MakePen(c.SoilLine, 1), new Rect(28, ySurf, Math.Max(40, W - 56), Math.Max(20, H - ySurf - 12)));
        RenderedShapeCount++;

        // 破壞面示意
        DrawPoly(dc, new[] { new Point(X(-b / 2), Y(df)), new Point(X(0), Y(df + wedge * 0.65)), new Point(X(b * 0.7), Y(df + wedge * 0.92)), new Point(X(b * 1.3), Y(df)) }, null, MakePen(c.Ng, 1.6, new double[] { 4.5, 3 }), false);
        // The two dashed lines mirror each other. Each runs from one footing edge to 0.65 of the
        // wedge depth under the centre, reaches 0.92 at 0.7·b on the far side, and returns to
        // founding level at 1.3·b.
        DrawPoly(dc, new[] { new Point(X(b / 2), Y(df)), new Point(X(0), Y(df + wedge * 0.65)), new Point(X(-b * 0.7), Y(df + wedge * 0.92)), new Point(X(-b * 1.3), Y(df)) }, null, MakePen(c.Ng, 1.6, new double[] { 4.5, 3 }), false);

        // 基腳與柱
        var footT = Math.Max(df * 0.35, b * 0.16);
        // Footing thickness is max(0.35·Df, 0.16·b), with its base at Df. The column is 0.24·b
        // wide and starts 18 DIPs above ground.
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 2), new Rect(X(-b / 2), Y(df - footT), b * k, Math.Max(4, footT * k)));
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 2), new Rect(X(-b * 0.12), ySurf - 18, b * 0.24 * k, Math.Max(4, Y(df - footT) - (ySurf - 18))));
        RenderedShapeCount += 2;
        // The load arrow stands at x = e, so eccentricity shifts it off the column axis.
        DrawArrow(dc, new Point(X(e), ySurf - 38), new Point(X(e), Y(df - footT) - 2), c.WaterLine, 2.4, 6.5);

        var wedgeBottom = Y(df + wedge * 0.95);
        // The dimension line sits 12 DIPs below the wedge but no lower than 22 DIPs above the
        // bottom edge.
        var dimY = Math.Min(H - 22, wedgeBottom + 12);
        var extPen = MakePen(c.Muted, 0.8, new double[] { 2, 2.5 });
        dc.DrawLine(extPen, new Point(X(-b / 2), Y(df)), new Point(X(-b / 2), dimY));
        dc.DrawLine(extPen, new Point(X(b / 2), Y(df)), new Point(X(b / 2), dimY));
        RenderedShapeCount += 2;
        DrawHDim(dc, X(-b / 2), X(b / 2), dimY, $"B = {b:0.00} m (B' = {bEff:0.00} m)", c);
        if (df > 0.01)
            DrawVDim(dc, X(-b / 2) - 12, Y(0), Y(df), $"Df = {df:0.00} m", c);
        // The summary appears only when there is an output. It is green when FS reaches the
        // required FS input (default 3).
        if (_out.HasValue)
            DrawText(dc, $"qu = {qu:0.0} kPa · qa = {qa:0.0} kPa · FS = {fs:0.00}", W - 12, _curTopSafe + 15, c, 10.8,
                fs >= InNum("fs", 3) ? c.Ok : c.Ng, true, "right");
    }

    // -------- 液化：各法 FL 比較 --------
    private void DrawLiquefaction(DrawingContext dc, double W, double H, SketchPalette c)
    {
        (string Name, double? Fl)[] methods =
        {
            (ToolSketchText.LiqHbf, OutNum("fl_hbf")),
            ("NCEER (2001)", OutNum("fl_nceer")),
            (ToolSketchText.LiqAij, OutNum("fl_aij")),
            (ToolSketchText.LiqJra, OutNum("fl_jra")),
        };
        // Methods without a value keep their row name but get no bar. The axis ends at 1.18 times
        // the largest FL, at least 1.8, so a largest FL of 2.0 gives 2.36.
        var mx = Math.Max(1.8, methods.Max(x => x.Fl ?? 0) * 1.18);
        var x0 = Math.Clamp(W * 0.3, 128, 162);
        var x1 = W - 64;
        double X(double v) => x0 + v / mx * Math.Max(40, x1 - x0);
        var top = _curTopSafe + 26;
        var bottom = H - 16;

        // The threshold caption sits above the dashed FL = 1 line, with collision search off.
        DrawText(dc, ToolSketchText.FlThreshold, X(1), _curTopSafe + SceneVerticalInset, c, 10.6, c.Ink, true, "center", avoidCollision: false);
        dc.DrawLine(MakePen(c.Ink, 1.5, new double[] { 4.5, 3 }), new Point(X(1), top), new Point(X(1), bottom));
        RenderedShapeCount++;

        // Rows are at least 32 DIPs high, and bars take 52% of a row, clamped to 16–24 DIPs. Bars
        // at FL ≥ 1 are green.
        var rowH = Math.Max(32, (bottom - top - 8) / methods.Length);
        var barH = Math.Clamp(rowH * 0.52, 16, 24);
        for (var j = 0; j < methods.Length; j++)
        {
            var y = top + 6 + j * rowH;
            DrawText(dc, methods[j].Name, x0 - 8, y + barH * 0.68, c, 10.6, c.Ink, false, "right", false);
            if (methods[j].Fl is { } fl)
            {
                var barW = Math.Max(3, X(fl) - x0);
                dc.DrawRoundedRectangle(fl >= 1 ? c.Ok : c.Ng, null, new Rect(x0, y, barW, barH), 4, 4);
                RenderedShapeCount++;
                DrawText(dc, $"FL = {fl:0.000}", x0 + barW + 6, y + barH * 0.68, c, 10.6, c.Ink, true, "left");
            }
        }
    }

    // -------- 降雨入滲邊坡：無限邊坡示意＋FS 歷時曲線 --------
    private void DrawRainFs(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // The slope angle is clamped to 5–65°. Wetting depth and minimum FS come from the output,
        // else 0.5 m and 1.2.
        var beta = Math.Clamp(InNum("beta", 30), 5, 65);
        var rad = beta * Math.PI / 180;
        var depth = OutNum("depth") ?? 0.5;
        var minFs = OutNum("min_fs") ?? 1.2;
        var left = 16.0;
        var right = W * 0.4;
        var availW = Math.Max(80, right - left);
        var top = _curTopSafe + 20;
        var bottom = H - 40;
        var availH = Math.Max(70, bottom - top);
        // The wetted layer is drawn at 26 DIPs per metre of depth, clamped to 14–32 DIPs,
        // independent of the slope's own scale.
        var layer = Math.Clamp(depth * 26, SceneVerticalInset, 32);
        var cosPad = Math.Cos(rad) + 0.02;
        var sinPad = Math.Sin(rad) + 0.02;
        // The slope length is the largest that fits the left 40% panel together with a soil band
        // 2.2 layers thick drawn normal to the slope. It is then clamped to 48–155 DIPs, and the
        // block is centred in the panel.
        var len = Math.Min((availW - Math.Sin(rad) * layer * 2.2 - 12) / cosPad, (availH - Math.Cos(rad) * layer * 2.2 - 12) / sinPad);
        len = Math.Clamp(len, 48, 155);
        var boxW = len * Math.Cos(rad) + Math.Sin(rad) * layer * 2.2;
        var boxH = len * Math.Sin(rad) + Math.Cos(rad) * layer * 2.2;
        var xToe = left + (availW - boxW) / 2;
        var yCrest = top + (availH - boxH) / 2;
        var xCrest = xToe + len * Math.Cos(rad);
        var yToe = yCrest + len * Math.Sin(rad);
        // nx and ny offset one layer thickness perpendicular to the slope, into the ground.
        var nx = Math.Sin(rad) * layer;
        var ny = Math.Cos(rad) * layer;

        // The soil band is 2.2 layers deep. The dashed wetted band drawn over it is one layer
        // deep.
        DrawPoly(dc, new[] { new Point(xToe, yToe), new Point(xCrest, yCrest), new Point(xCrest + nx * 2.2, yCrest + ny * 2.2), new Point(xToe + nx * 2.2, yToe + ny * 2.2) }, c.Soil, MakePen(c.SoilLine, 1.2), true);
        DrawPoly(dc, new[] { new Point(xToe, yToe), new Point(xCrest, yCrest), new Point(xCrest + nx, yCrest + ny), new Point(xToe + nx, yToe + ny) }, c.Water, MakePen(c.WaterLine, 1.2, new double[] { 3, 2 }), true);
        dc.DrawLine(MakePen(c.Stroke, 2.3), new Point(xToe, yToe), new Point(xCrest, yCrest));
        RenderedShapeCount++;
        var midX = (xToe + xCrest) / 2;
        var midY = (yToe + yCrest) / 2;
        // A vertical arrow lands on the slope midpoint. A second arrow runs down-slope along the
        // middle of the wetted layer.
        DrawArrow(dc, new Point(midX, midY - 22), new Point(midX, midY - 3), c.WaterLine, 1.5, 5.2);
        DrawArrow(dc,
            new Point(xCrest - len * 0.25 * Math.Cos(rad) + nx * 0.5, yCrest + len * 0.25 * Math.Sin(rad) + ny * 0.5),
            new Point(xCrest - len * 0.62 * Math.Cos(rad) + nx * 0.5, yCrest + len * 0.62 * Math.Sin(rad) + ny * 0.5),
            c.WaterLine, 1.5, 5.2);
        DrawText(dc, $"h = {depth:0.000} m (β = {beta:0.0}°)", (left + right) / 2, H - SceneVerticalInset, c, 10.2, c.WaterLine, true, "center");

        // FS 歷時曲線
        var rows = OutTableRows(0);
        // The FS chart occupies the right half, from 51% of the width to 18 DIPs from the edge.
        var gx0 = W * 0.51;
        var gx1 = W - 18;
        var gy0 = _curTopSafe + 22;
        var gy1 = H - 48;
        var gw = Math.Max(50, gx1 - gx0);
        var gh = Math.Max(50, gy1 - gy0);
        // Time is read from the first cell and FS from the fifth of each row of the first table.
        // Rows with fewer than five cells or unparsable numbers are dropped.
        var pts = rows
            .Where(r => r.Length > 4
                        && double.TryParse(r[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                        && double.TryParse(r[4], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            .Select(r => (T: double.Parse(r[0], CultureInfo.InvariantCulture), Fs: double.Parse(r[4], CultureInfo.InvariantCulture)))
            .ToList();
        // Required FS is 1.1 for a temporary stage and 1.2 otherwise.
        var fsReq = InStr("stage", "permanent") == "temporary" ? 1.1 : 1.2;
        // With two or more points the axes fit the data. Time runs to the largest t (at least 1).
        // FS runs up to the maximum rounded up to 0.2 within 1.8–4, and down to the minimum
        // rounded down to 0.2 but no higher than 0.6. FS from 1.05 to 1.62 gives 0.6–1.8. With
        // fewer points, the duration input and 0.6–2.2 are used.
        var tMax = pts.Count >= 2 ? Math.Max(1, pts.Max(p => p.T)) : Math.Max(1, InNum("duration", 24));
        var fsMax = pts.Count >= 2 ? Math.Min(4, Math.Max(1.8, Math.Ceiling(pts.Max(p => p.Fs) * 5) / 5)) : 2.2;
        var fsMin = pts.Count >= 2 ? Math.Min(0.6, Math.Floor(pts.Min(p => p.Fs) * 5) / 5) : 0.6;
        if (fsMax - fsMin < 0.4) fsMax = fsMin + 0.8;
        double TX(double t) => gx0 + t / tMax * gw;
        // FY clamps FS to the axis range, so off-chart values draw on its edge.
        double FY(double f) => gy1 - (Math.Clamp(f, fsMin, fsMax) - fsMin) / (fsMax - fsMin) * gh;

        var gridPen = MakePen(c.Grid, 1);
        var axisPen = MakePen(c.Stroke, 1.3);
        dc.DrawRectangle(null, gridPen, new Rect(gx0, gy0, gw, gh));
        dc.DrawLine(axisPen, new Point(gx0, gy0), new Point(gx0, gy1));
        dc.DrawLine(axisPen, new Point(gx0, gy1), new Point(gx1, gy1));
        RenderedShapeCount += 3;

        // Four FS levels are labelled, with grid lines only at the two inner ones. Five time ticks
        // follow, the last carrying the hour unit.
        const int fsTicks = 3;
        for (var i = 0; i <= fsTicks; i++)
        {
            var f = fsMin + (fsMax - fsMin) * i / fsTicks;
            var y = FY(f);
            if (i > 0 && i < fsTicks) dc.DrawLine(gridPen, new Point(gx0, y), new Point(gx1, y));
            dc.DrawLine(axisPen, new Point(gx0 - 3.5, y), new Point(gx0, y));
            DrawText(dc, $"{f:0.0}", gx0 - 6, y + 4, c, 9.6, c.Muted, false, "right", false, avoidCollision: false);
        }

        DrawText(dc, "FS", gx0 - 6, gy0 - 8, c, 10, c.Ink, true, "right", false, avoidCollision: false);

        const int tTicks = 4;
        for (var i = 0; i <= tTicks; i++)
        {
            var t = tMax * i / tTicks;
            var x = TX(t);
            dc.DrawLine(axisPen, new Point(x, gy1), new Point(x, gy1 + 3.5));
            var label = i == tTicks ? $"{t:0.#} h" : $"{t:0.#}";
            DrawText(dc, label, x, gy1 + SceneVerticalInset, c, 9.6, c.Muted, false, "center", false, avoidCollision: false);
        }

        // The dashed line marks the required FS. The curve is drawn only with at least two points.
        dc.DrawLine(MakePen(c.Ng, 1.4, new double[] { 4, 3 }), new Point(gx0, FY(fsReq)), new Point(gx1, FY(fsReq)));
        RenderedShapeCount++;
        if (pts.Count >= 2)
            DrawPoly(dc, pts.Select(p => new Point(TX(p.T), FY(p.Fs))).ToList(), null, MakePen(c.WaterLine, 2.2), false);
        DrawText(dc, ToolSketchText.MinFs(minFs, fsReq), (gx0 + gx1) / 2, H - 12, c, 10.4, minFs >= fsReq ? c.Ok : c.Ng, true, "center");
    }

    // -------- 邊坡穩定（Bishop 圓弧）--------
    private void DrawSlopeBishop(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Height, slope ratio m (horizontal per vertical) and water-table height are inputs.
        // Circle centre, radius and FS come from the output, else defaults scaled by h.
        var h = Math.Max(1, InNum("h", 8));
        var m = Math.Max(0.2, InNum("m", 1.5));
        var wt = Math.Max(0, InNum("wt", 0));
        var xc = OutNum("xc") ?? 2 * h + 0.3 * m * h;
        var zc = OutNum("zc") ?? 1.75 * h;
        var r = OutNum("r") ?? 2.05 * h;
        var fs = OutNum("fs") ?? 1.5;
        // The profile is 2h flat to the toe, the slope rising h over m·h to the crest, then 2h
        // flat. h 8 and m 1.5 put the toe at 16, the crest at 28 and the end at 44 m.
        var toeX = 2 * h;
        var crestX = 2 * h + m * h;
        var endX = crestX + 2 * h;
        // The drawn range also covers the circle centre and its lowest point zc − r, so the slip
        // arc fits.
        var xMin = Math.Min(0, xc - 0.15 * h);
        var xMax = Math.Max(endX, xc + 0.15 * h);
        var zMin = Math.Min(-0.35 * h, zc - r - 0.5);
        var zMax = Math.Max(h * 1.25, zc + 0.6);
        var pad = 52.0;
        var top = _curTopSafe + SceneVerticalInset;
        var bottom = H - 22;
        // One scale serves both axes. The range is centred horizontally, and yb puts zMin at the
        // bottom.
        var k = Math.Min((W - pad * 2) / Math.Max(xMax - xMin, 1), (bottom - top) / Math.Max(zMax - zMin, 1));
        var x0 = pad + (W - pad * 2 - (xMax - xMin) * k) / 2 - xMin * k;
        var yb = bottom + zMin * k;
        Point Map(double vx, double vz) => new(x0 + vx * k, yb - vz * k);

        DrawPoly(dc, new[] { Map(0, zMin), Map(0, 0), Map(toeX, 0), Map(crestX, h), Map(endX, h), Map(endX, zMin) }, c.Soil, MakePen(c.SoilLine, 1), true);
        DrawPoly(dc, new[] { Map(0, 0), Map(toeX, 0), Map(crestX, h), Map(endX, h) }, null, MakePen(c.Stroke, 2.5), false);
        // The water-table line follows the ground to the toe and rises to wt at the crest; it is
        // drawn only above 1 cm.
        if (wt > 0.01)
            DrawPoly(dc, new[] { Map(0, 0), Map(toeX, 0), Map(crestX, wt), Map(endX, wt) }, null, MakePen(c.WaterLine, 1.6, new double[] { 4, 3 }), false);

        // 切片與滑動面
        var rows = OutTableRows(0);
        var slip = new List<Point>();
        var slicePen = MakePen(c.Muted, 0.8);
        foreach (var row in rows)
        {
            // Slice rows need at least ten cells: x from the second, base and top heights from the
            // ninth and tenth. Each valid row adds a slice line and a slip point in table order.
            // Slice lines are not added to RenderedShapeCount.
            if (row.Length > 9
                && double.TryParse(row[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sx)
                && double.TryParse(row[8], NumberStyles.Float, CultureInfo.InvariantCulture, out var zBase)
                && double.TryParse(row[9], NumberStyles.Float, CultureInfo.InvariantCulture, out var zTop))
            {
                dc.DrawLine(slicePen, Map(sx, zTop), Map(sx, zBase));
                slip.Add(Map(sx, zBase));
            }
        }

        var center = Map(xc, zc);
        // With two or more slip points, dashed radii join the centre to the first and last points.
        if (slip.Count >= 2)
        {
            DrawPoly(dc, slip, null, MakePen(c.Ng, 2.5), false);
            var radiusPen = MakePen(c.Ng, 1.1, new double[] { 3, 3 });
            dc.DrawLine(radiusPen, center, slip[0]);
            dc.DrawLine(radiusPen, center, slip[^1]);
            RenderedShapeCount += 2;
        }

        dc.DrawEllipse(c.Ng, null, center, 3.5, 3.5);
        RenderedShapeCount++;
        DrawVDim(dc, Map(endX, 0).X + 8, Map(endX, 0).Y, Map(endX, h).Y, $"H = {h:0.0} m", c, leftSide: false);
        if (_out.HasValue)
        {
            // The summary goes left of the centre when the centre lies beyond 46% of the width,
            // else to its right, with a leader back to the centre.
            var onRight = center.X > W * 0.46;
            var text = $"O = ({xc:0.0}, {zc:0.0}) m · R = {r:0.0} m · FS = {fs:0.000}";
            DrawText(dc, text, onRight ? center.X - 8 : center.X + 8, center.Y + 4, c, 10.6, c.Ng, true,
                onRight ? "right" : "left", true, center, true);
        }
    }

    // -------- 滯洪：開發前後尖峰流量 --------
    private void DrawSwcDetention(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Q1 is at least 0.01 and Q3 at least 1.08·Q1, so the two peaks stay apart. Time is
        // normalised to 0–1 across the chart.
        var q1 = Math.Max(0.01, OutNum("q1") ?? 0.25);
        var q3 = Math.Max(q1 * 1.08, OutNum("q3") ?? 0.55);
        var vs2 = OutNum("vs2") ?? 0;
        var vsd = OutNum("vsd") ?? 0;
        var gx0 = 58.0;
        var gx1 = W - 28;
        var gy0 = _curTopSafe + 20;
        var gy1 = H - 44;
        var qMax = q3 * 1.22;
        // X maps a time fraction, and Y scales flow against 1.22·Q3.
        double X(double r) => gx0 + r * Math.Max(40, gx1 - gx0);
        double Y(double q) => gy1 - q / qMax * Math.Max(40, gy1 - gy0);

        DrawArrow(dc, new Point(gx0, gy1), new Point(gx1, gy1), c.Stroke, 1.4, 5.5);
        DrawArrow(dc, new Point(gx0, gy1), new Point(gx0, gy0), c.Stroke, 1.4, 5.5);
        DrawText(dc, "Q (m³/s)", gx0 + 6, gy0 + 4, c, 9.8, c.Muted, true, "left", false);
        DrawText(dc, "t (min)", gx1 - 4, gy1 - 6, c, 9.8, c.Muted, true, "right", false);
        if (q3 > q1)
        {
            // The shading is the part of the Q3 hydrograph above Q1. Its rising limb (0 to Q3 at
            // 0.38) reaches Q1 at 0.38·Q1/Q3. Its falling limb (to 0 at 1) reaches Q1 at 0.38 +
            // 0.62·(1 − Q1/Q3). Q1 0.25 and Q3 0.55 give 0.173 and 0.718.
            var ta = 0.38 * (q1 / q3);
            var tb = 0.38 + 0.62 * (1 - q1 / q3);
            DrawPoly(dc, new[] { new Point(X(ta), Y(q1)), new Point(X(0.38), Y(q3)), new Point(X(tb), Y(q1)) }, c.Water, null, true);
        }

        // The Q3 hydrograph peaks at 0.38 as a solid line, and the Q1 hydrograph at 0.45, dashed.
        DrawPoly(dc, new[] { new Point(X(0), Y(0)), new Point(X(0.38), Y(q3)), new Point(X(1), Y(0)) }, null, MakePen(c.Ng, 2.3), false);
        DrawPoly(dc, new[] { new Point(X(0), Y(0)), new Point(X(0.45), Y(q1)), new Point(X(1), Y(0)) }, null, MakePen(c.Ok, 2, new double[] { 5, 3 }), false);
        DrawText(dc, $"Q3 = {q3:0.000} m³/s", X(0.38) + 8, Y(q3) + 4, c, 10.6, c.Ng, true, "left", true, new Point(X(0.38), Y(q3)));
        DrawText(dc, $"Q1 = {q1:0.000} m³/s", X(0.5) + 6, Y(q1) + 4, c, 10.6, c.Ok, true, "left", true, new Point(X(0.45), Y(q1)));
        DrawText(dc, $"Vs2 = {vs2:0.0} m³ · 1.1Vs2 = {vsd:0.0} m³", (gx0 + gx1) / 2, H - SceneVerticalInset, c, 10.8, c.WaterLine, true, "center");
    }

    // -------- 土方平衡 --------
    private void DrawEarthwork(DrawingContext dc, double W, double H, SketchPalette c)
    {
        (string Label, string Unit, double Value, Brush Fill)[] bars =
        {
            (ToolSketchText.EarthCutTotal, "(B.m³)", OutNum("cut_bank") ?? InNum("cut_m3", 1000), c.SoilLine),
            (ToolSketchText.EarthReused, "(B.m³)", OutNum("utilized_bank") ?? 800, c.Ok),
            (ToolSketchText.EarthFillTotal, "(C.m³)", OutNum("fill_compacted") ?? InNum("fill_m3", 800), c.WaterLine),
            (ToolSketchText.EarthSurplus, "(B.m³)", OutNum("surplus_bank") ?? 0, c.Warn),
            (ToolSketchText.EarthBorrow, "(C.m³)", OutNum("borrow_compacted") ?? 0, c.Ng),
        };
        // Bar heights are relative to the largest value (at least 1), and every bar is at least 3
        // DIPs tall, so a zero still shows a stub.
        var vMax = Math.Max(1, bars.Max(i => i.Value));
        var left = 38.0;
        var baseY = H - 46;
        var top = _curTopSafe + 28;
        var spanW = Math.Max(120, W - left - 28);
        // Each bar takes 62% of its slot, at most 56 DIPs, and the rest becomes equal gaps. A
        // 500-DIP span gives 56-DIP bars with 55-DIP gaps.
        var barW = Math.Min(56, spanW / bars.Length * 0.62);
        var gap = (spanW - bars.Length * barW) / Math.Max(1, bars.Length - 1);
        dc.DrawLine(MakePen(c.Stroke, 1.2), new Point(left - 6, baseY), new Point(left + spanW + 6, baseY));
        RenderedShapeCount++;
        for (var l = 0; l < bars.Length; l++)
        {
            var x = left + l * (barW + gap);
            var bh = Math.Max(3, bars[l].Value / vMax * Math.Max(30, baseY - top));
            dc.DrawRoundedRectangle(bars[l].Fill, null, new Rect(x, baseY - bh, barW, bh), 4, 4);
            RenderedShapeCount++;
            // Values show group separators and no decimals. The names and units below the baseline
            // skip collision search.
            DrawText(dc, $"{bars[l].Value:#,0} m³", x + barW / 2, baseY - bh - 5, c, 10, c.Ink, true, "center");
            DrawText(dc, bars[l].Label, x + barW / 2, baseY + SceneVerticalInset, c, 10.2, c.Ink, false, "center", false, avoidCollision: false);
            DrawText(dc, bars[l].Unit, x + barW / 2, baseY + 27, c, 9.4, c.Muted, false, "center", false, avoidCollision: false);
        }
    }

    // -------- 基地保水／滯洪量 --------
    private void DrawSiteWater(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Missing outputs fall back to fixed values, and Vmin is at least 0.1.
        var lambda = OutNum("lambda") ?? 0;
        var lambdaC = OutNum("lambda_c") ?? 0.5;
        var vc = OutNum("vc") ?? 0;
        var vMin = Math.Max(0.1, OutNum("vmin") ?? 10);
        var sx = 20.0;
        var sw = W * 0.4;

        // A full bar stands for 1.25 times the larger of the current and required values. The fill
        // is green when current meets required, and a dashed marker shows the requirement. λ 0.42
        // against 0.5 gives full 0.625, a 67% fill and the marker at 80%.
        void DrawGauge(double y, string label, string symCur, double curVal, string symReq, double reqVal, string unit)
        {
            var gx = sx + sw + 20;
            var gw = Math.Max(60, W - gx - 18);
            var full = Math.Max(Math.Max(curVal, reqVal), 0.01) * 1.25;
            DrawText(dc, label, gx, y - 6, c, 10.6, c.Ink, true, "left", false);
            dc.DrawRoundedRectangle(c.Grid, null, new Rect(gx, y, gw, 20), 4, 4);
            dc.DrawRoundedRectangle(curVal >= reqVal ? c.Ok : c.Ng, null, new Rect(gx, y, Math.Max(4, curVal / full * gw), 20), 4, 4);
            var reqX = gx + reqVal / full * gw;
            dc.DrawLine(MakePen(c.Ink, 1.8, new double[] { 3, 2 }), new Point(reqX, y - 4), new Point(reqX, y + 24));
            RenderedShapeCount += 3;
            var unitText = unit.Length > 0 ? " " + unit : "";
            DrawText(dc, $"{symCur} = {curVal:0.00}{unitText} ({symReq} = {reqVal:0.00}{unitText})", gx, y + 36, c, 10.2, c.Ink, false, "left");
        }

        // 基地剖面示意：建物、綠地、透水鋪面、滯洪池
        var groundY = _curTopSafe + 72;
        // The site section uses fixed proportions of the left 40% and does not depend on the
        // values.
        var groundH = Math.Max(44, H - groundY - 34);
        dc.DrawRectangle(c.Soil, MakePen(c.SoilLine, 1.2), new Rect(sx, groundY, sw, groundH));
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 1.6), new Rect(sx + 8, groundY - 40, sw * 0.25, 40));
        dc.DrawRectangle(c.Ok, null, new Rect(sx + sw * 0.3, groundY - 5, sw * 0.22, 7));
        dc.DrawRectangle(c.Warn, MakePen(c.Stroke, 1), new Rect(sx + sw * 0.55, groundY, sw * 0.2, SceneVerticalInset));
        dc.DrawRectangle(c.Water, MakePen(c.Stroke, 1.5), new Rect(sx + sw * 0.78, groundY, sw * 0.18, 26));
        RenderedShapeCount += 5;
        DrawText(dc, ToolSketchText.LandUseLegend, sx + sw / 2, groundY + groundH + 16, c, 9.8, c.Ink, false, "center");

        var gauge1Y = _curTopSafe + 42;
        // The second gauge goes 54% down the remaining height, at least 84 DIPs below the first.
        var gauge2Y = gauge1Y + Math.Max(84, (H - gauge1Y - 48) * 0.54);
        DrawGauge(gauge1Y, ToolSketchText.GaugeRetention, "λ", lambda, "λc", lambdaC, "");
        DrawGauge(gauge2Y, ToolSketchText.GaugeMinDetention, "ΣVc", vc, "Vmin", vMin, "m³");
    }

    // -------- 箱涵／管涵縱剖面 --------
    private void DrawCulvert(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Rise is D for a circle and h otherwise, at least 0.3 m. Elevations are inputs. Headwater
        // depth and elevation come from the output, else the rise and the inlet invert plus
        // headwater.
        var rise = InStr("shape", "box") == "circle" ? Math.Max(0.3, InNum("d", 1.2)) : Math.Max(0.3, InNum("h", 1.8));
        var len = Math.Max(1, InNum("l", 20));
        var eli = InNum("eli", 100);
        var elo = InNum("elo", 99.6);
        var tw = Math.Max(0, InNum("tw", 1));
        var hw = OutNum("hw") ?? rise;
        var hwElev = OutNum("hw_elev") ?? eli + hw;
        // The allowable headwater is optional. Without it, double.MinValue below keeps it out of
        // the maximum.
        var hwAllow = InOpt("hw_allow");
        var zMin = Math.Min(eli, elo) - 0.3 * rise;
        // The vertical range runs from 0.3 rise below the lower invert to 0.28 rise above the
        // highest of: headwater, inlet invert plus 1.48 rise, and allowable headwater.
        var zMax = Math.Max(Math.Max(hwElev, eli + rise * 1.48), hwAllow ?? double.MinValue) + 0.28 * rise;
        // Horizontal positions are fixed: the inlet at 20% of the width (72–112 DIPs) and the
        // outlet mirrored.
        var xIn = Math.Clamp(W * 0.2, 72, 112);
        var xOut = W - xIn;
        var topY = _curTopSafe + 18;
        var botY = H - 38;
        // Y maps elevation to DIPs over a range of at least 0.4 m and a band of at least 40 DIPs.
        double Y(double t) => botY - (t - zMin) / Math.Max(zMax - zMin, 0.4) * Math.Max(40, botY - topY);

        // The embankment top sits 1.38 rise above the higher invert.
        var embank = Math.Max(eli, elo) + rise * 1.38;
        DrawPoly(dc, new[] { new Point(xIn, Y(eli)), new Point(xIn + 22, Y(embank)), new Point(xOut - 22, Y(embank)), new Point(xOut, Y(elo)) }, c.Soil, MakePen(c.SoilLine, 1.4), true);
        // The headwater pool is drawn only when its elevation exceeds the inlet invert. The
        // tailwater is drawn only above 1 cm.
        if (hwElev > eli)
            dc.DrawRectangle(c.Water, null, new Rect(18, Y(hwElev), Math.Max(8, xIn - 18), Math.Max(2, Y(eli) - Y(hwElev))));
        if (tw > 0.01)
            dc.DrawRectangle(c.Water, null, new Rect(xOut, Y(elo + tw), Math.Max(8, W - 18 - xOut), Math.Max(2, Y(elo) - Y(elo + tw))));

        // The barrel is filled with the background brush so it cuts through the embankment fill
        // drawn before it.
        DrawPoly(dc, new[] { new Point(xIn, Y(eli)), new Point(xOut, Y(elo)), new Point(xOut, Y(elo + rise)), new Point(xIn, Y(eli + rise)) }, c.Bg, MakePen(c.Stroke, 2.5), true);
        // Barrel water runs from the lower of headwater and crown at the inlet, to max(tw, 0.52
        // rise) at the outlet, capped at the crown.
        var inWater = Math.Min(hwElev, eli + rise);
        var outWater = Math.Min(elo + Math.Max(tw, rise * 0.52), elo + rise);
        DrawPoly(dc, new[] { new Point(xIn, Y(eli)), new Point(xOut, Y(elo)), new Point(xOut, Y(outWater)), new Point(xIn, Y(inWater)) }, c.Water, null, true);
        var inMid = eli + (inWater - eli) * 0.5;
        var outMid = elo + (outWater - elo) * 0.5;
        // The flow arrow follows mid-depth of the barrel water, between 28% and 72% of the length.
        DrawArrow(dc, new Point(xIn + (xOut - xIn) * 0.28, Y(inMid * 0.72 + outMid * 0.28)), new Point(xIn + (xOut - xIn) * 0.72, Y(inMid * 0.28 + outMid * 0.72)), c.WaterLine, 1.8, 6.0);
        if (hwAllow is { } allow)
        {
            dc.DrawLine(MakePen(c.Ng, 1.6, new double[] { 4, 3 }), new Point(18, Y(allow)), new Point(xIn + 16, Y(allow)));
            RenderedShapeCount++;
        }

        DrawHDim(dc, xIn, xOut, H - 22, $"L = {len:0.0} m (EL = {eli:0.00} → {elo:0.00} m)", c);
        // HW/D comes from the output, else hw/rise. The label sits above whichever is higher on
        // screen: the headwater surface or the crown.
        DrawText(dc, $"HW = {hw:0.00} m (HW/D = {(OutNum("hw_d") ?? hw / rise):0.00})", 18, Math.Min(Y(hwElev) - 6, Y(eli + rise) - 8), c, 10.6, c.WaterLine, true, "left");
    }

    // -------- 樁側向受力 --------
    private void DrawPileLateral(DrawingContext dc, double W, double H, SketchPalette c)
    {
        // Diameter, length and load are inputs. β, head deflection, maximum moment and l0 come
        // from the output, with fixed fallbacks.
        var d = Math.Max(0.2, InNum("d", 1.0));
        var L = Math.Max(2, InNum("l", 20));
        var hLoad = InNum("h", 150);
        var beta = OutNum("beta") ?? 0.4;
        var v0 = OutNum("v0_cm") ?? 0.5;
        var mmax = OutNum("mmax") ?? 100;
        var l0 = OutNum("l0") ?? 4;
        var fixedHead = InStr("head", "free") == "fixed";
        var top = _curTopSafe + 42;
        var yb = H - 24;
        // Z maps depth to y and clamps depths beyond L to the bottom.
        double Z(double z) => top + Math.Min(z, L) / L * Math.Max(40, yb - top);

        // 左：樁在地中深度 L（上端自由或固定）
        var margin = 68.0;
        var soilW = Math.Clamp(W * 0.24, 110, 152);
        dc.DrawRectangle(c.Soil, MakePen(c.SoilLine, 1.0), new Rect(margin, top, soilW, Math.Max(40, yb - top)));
        RenderedShapeCount++;
        var px = margin + soilW * 0.56;
        // The pile is drawn 18 DIPs wide per metre of diameter, clamped to 12–28, and stands 14
        // DIPs above ground. A fixed head adds a cap.
        var shaftW = Math.Clamp(d * 18, 12, 28);
        dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 2), new Rect(px - shaftW / 2, top - SceneVerticalInset, shaftW, Math.Max(40, yb - top + SceneVerticalInset)));
        RenderedShapeCount++;
        if (fixedHead)
        {
            dc.DrawRectangle(c.Conc, MakePen(c.Stroke, 2), new Rect(px - 22, top - 25, 44, 12));
            RenderedShapeCount++;
        }

        // The load arrow points at the pile 8 DIPs above the ground line.
        DrawArrow(dc, new Point(px - shaftW / 2 - 42, top - 8), new Point(px - shaftW / 2 - 2, top - 8), c.Ng, 2.4, 6.2);
        DrawText(dc, $"H = {hLoad:0.0} kN", px - shaftW / 2 - 46, top - 5, c, 10.4, c.Ng, true, "right");
        DrawVDim(dc, margin - 8, top, yb, $"L = {L:0.0} m", c);

        // 右：側向變位沿深度分布，以中心線為基準。
        var dx = Math.Max(margin + soilW + 64, W * 0.66);
        // The deflection plot starts at 66% of the width or further right, and its swing is 26–78
        // DIPs.
        var pxMax = Math.Min(78, Math.Max(26, (W - dx - 22) * 0.78));
        dc.DrawLine(MakePen(c.Muted, 1.2, new double[] { 4, 3 }), new Point(dx, top), new Point(dx, yb));
        RenderedShapeCount++;
        var pts = new List<Point>();
        // The curve samples 37 depths from 0 to L: e^(−βz)·cos βz for a free head, or e^(−βz)·(cos
        // βz + sin βz) for a fixed head. Both equal 1 at the top, drawn as the full swing. β 0.4
        // at z 2 gives about 0.313 (free) or 0.635 (fixed). Negative values swing left of the
        // dashed centre line.
        for (var k = 0; k <= 36; k++)
        {
            var z = k / 36.0 * L;
            var u = beta * z;
            var y = Math.Exp(-u) * (fixedHead ? Math.Cos(u) + Math.Sin(u) : Math.Cos(u));
            pts.Add(new Point(dx + y * pxMax, Z(z)));
        }

        DrawPoly(dc, pts, null, MakePen(c.WaterLine, 2.3), closed: false);
        // The l0 marker is drawn only when l0 lies within the pile length.
        if (l0 <= L)
        {
            dc.DrawEllipse(c.Ng, null, new Point(dx, Z(l0)), 3.5, 3.5);
            RenderedShapeCount++;
            DrawText(dc, $"l0 = {l0:0.00} m", dx + 7, Z(l0) + 4, c, 10.4, c.Ng, true);
        }

        DrawText(dc, $"v0 = {v0:0.000} cm · Mmax = {mmax:0.0} kN·m", dx, _curTopSafe + 16, c, 10.6, c.WaterLine, true, "center");
    }

    // -------- 單位換算：對數尺度比較 --------
    private void DrawUnits(DrawingContext dc, double W, double H, SketchPalette c)
    {
        var labels = new List<(string Name, double Value, string Text)>();
        // Each output value that is finite and non-zero becomes a row. Its name is the label up to
        // the first full-width opening parenthesis, and its text is shown beside the marker.
        if (_out is { } o && o.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Array)
            foreach (var v in vals.EnumerateArray())
            {
                var val = ValueNumber(v.GetProperty("value")) ?? double.NaN;
                if (double.IsFinite(val) && val != 0)
                    labels.Add(((v.GetProperty("label").GetString() ?? "").Split('（')[0], val, v.GetProperty("text").GetString() ?? ""));
            }

        if (labels.Count == 0)
        {
            DrawText(dc, ToolSketchText.LogScalePlaceholder, W / 2, H / 2,
                c, 12, c.Muted, false, "center", false);
            return;
        }

        // Positions use log10 of the magnitude, padded by 0.4 decade each side, so values 1 and
        // 1000 span −0.4 to 3.4. Negative values plot by magnitude.
        var lv = labels.Select(x => Math.Log10(Math.Abs(x.Value))).ToArray();
        var lMin = lv.Min() - 0.4;
        var lMax = lv.Max() + 0.4;
        var x0 = Math.Clamp(W * 0.27, 118, 152);
        var x1 = W - 104;
        double Sp(double lvalue) => x0 + (lvalue - lMin) / Math.Max(lMax - lMin, 1e-6) * Math.Max(40, x1 - x0);
        var top = _curTopSafe + 18;
        // Row spacing shares the height among the rows but stays within 18–28 DIPs.
        var rows = Math.Min(28, Math.Max(18, (H - top - 30) / labels.Count));
        for (var k = 0; k < labels.Count; k++)
        {
            var y = top + k * rows;
            var xpos = Sp(lv[k]);
            dc.DrawLine(MakePen(c.Grid, 1), new Point(x0, y), new Point(x1, y));
            DrawText(dc, labels[k].Name, x0 - 8, y + 4, c, 10.2, c.Ink, false, "right", false);
            dc.DrawLine(MakePen(c.WaterLine, 3.4), new Point(x0, y), new Point(xpos, y));
            dc.DrawEllipse(c.Warn, null, new Point(xpos, y), 3.8, 3.8);
            RenderedShapeCount += 3;
            DrawText(dc, labels[k].Text, xpos + 7, y + 4, c, 10.2, c.Ink, true);
        }

        DrawText(dc, ToolSketchText.LogScaleCaption, W / 2, H - 10, c, 9.8, c.Muted, false, "center", false);
    }

    /// <summary>
    /// Brush roles in positional order. All three constructions in BuildPalette must pass them in
    /// exactly this order.
    /// </summary>
    private sealed record SketchPalette(
        Brush Bg,
        Brush BadgeBg,
        Brush Ink,
        Brush Muted,
        Brush Grid,
        Brush Stroke,
        Brush Water,
        Brush WaterLine,
        Brush Soil,
        Brush SoilLine,
        Brush Conc,
        Brush Accent,
        Brush Ok,
        Brush Ng,
        Brush Warn);
}
