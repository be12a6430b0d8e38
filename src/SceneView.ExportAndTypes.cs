/*
 * Renders the 3D viewport offscreen into a PNG report image and declares the runtime types the
 * scene view uses for mesh nodes, animation tracks, strata, member cards and colorbars, plus the
 * colorbar overlay element. The export draws a background, a grid, the viewport through a
 * VisualBrush and an optional watermark into one DrawingVisual. It then rasterises that visual
 * with RenderTargetBitmap and encodes it as PNG. Each overlay setter stores its value and calls
 * InvalidateVisual, so the next render picks it up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HydroStudio;

public sealed partial class SceneView : Border
{
    /// <summary>
    /// 匯出「戰術報告 4K」：以 <see cref="DrawingVisual"/> + <see cref="RenderTargetBitmap"/> 將目前 3D 視口離線渲染成一張 PNG，
    /// 非透明時先畫深色漸層底與 80 px 格線。視圖未顯示時拋出例外。
    /// </summary>
    /// <param name="outputPath">輸出 PNG 路徑；資料夾不存在時自動建立。</param>
    /// <param name="transparentBackground">true 時不畫底色與格線。</param>
    /// <param name="isLicensed">授權 false（試用）時輸出 1280×720，並疊金色半透明試用字樣；授權時輸出 4000×2250、不疊字。</param>
    /// <returns>輸出影像的寬與高。</returns>
    public (int w, int h) ExportTactical4kPng(string outputPath, bool transparentBackground = false, bool isLicensed = true)
    {
        // The size check comes first because a hidden or tiny viewport would give the VisualBrush
        // nothing usable to paint.
        if (!IsVisible || ActualWidth < 16 || ActualHeight < 16)
            throw new InvalidOperationException(SceneViewText.Export4kNotShown);
        // Both sizes are 16:9, so the grid and watermark layout only changes in scale.
        int w = isLicensed ? 4000 : 1280, h = isLicensed ? 2250 : 720;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            if (!transparentBackground)
            {
                // An angle of 90 gives a vertical gradient from the first colour to the second.
                var bg = new LinearGradientBrush(Color.FromRgb(9, 14, 20), Color.FromRgb(13, 25, 34), 90);
                dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));
                var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(20, 110, 200, 240)), 1);
                // At 4000×2250 this draws 50 vertical lines (x = 0 to 3920) and 29 horizontal
                // lines (y = 0 to 2240), at alpha 20 so they stay faint.
                for (int x = 0; x < w; x += 80) dc.DrawLine(gridPen, new Point(x, 0), new Point(x, h));
                for (int y = 0; y < h; y += 80) dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));
            }
            // 以 VisualBrush 將 3D 視口等比例鋪滿整張輸出圖。
            if (ActualWidth >= 16 && ActualHeight >= 16)
            {
                // Uniform keeps the viewport's aspect ratio, so a viewport that is not 16:9 leaves
                // bands where the background, or transparency, shows.
                var brush = new VisualBrush(_vp) { Stretch = Stretch.Uniform };
                dc.DrawRectangle(brush, null, new Rect(0, 0, w, h));
            }
            // 試用版水印（未授權時疊全屏半透明金色大字）；授權後不疊。
            if (!isLicensed)
            {
                var wm = new SolidColorBrush(Color.FromArgb(95, 255, 196, 60));
                var ft = new FormattedText(SceneViewText.TrialWatermark, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                           new Typeface("Microsoft JhengHei UI"), 42, wm, 1.0);
                // The text is rotated by -22 degrees about the image centre, and the tiling loops
                // start 200 units outside each edge so the rotated corners are still covered; the
                // Pop below must match this push.
                dc.PushTransform(new RotateTransform(-22, w * 0.5, h * 0.5));
                for (int y = -200; y < h + 200; y += 220)
                    for (int x = -200; x < w + 200; x += 620)
                        dc.DrawText(ft, new Point(x, y));
                dc.Pop();
            }
        }
        // At 96 DPI one drawing unit equals one output pixel, and Pbgra32 keeps the alpha channel
        // that the transparent option relies on.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        var dir = Path.GetDirectoryName(outputPath);
        // GetDirectoryName is empty for a bare file name, which then writes to the current
        // directory, and CreateDirectory does nothing when the folder already exists.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // File.Create overwrites any existing file at the path.
        using (var fs = File.Create(outputPath)) enc.Save(fs);
        return (w, h);
    }

    private static readonly double[] ContourChoices = { 0, -1, 0.5, 1, 2, 5 };

    /// <summary>
    /// The case-insensitive comparer lets ".GLB" and ".glb" match the same entry.
    /// </summary>
    private static readonly HashSet<string> SupportedBimExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".gltf", ".glb", ".obj", ".stl", ".dxf", ".ifc"
    };

    /// <summary>
    /// Per-node mesh state; Scale, RotY (a rotation about the Y axis) and Translate start as
    /// identity transforms, while Base and Cur start empty.
    /// </summary>
    private sealed class NodeRt
    {
        public Point3D[] Target;
        public float[][] FramesZ;
        public Point3D Origin;
        public GeometryModel3D Model;
        public MaterialGroup Mat;
        public Int32Collection OrigIdx;
        public bool Animated;
        public bool ZOnly;
        public List<(int, int, double)> Cuts;
        public List<(int, int)> CapSegs;
        public Point[] Uv;
        public float[][] FramesXyz;
        public string Name = "";
        public ScaleTransform3D Scale = new ScaleTransform3D(1, 1, 1);
        public AxisAngleRotation3D RotY = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
        public TranslateTransform3D Translate = new TranslateTransform3D();
        public MeshGeometry3D Mesh = new MeshGeometry3D();
        public Point3D[] Base = Array.Empty<Point3D>();
        public Point3D[] Cur = Array.Empty<Point3D>();
    }

    internal sealed class TrackRt
    {
        public int Node;
        public string Type = "";
        public double[] Times = Array.Empty<double>();
        public double[][] Values = Array.Empty<double[]>();
    }

    public sealed class AnimRt
    {
        public double? RealHoursPerSecond;
        public double RealHoursOffset;
        public double Duration;
        internal Func<string> LocalizedName;
        internal Func<string> LocalizedDescription;
        internal bool FromExternalModel;

        /// <summary>
        /// The fallback also applies when the delegate is set but returns null.
        /// </summary>
        public string DisplayName => LocalizedName?.Invoke() ?? CoreText.Pick(Name);

        public string DisplayDescription => LocalizedDescription?.Invoke() ?? CoreText.Pick(Description);

        /// <summary>
        /// Returning DisplayName lets list controls that call ToString show the localized name.
        /// </summary>
        public override string ToString() => DisplayName;

        public string Name = "";
        public string Description = "";
        internal List<TrackRt> Tracks = new List<TrackRt>();
    }

    internal sealed class StratumRt
    {
        public Color Color;
        public string Name = "";
        public (double x, double y, double elev)[] Points = Array.Empty<(double, double, double)>();
    }

    internal sealed record MemberCardData(
        string MemberId,
        string Section,
        string LevelText,
        string NuText,
        string NallText,
        double? Dc,
        string DcText,
        string Verdict,
        string Basis,
        string Note = "",
        string BasisOriginal = "");

    internal sealed record ColorbarSpec(
        string Title,
        string Unit,
        double Min,
        double Max,
        IReadOnlyList<(double, Color)> Stops,
        IReadOnlyList<(double, string)> Marks,
        string Source,
        bool Available = true,
        string Reason = "",
        string SourceOriginal = "");

    internal sealed partial class QuantColorbarOverlay : FrameworkElement
    {
        private int _mode;
        private ColorbarSpec _spec;
        private string _attribution;

        internal void SetNotes(IReadOnlyList<string> notes)
        {
            _notes = notes;
            InvalidateVisual();
        }

        private IReadOnlyList<string> _notes = Array.Empty<string>();
        private Rect _panelRect = Rect.Empty;

        internal List<string> LastDrawnTexts { get; } = new List<string>();

        public QuantColorbarOverlay()
        {
            // Hit testing is enabled here but narrowed by HitTestCore.
            IsHitTestVisible = true;
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters p)
        {
            // Hits count only inside the panel and only while a tooltip exists; everywhere else
            // the overlay lets input pass through to the elements underneath.
            if (_panelRect.IsEmpty || !_panelRect.Contains(p.HitPoint) || ToolTip == null)
                return null;
            return new PointHitTestResult(this, p.HitPoint);
        }

        internal int Mode => _mode;

        internal ColorbarSpec Spec => _spec;

        internal string Attribution => _attribution;

        internal void SetSpec(int mode, ColorbarSpec spec)
        {
            _mode = mode;
            _spec = spec;
            // A null spec or an empty SourceOriginal clears the tooltip, which also switches off
            // hit testing through HitTestCore.
            ToolTip = string.IsNullOrEmpty(spec?.SourceOriginal) ? null : spec.SourceOriginal;
            InvalidateVisual();
        }

        internal void SetAttribution(string text)
        {
            _attribution = text;
            InvalidateVisual();
        }
    }
}
