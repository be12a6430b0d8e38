/*
 * Draws two kinds of section on a self-painted WPF element. RenderMse takes the stored result in
 * _mse (external forces, reinforcement levels, checks and load combinations) and paints the soil
 * blocks, the facing panel, one line per reinforcement level, the failure polyline, an optional
 * pressure diagram, dimensions, a summary and a legend, adding text to _notes as it goes.
 * LoadProfile resets the view and stores the profile, the test data and one hatch id per unit,
 * which HatchFromName chooses. It then uses BoreDepth to find the elevation range and sets _w,
 * _view and _vex before asking for a redraw. BoreDepth reads _profTests, so the tests must be
 * copied in before the range is computed.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
namespace HydroStudio;

// 自行繪製的剖面圖元件。座標系為工程座標（x 向右、z 向上）。
//   ─ MSE：RenderMse 繪製剖面、加勁層、潛在破壞面與受力。
//   ─ 地質剖面：LoadProfile 載入土層與試驗資料並決定繪圖範圍。
public sealed partial class SectionView : FrameworkElement
    {
/// <summary>
/// Needs _mse to hold an element and _w to be non-empty; otherwise it draws only the "incomplete"
/// message. All geometry is given in world metres and goes through ToScreen.
/// </summary>
private void RenderMse(DrawingContext dc)
        {
            Point P(double ex, double fb) => ToScreen(ex, fb);
            // Builds one closed, filled figure: the first point opens it and every later point
            // adds a segment; an empty sequence gives an empty geometry.
            StreamGeometry Poly(IEnumerable<Point> pts)
            {
                var g = new StreamGeometry();
                using (var c = g.Open()) { bool s = true;
                    foreach (var q in pts) { if (s) { c.BeginFigure(P(q.X, q.Y), true, true); s = false; } else c.LineTo(P(q.X, q.Y), true, false); }
                }
                return g;
            }
            var ink = InkBrush; var mut = MutedBrush; var csr = CrimsonBrush; var grn = GreenBrush;
            double cw = ActualWidth, ch2 = ActualHeight;
            if (_mse is not JsonElement mrd || _w.IsEmpty) { dc.DrawText(Text(SectionViewText.MseIncomplete, 14, mut), new Point(20, 20)); return; }
            // Le is twice v1_x, so v1_x = 3.5 gives a 7 m reinforced length. If h_back is not
            // finite, the back height falls back to the wall height h.
            var ext = mrd.GetProperty("external"); var fces = ext.GetProperty("forces"); double h = Num(fces, "height"); double Le = 2 * Num(fces, "v1_x"); double hb = Num(fces, "h_back"); if (!double.IsFinite(hb)) hb = h;

            // The clip leaves a 36 px band at the top and a 40 px band at the bottom. The title
            // and summary are drawn after the matching Pop, so they stay unclipped.
            dc.PushClip(new RectangleGeometry(new Rect(ML - 4, 36, cw - ML - MR + 8, ch2 - 40 - 40 + 8)));
            // Retained soil reaches 1.25 h past the reinforced zone; with h = 6 and Le = 7 it ends
            // at x = 14.5.
            double tailEnd = Le + 1.25 * h;
            // 地表
            dc.DrawGeometry(Fill("soil", SubsoilBg, HatchInk), null, Poly(new[] { new Point(_w.Left, 0), new Point(_w.Right, 0), new Point(_w.Right, _w.Y), new Point(_w.Left, _w.Y) }));
            // 後土（上段）與背側尾土
            dc.DrawGeometry(Fill("soil", SoilColors[1], HatchInk), new Pen(mut, .6), Poly(new[] { new Point(Le, 0), new Point(tailEnd, 0), new Point(tailEnd, hb), new Point(Le, hb) }));
            // The reinforced fill is painted after the retained soil so its outline sits on top at
            // x = Le.
            dc.DrawGeometry(Fill("backfill", SoilColors[0], HatchInk), new Pen(ink, 1), Poly(new[] { new Point(0, 0), new Point(Le, 0), new Point(Le, h), new Point(0, h) }));
            // 加腹（變高跟牆：腹板由 H 做到 h_back）
            if (hb > h + 1e-6) dc.DrawGeometry(Fill("soil", SoilColors[1], HatchInk), new Pen(mut, .6), Poly(new[] { new Point(0, h), new Point(Le, h), new Point(Le, hb) }));
            // 預鑄板
            double panel = Math.Max(.12, .025 * h);
            // The panel is 2.5 % of h thick but never less than 0.12 m; h = 8 gives 0.2 m.
            dc.DrawGeometry(Fill("concrete", ConcreteBg, ConcreteInk), new Pen(ink, 1.2), Poly(new[] { new Point(-panel, 0), new Point(0, 0), new Point(0, h), new Point(-panel, h) }));
            // 埋置：地表至 embed 的填土條，邊界升土面
            if (_mseEmbed > 0) { dc.DrawGeometry(Fill("soil", SoilColors[1], HatchInk), null, Poly(new[] { new Point(_w.Left, 0), new Point(-panel, 0), new Point(-panel, _mseEmbed), new Point(_w.Left, _mseEmbed) })); dc.DrawLine(new Pen(GroundLineBrush, 1.4), P(_w.Left, _mseEmbed), P(-panel, _mseEmbed)); }
            DrawFlash(dc, new[] { new[] { new Point(0, 0), new Point(Le, 0), new Point(Le, h), new Point(0, h) } }, true);

            // 活動楔／抗拔區／最危險滑動面
            var checks = mrd.GetProperty("checks").EnumerateArray().ToList();
            var levels = mrd.GetProperty("levels").EnumerateArray().ToList();
            // Holds the 1-based numbers of failed levels for the summary line.
            var crit = new List<int>();
            var lastPts = new List<Point>();
            var amber = CanvasThemePalette.Brush(229, 115, 115);
            for (int i = 0; i < levels.Count; i++)
            {
                // z is measured down from the top, so fb = h − z is the elevation: h = 6 and z = 2
                // give 4. la is clamped into [0, Le].
                var lv = levels[i]; double z = Num(lv, "z"); double la = Math.Clamp(Num(lv, "la"), 0, Le); double fb = h - z;
                // A level is failed when some check whose item text starts with its ordinal label
                // has pass = false and is not flagged advisory. The match depends on that text
                // prefix.
                bool bad = checks.Any(c => (c.GetProperty("item").GetString() ?? "").StartsWith($"第 {i + 1} 層") && !c.GetProperty("pass").GetBoolean() && !(c.TryGetProperty("advisory", out var a) && a.GetBoolean()));
                if (bad) crit.Add(i + 1);
                // 活動/抗拔界面
                dc.DrawLine(new Pen(bad ? csr : amber, 2.2) { DashStyle = DashStyles.Dash }, P(0, fb), P(la, fb));
                dc.DrawLine(new Pen(bad ? csr : grn, 2.6), P(la, fb), P(Le, fb));
                lastPts.Add(new Point(la, fb));
                string note = SectionViewText.MseLevelNote(i + 1, Num(lv, "tmax"), Num(lv, "tension_ratio"), Num(lv, "pullout_ratio"), bad);
                // The label is right-aligned at x = Le just above the line. It is held at least 4
                // px right of the face so it never runs past x = 0.
                var ft2 = Text(SectionViewText.MseLevelLabel(i + 1, Num(lv, "tension_ratio"), Num(lv, "pullout_ratio"), bad), 10, bad ? csr : ink, bad); var a3 = P(Le, fb); Halo(dc, ft2, new Point(Math.Max(P(0, 0).X + 4, a3.X - ft2.Width - 6), a3.Y - ft2.Height - 1));
                _notes.Add(note);
            }
            // 潛在破壞面（多折線，不取平均）
            if (lastPts.Count > 0)
            {
                // Sorting by elevation and putting the toe (0,0) first makes the polyline climb
                // from the toe through each level's la point in height order.
                var pts = lastPts.OrderBy(p => p.Y).ToList(); pts.Insert(0, new Point(0, 0));
                var path = new StreamGeometry();
                using (var c = path.Open()) { c.BeginFigure(P(pts[0].X, pts[0].Y), false, false); foreach (var q in pts.Skip(1)) c.LineTo(P(q.X, q.Y), true, false); }
                dc.DrawGeometry(null, new Pen(csr, 1.4) { DashStyle = new DashStyle([6.0, 3, 1.5, 3], 0) }, path);
            }

            // 受力箭號與荷重：繪於加勁區背面（x = L）
            double f1 = Num(fces, "f1"), f2 = Num(fces, "f2");
            // The pressure diagram needs the toggle on, a finite f1 and hb > 0, since hb is the
            // divisor below.
            if (_showStress && double.IsFinite(f1) && hb > 0)
            {
                DrawnLayers.Add("stress");
                // 荷重大小：假想面高度取 hb（含加腹）
                double lim = hb;
                // 2·f1/hb is the base ordinate of a triangle whose area equals f1, and f2/hb is a
                // uniform strip of area f2. For f1 = 60, f2 = 18 and hb = 6: s1 = 20, s2 = 3 and
                // smax = 23.
                double s1 = 2 * f1 / lim, s2 = double.IsFinite(f2) ? f2 / lim : 0, smax = s1 + s2;
                // Scales the widest ordinate to 0.55 h of world width; zero or negative smax gives
                // scale 0.
                double sc = smax > 0 ? .55 * h / smax : 0; double bx = Le;
                var bkb = BrownForceBrush;
                var stressInk = IsDarkCanvas ? BrownForceBrush : CanvasThemePalette.Brush(78, 52, 46);
                // The surcharge quadrilateral sits on the triangle: at the base it spans s1 to
                // smax and at the top it is s2 wide, so the two together outline a trapezoid.
                dc.DrawGeometry(CanvasThemePalette.Brush(205, 141, 110, 99), new Pen(bkb, 1), Poly(new[] { new Point(bx, hb), new Point(bx, 0), new Point(bx + s1 * sc, 0) })); if (s2 > 0) dc.DrawGeometry(CanvasThemePalette.Brush(205, 255, 183, 77), new Pen(OrangeBrush, .8), Poly(new[] { new Point(bx + s1 * sc, 0), new Point(bx + smax * sc, 0), new Point(bx + s2 * sc, hb), new Point(bx, hb) }));
                var st = Text($"{s1 + s2:0.0} kPa", 10.5, stressInk, true); Halo(dc, st, new Point(P(bx + smax * sc, 0).X + 4, P(0, 0).Y - st.Height - 2));
                // Arrows are placed at hb/3 for the triangular earth-pressure resultant and at
                // hb/2 for the uniform surcharge, pointing 70 px left onto the back face. Forces
                // that are not finite or not positive are skipped.
                foreach (var (fv, fy, fn) in new[] { (f1, hb / 3.0, SectionViewText.F1EarthPressure), (f2, hb / 2.0, SectionViewText.F2Surcharge) }) { if (!double.IsFinite(fv) || fv <= 0) continue; var p0 = P(bx, fy); Arrow(dc, new Point(p0.X + 70, p0.Y), p0, bkb, 2.2, 9); var ft3 = Text($"{fn} = {fv:0.0}", 10.5, bkb, true); Halo(dc, ft3, new Point(p0.X + 8, p0.Y - ft3.Height - 2)); _notes.Add($"{fn} = {fv:0.0}"); }
            }

            // 尺寸
            DimV(dc, 0, h, -panel, -panel - .30 * h, $"H = {h:0.00} m", ink); DimH(dc, 0, Le, 0, -.33 * h, $"L = {Le:0.00} m", ink);
            if (_mseEmbed > 0) DimV(dc, 0, _mseEmbed, -panel, -panel - .12 * h, SectionViewText.EmbedDepth(_mseEmbed), ink);
            // Closes the clip pushed before the ground was drawn.
            dc.Pop();

            // 標題與摘要
            dc.DrawText(Text(_title, 14, ink, true), new Point(ML, 10));
            // The worst combination is the one with the lowest sliding_ratio. An empty array gives
            // a default element whose ValueKind is not Object, so the combination text becomes
            // empty.
            var combos = ext.GetProperty("combinations").EnumerateArray().ToList(); var worst = combos.OrderBy(c => Num(c, "sliding_ratio")).FirstOrDefault();
            string worstS = worst.ValueKind == JsonValueKind.Object ? SectionViewText.MseComboSummary(worst.GetProperty("name").GetString(), Num(worst, "sliding_ratio"), Num(worst, "e"), Num(worst, "sigma_v")) : "";
            // The summary turns crimson as soon as any level has failed.
            dc.DrawText(Text(SectionViewText.MseSummary(Num(mrd, "ka_r"), Num(mrd, "kab"), worstS, levels.Count, crit), 12, crit.Count > 0 ? csr : mut), new Point(ML, ch2 - 40 + 10));

            // 圖例
            double lx = cw - MR + 16, ly = 40;
            dc.DrawText(Text(SectionViewText.LegendMaterialsHatch, 12, ink, true), new Point(lx, ly)); ly += 20;
            // The swatches reuse the same hatch ids and colours as the section, so changing a fill
            // above means changing it here too.
            foreach (var (b, lbl) in new[] { (Hatches.Brush("backfill", SoilColors[0], HatchInk), SectionViewText.LegendMseFill(Hatches.Label("backfill"))), (Hatches.Brush("soil", SoilColors[1], HatchInk), SectionViewText.LegendBackfill(Hatches.Label("soil"))), (Hatches.Brush("concrete", ConcreteBg, ConcreteInk), SectionViewText.LegendFacing(Hatches.Label("concrete"))) }) { LegendSwatch(dc, b, lx, ly); dc.DrawText(Text(lbl, 10.5, ink), new Point(lx + 28, ly + 1)); ly += 20; }
            ly += 6; dc.DrawText(Text(SectionViewText.LegendReinforcement, 12, ink, true), new Point(lx, ly)); ly += 20;
            // These legend strokes copy the pens used for the level lines and the failure polyline
            // and must be kept in step with them.
            dc.DrawLine(new Pen(amber, 2.2) { DashStyle = DashStyles.Dash }, new Point(lx, ly + 8), new Point(lx + 18, ly + 8)); dc.DrawText(Text(SectionViewText.ActiveZoneLa, 11, ink), new Point(lx + 26, ly)); ly += 18;
            dc.DrawLine(new Pen(grn, 2.6), new Point(lx, ly + 8), new Point(lx + 18, ly + 8)); dc.DrawText(Text(SectionViewText.ResistantZoneLe, 11, ink), new Point(lx + 26, ly)); ly += 18;
            dc.DrawLine(new Pen(csr, 1.4) { DashStyle = new DashStyle([6.0, 3, 1.5, 3], 0) }, new Point(lx, ly + 8), new Point(lx + 18, ly + 8)); dc.DrawText(Text(SectionViewText.PotentialFailureSurface, 11, ink), new Point(lx + 26, ly)); ly += 18;
            dc.DrawLine(new Pen(csr, 2.6), new Point(lx, ly + 8), new Point(lx + 18, ly + 8)); dc.DrawText(Text(SectionViewText.RedTensionPulloutFails, 11, ink), new Point(lx + 26, ly));
        }

        // 載入地層剖面：土層名稱、圖紋與試驗資料，並決定繪圖範圍
        public void LoadProfile(
            string title,
            JsonElement profile,
            IReadOnlyDictionary<string, List<(double Depth, double N)>> tests)
        {
            // Clear runs first so the profile fields below start empty. Clone lets the element
            // outlive the JsonDocument that produced it.
            Clear(); _profileMode = true; _prof = profile.Clone(); _title = title;
            // Copies tests by key and overwrites existing keys; BoreDepth depends on this having
            // already happened.
            foreach (var kv in tests) _profTests[kv.Key] = kv.Value;
            var units = profile.GetProperty("units").EnumerateArray().Select(u => u.GetString() ?? "").ToList();
            // Without slope_model the layer list is empty and every unit keeps its own name.
            var layersJson = profile.TryGetProperty("slope_model", out var slope) && slope.ValueKind == JsonValueKind.Object
                ? slope.GetProperty("layers").EnumerateArray().ToList()
                : new List<JsonElement>();
            for (int i = 0; i < units.Count; i++)
            {
                // Layers are paired with units by index. A layer's soil.name is used when present,
                // otherwise the unit string.
                string name = i < layersJson.Count && layersJson[i].TryGetProperty("soil", out var so) && so.TryGetProperty("name", out var sn)
                    ? sn.GetString() ?? units[i] : units[i];
                _profUnits.Add(units[i]); _profHatches.Add(HatchFromName(name));
            }
            // 幾何範圍
            var d = profile.GetProperty("profile");
            var ground = Pts(d.GetProperty("ground"));
            double length = Num(d, "length");
            // With fewer than two ground points, or a length that is zero, negative or NaN, the
            // range is left as it is and only a redraw is requested.
            if (ground.Length < 2 || !(length > 0)) { InvalidateVisual(); return; }
            double zTop = ground.Max(p => p.Y), zBot = ground.Min(p => p.Y);
            foreach (var bs in d.GetProperty("bottoms").EnumerateArray()) zBot = Math.Min(zBot, Pts(bs).Min(p => p.Y));
            foreach (var bore in d.GetProperty("bores").EnumerateArray())
            {
                double gz = Num(bore, "ground_z");
                zBot = Math.Min(zBot, gz - BoreDepth(bore));
            }
            // Span is at least 1 m so the padding and exaggeration stay finite.
            double span = Math.Max(1, zTop - zBot);
            // More room is left above than below: a 20 m span is extended 2.4 m down and 4.4 m up.
            zBot -= Math.Max(2, .12 * span); zTop += Math.Max(2, .22 * span);
            // Gives length / (1.5 × height), rounded to the nearest 0.5 and clamped to 1–5; length
            // 90 and height 30 give 2.
            _vex = Math.Clamp(Math.Round(length / ((zTop - zBot) * 1.5) * 2) / 2, 1, 5);
            // Adds 3 % of the length as a margin on each side.
            _w = _view = new Rect(-.03 * length, zBot, length * 1.06, zTop - zBot);
            InvalidateVisual();
        }

        /// <summary>
        /// Returns the bore's depth below ground_z: the deepest numeric bottoms_z and the deepest
        /// test depth recorded under its name. When neither gives a positive value it returns 10.
        /// </summary>
        private double BoreDepth(JsonElement bore)
        {
            double gz = Num(bore, "ground_z");
            double deep = 0;
            // Entries that are not numbers are skipped; ground_z 50 with bottoms 42 and 35 gives
            // 15.
            foreach (var b in bore.GetProperty("bottoms_z").EnumerateArray()) if (b.ValueKind == JsonValueKind.Number) deep = Math.Max(deep, gz - b.GetDouble());
            if (_profTests.TryGetValue(bore.GetProperty("name").GetString() ?? "", out var tests) && tests.Count > 0) deep = Math.Max(deep, tests.Max(t => t.Depth));
            return deep > 0 ? deep : 10;
        }

        // 將土層名稱對映至 Hatches 圖案 id（僅供剖面紋理挑選）
        internal static string HatchFromName(string name)
        {
            bool contains(params string[] ws)
            {
                foreach (string w in ws)
                {
                    if (name!.Contains(w)) return true;
                }
                return false;
            }

            // Returns the earliest position of any listed word, or −1 when none occurs.
            int indexOf(params string[] ws)
            {
                int best = -1;
                foreach (string w in ws)
                {
                    int k = name!.IndexOf(w, StringComparison.Ordinal);
                    if (k >= 0 && (best < 0 || k < best)) best = k;
                }
                return best;
            }

            // The first match wins, so specific materials are tested before broad terms such as 岩,
            // 黏 or 砂.
            if (contains("不透水膜", "HDPE", "皂土毯", "防水毯")) return "geomembrane";
            if (contains("透水鋪面", "連鎖磚", "植草磚")) return "permeable_paver";
            if (contains("加勁", "格網", "地工格網")) return "geogrid";
            if (contains("蛇籠", "石籠", "箱籠")) return "gabion";
            if (contains("漿砌卵石", "砌卵石", "卵石護坡")) return "cobble_masonry";
            if (contains("泥炭", "腐植", "有機質")) return "peat";
            // looksClay holds only when both words occur and the clay word comes later, for
            // example 粉土質黏土 (silt at 0, clay at 3).
            int clayAt = indexOf("黏土", "粘土"), siltAt = indexOf("粉土", "坋土", "沉泥"); bool looksClay = clayAt >= 0 && siltAt >= 0 && clayAt > siltAt;
            // 同時含「粉土」與「黏土」時以後出現者為主名：「黏土質粉土」繪成粉土，「粉土質黏土」繪成黏土
            if (contains("粉土", "坋土", "沉泥") && !looksClay) return "silt";
            if (contains("紅土")) return "laterite";
            if (contains("崩積層", "角礫")) return "colluvium";
            if (contains("板岩", "片岩", "千枚岩")) return "slate";
            if (contains("花崗岩", "閃長岩")) return "granite";
            if (contains("安山岩", "玄武岩", "火成岩", "凝灰岩")) return "andesite";
            if (contains("石灰岩", "大理岩", "珊瑚礁")) return "limestone";
            if (contains("砂頁岩互層")) return "sand_shale";
            // Names with 砂頁岩 but no 互層 skip this branch and later end up as rock through 岩.
            if (contains("頁岩", "泥岩") && !contains("砂頁岩")) return "shale";
            if (contains("塊狀砂岩", "新鮮砂岩")) return "sandstone";
            if (contains("混凝土")) return "concrete";
            if (contains("回填")) return "backfill";
            if (contains("填土", "填方")) return "fill";
            if (contains("級配", "碎石")) return "aggregate";
            // A plain 崩積 without 層 was not caught above and lands here.
            if (contains("礫", "卵", "崩積")) return "sand_gravel";
            if (contains("岩")) return "rock";
            if (contains("黏", "粘")) return "clay";
            if (contains("砂")) return "sand";
            // Anything with no recognised keyword is drawn with the generic soil hatch.
            return "soil";
        }
    }
