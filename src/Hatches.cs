/*
 * Builds and caches tiled WPF brushes that draw a line-art pattern for a material key, and maps
 * keys to display labels. Brush looks up a cache keyed by key and both colours. On a miss it asks
 * Tile for the tile size plus two geometry groups, one of outlined shapes and one of filled dots.
 * It then layers a background rectangle, the outlines and the dots into a clipped drawing that
 * repeats at pixel scale. Unknown keys get a solid background brush, cached the same way, and
 * Label falls back to the key when the JSON legend lacks it.
 */
#pragma warning disable CA1416, CA1869
// HydroStudio — 地質材質／營造材料使用的材質紋理（line‑art 向量平鋪）
// 紋線/紋點以 Ink（前景）繪製，底材以 Bg（背景）填滿；1 單位 = 1 像素。
// 未知鍵 → 退回實心 Bg。
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace HydroStudio
{
    internal static class Hatches
    {
        /// <summary>鍵 → 顯示用標籤（由 Native.HatchLegend() 驅動；
        /// 不可用時回退以鍵代之）。</summary>
        private static Dictionary<string, string> _labels;
        /// <summary>
        /// Builds the label map once, on first call. The map is assigned before parsing, so if
        /// parsing throws partway, the entries read so far stay and parsing is never retried. A
        /// null key makes the dictionary lookup throw.
        /// </summary>
        public static string Label(string key)
        {
            if (_labels == null)
            {
                _labels = new Dictionary<string, string>();
                try
                {
                    using var doc = JsonDocument.Parse(Native.HatchLegend());
                    // Expects a root object with an "items" array whose elements each have string
                    // "key" and "label" properties. A null string becomes empty, and a repeated
                    // key keeps its last label.
                    foreach (var it in doc.RootElement.GetProperty("items").EnumerateArray())
                        _labels[it.GetProperty("key").GetString() ?? ""] = it.GetProperty("label").GetString() ?? "";
                }
                catch { /* 回退：未登錄鍵以鍵本身作標籤 */ }
            }
            return _labels.TryGetValue(key, out var l) ? l : key;
        }
        /// <summary>
        /// Allocates a new array on every access. Each of the 25 keys has both a size entry and a
        /// drawing case in Tile.
        /// </summary>
        internal static IReadOnlyCollection<string> Keys => new[]{
            "soil","rock","sand_gravel","sand","fill","backfill","aggregate","concrete",
            "clay","sandstone","shale","sand_shale","limestone","andesite","granite","slate",
            "colluvium","laterite","silt","peat",
            "cobble_masonry","gabion","geogrid","permeable_paver","geomembrane"};

        /// <summary>
        /// Keyed on the colours as well as the key, so every distinct background and ink pair gets
        /// its own brush. Entries are never removed, and the dictionary has no locking.
        /// </summary>
        private static readonly Dictionary<(string key, Color bg, Color ink), Brush> Cache = new();

        // ── 對外：以指定 Bg/Ink 取得某材質的 Brush ──────────────────────────────────
        public static Brush Brush(string key, Color bg, Color ink)
        {
            var ck = (key, bg, ink);
            if (Cache.TryGetValue(ck, out var got)) return got;
            // A null result from Tile marks an unregistered key; otherwise the tuple is
            // deconstructed into size and geometry.
            if (Tile(key) is not (var w, var h, var strokes, var dots))
            {   // 未登錄鍵
                var solid = new SolidColorBrush(bg); solid.Freeze();
                return Cache[ck] = solid;
            }

            var ink_ = new SolidColorBrush(ink);
            // Clipping to the tile cuts any shape that crosses the edge, so the neighbouring
            // tile's copy completes it. Example: cobble_masonry ellipses centred at x=0 and x=16
            // show as halves that join across the seam.
            var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(new Rect(0, 0, w, h)) };
            // Added first so the ink layers paint over it; the order is background, outlines,
            // dots.
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(bg), null, new RectangleGeometry(new Rect(0, 0, w, h))));
            // Outlines use a 0.7-wide pen with no fill, while dots are filled with no pen, both in
            // the same ink brush.
            var outline = new GeometryDrawing(null, new Pen(ink_, 0.7), strokes);
            var fill    = new GeometryDrawing(ink_, null, dots);
            group.Children.Add(outline);
            group.Children.Add(fill);

            // Viewport and Viewbox are the same absolute rectangle with Stretch None, so one unit
            // is one pixel. Example: sand repeats every 10 by 10 units whatever size the filled
            // area has.
            var brush = new DrawingBrush(group)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, w, h),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, w, h),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            // Freezing lets the single cached instance be shared and reused without further
            // changes.
            brush.Freeze();
            return Cache[ck] = brush;
        }

        // ── 各材質的平鋪尺寸與紋線／紋點幾何；未登錄鍵 → null ────
        private static (double w, double h, Geometry strokes, Geometry dots)? Tile(string key)
        {
            // Line, circle, ellipse and path helpers add to the stroke group, so those shapes are
            // outlined; D adds to the dot group, so its circles are filled.
            var stroke = new GeometryGroup();
            var dot = new GeometryGroup();
            void L(double x1, double y1, double x2, double y2) => stroke.Children.Add(new LineGeometry(new System.Windows.Point(x1, y1), new System.Windows.Point(x2, y2)));
            void C(double x, double y, double r) => stroke.Children.Add(new EllipseGeometry(new System.Windows.Point(x, y), r, r));
            void E(double x, double y, double rx, double ry) => stroke.Children.Add(new EllipseGeometry(new System.Windows.Point(x, y), rx, ry));
            void D(double x, double y, double r) => dot.Children.Add(new EllipseGeometry(new System.Windows.Point(x, y), r, r));
            void P(string s) => stroke.Children.Add(Geometry.Parse(s));
            (double w, double h) = key switch {
                "soil" => (16.0, 10.0),
                "rock"        => (16, 12),
                "sand_gravel" => (14, 14),
                "sand"        => (10, 10),
                "fill"        => (8, 8),
                "backfill"    => (16, 12),
                "aggregate"   => (14, 14),
                "concrete"    => (16, 14),
                "clay"        => (12, 6),
                "sandstone"   => (16, 14),
                "shale"       => (14, 8),
                "sand_shale"  => (16, 12),
                "limestone"   => (16, 12),
                "andesite"    => (14, 12),
                "granite"     => (14, 12),
                "slate"       => (16, 10),
                "colluvium"   => (16, 14),
                "laterite"    => (16, 12),
                "silt"        => (14, 10),
                "peat"        => (14, 10),
                "cobble_masonry" => (16, 12),
                "gabion"         => (16, 12),
                "geogrid"        => (16, 10),
                "permeable_paver" => (16, 12),
                "geomembrane" => (16, 8),
                _ => default((double, double)),
            };
            // The size switch returns (0, 0) for an unknown key, so a zero width serves as the
            // not-registered signal.
            if (w == 0) return null;

            // Must stay in step with the size switch; a key with a size but no case here still
            // returns null.
            switch (key)
            {
                case "soil":                L(1, 8, 4, 4); L(3.5, 8, 6.5, 4); L(9.5, 4, 12.5, 8); L(12, 4, 15, 8); break;
                case "rock":                P(""); L(11, 5, 11, 10); L(13.5, 5, 13.5, 10); break;
                case "sand_gravel":         D(2, 3, .7); D(9, 2, .7); D(6, 11.5, .7); D(12, 6, .7); C(5, 6, 1.8); C(11, 11.5, 1.8); break;
                case "sand":                D(2, 2, .6); D(7, 3, .6); D(4, 7, .6); D(9, 8, .6); break;
                // In the 8 by 8 tile, the main diagonal runs corner to corner. The short stubs at
                // (-1,1)-(1,-1) and (7,9)-(9,7) are clipped to the corners so the diagonals look
                // continuous across tile borders.
                case "fill":                L(0, 8, 8, 0); L(-1, 1, 1, -1); L(7, 9, 9, 7); break;
                case "backfill":            D(2, 3, .6); D(13, 2, .6); D(9, 5, .6); L(3, 11, 5, 8); L(5.5, 11, 7.5, 8); L(8, 11, 10, 8); break;
                case "aggregate":           P(""); D(10, 3, .6); D(3, 11, .6); D(6, 9, .6); break;
                case "concrete":            E(5, 5, 2.4, 1.4); E(12, 10, 1.8, 1.1); D(10, 3, .6); D(2, 11, .6); D(7, 12, .6); D(14, 5, .6); break;
                case "clay":                L(1, 3, 8, 3); break;
                case "sandstone":           D(3, 3, .6); D(11, 2, .6); D(7, 7.5, .6); D(14.5, 9, .6); D(2, 11.5, .6); D(10, 12.5, .6); break;
                case "shale":               L(1, 2, 6, 2); L(8, 2, 13, 2); L(0, 6, 4, 6); L(6, 6, 11, 6); break;
                case "sand_shale":          L(0, 3, 16, 3); L(2, 6, 8, 6); L(10, 6, 15, 6); L(0, 9, 16, 9); D(3, 11, .6); D(8, 11, .6); D(13, 11, .6); break;
                case "limestone":           L(0, 6, 16, 6); L(0, 12, 16, 12); L(6, 0, 6, 6); L(13, 6, 13, 12); break;
                case "andesite":            L(2, 3, 4, 6); L(4, 6, 6, 3); L(9, 8, 11, 11); L(11, 11, 13, 8); break;
                case "granite":             L(2, 4, 6, 4); L(4, 2, 4, 6); L(9, 9, 13, 9); L(11, 7, 11, 11); break;
                case "slate":               L(1, 8, 7, 2); L(5, 9, 11, 3); L(9, 8, 15, 2); break;
                case "colluvium":           P(""); D(11, 4, .7); D(3, 12, .7); D(7, 10, .7); break;
                case "laterite":            C(5, 5, 2); C(12, 9, 1.6); L(9, 4, 14, 4); L(1, 10, 7, 10); break;
                case "silt":                L(1, 3, 6, 3); L(8, 7, 13, 7); D(10, 3, .5); D(3, 7, .5); break;
                case "peat":                L(2, 5, 7, 5); L(4.5, 3, 4.5, 7); L(9, 8, 13, 6); L(9, 6, 13, 8); break;
                // ─ 營造材料 ─
                case "cobble_masonry":      E(4, 3, 3.6, 2.5); E(12, 3, 3.6, 2.5); E(8, 9, 3.6, 2.5); E(0, 9, 3.6, 2.5); E(16, 9, 3.6, 2.5); break;
                case "gabion":              P(""); C(6.5, 6, 1.6); C(10, 6.5, 1.4); break;
                case "geogrid":             L(0, 5, 16, 5); P(""); break;
                case "permeable_paver":     L(0, 5, 16, 5); L(5, 0, 5, 5); L(11, 0, 11, 5); D(3, 8.5, .7); D(8, 10, .7); D(13, 8, .7); break;
                // The middle row at y=4 is three 3-unit dashes at 1, 7 and 13. The last dash ends
                // on the tile edge, so with tiling the row reads as evenly spaced dashes.
                case "geomembrane":         L(0, 2, 16, 2); L(0, 6, 16, 6); L(1, 4, 4, 4); L(7, 4, 10, 4); L(13, 4, 16, 4); break;
                default:                    return null;
            }
            // The groups are returned unfrozen; Brush freezes them together with the brush that
            // contains them.
            return (w, h, stroke, dot);
        }
    }
}
#pragma warning restore CA1416, CA1869
