/*
 * Reads a survey file, either delimited XYZ text or the text form of a DXF file, and turns it into
 * cleaned elevation points and repaired polygons, with a CleanSummary that counts each change.
 * AnalyzeAndCleanFile gathers raw points and polylines first. It then drops non-finite, zero and
 * out-of-band Z values and applies a robust statistical trust band. Next it merges near-duplicate
 * points through a spatial grid. Finally it stitches, closes and untangles polylines.
 * TryParseElevationText decides which DXF text labels count as elevations, and
 * ExportCleanPointsCsv writes the cleaned points back out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace HydroStudio
{
    /// <summary>
    /// Imported-survey cleaning and trust-filtering engine.
    /// </summary>
    internal static class SurveyCleanEngine
    {
        /// <summary>
        /// If any of these tokens appears after the matched elevation prefix, the label is rejected
        /// as a non-elevation annotation.
        /// </summary>
        private static readonly string[] RejectTokens =
        {
            "1:", "1/", "%", "Ø", "地號", "段", "號", "路", "街", "巷", "弄", "樓", "層",
            "CM", "MM", "KM", "HA", "M2", "M²", "M3", "M³", "RCP", "PVC", "HDPE", "DIP",
            "D=", "DN", "W=", "L=", "A=", "S=", "I=", "N=", "E=", "X=", "Y="
        };

        /// <summary>
        /// Matched in array order, so separator variants such as "EL." win over the bare "EL" and
        /// their separator is stripped with the prefix.
        /// </summary>
        private static readonly string[] ElevPrefixes =
        {
            "EL.", "EL:", "EL=", "EL", "GL.", "GL:", "GL=", "GL", "FL.", "FL:", "FL=", "FL",
            "TW.", "TW:", "TW=", "BW.", "BW:", "BW=", "H:", "H=", "Z:", "Z=",
            "高程:", "高程：", "高程=", "高程", "標高:", "標高：", "標高=", "標高"
        };

        /// <summary>
        /// Invariant culture with float style; an unparsable or empty value yields 0.0, so a
        /// missing DXF coordinate becomes zero and may later be dropped as a zero elevation.
        /// </summary>
        internal static double ParseDouble(string s)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;
        }

        /// <summary>
        /// Accepts a label only if it is a bare signed decimal, or any signed number behind a known
        /// prefix, after the brackets and a metre suffix are removed. For example, "EL.12.35" gives
        /// 12.35, "(12.5m)" gives 12.5, "25" is rejected because it has no dot and no prefix, and
        /// "1.2.3" passes the digit check but fails the final parse.
        /// </summary>
        public static bool TryParseElevationText(string rawText, out double z)
        {
            z = 0.0;
            string t = LocalOverlay.DecodeDxfText(rawText).Trim();
            // Empty text and text longer than 40 characters are treated as notes, not elevations.
            if (t.Length == 0 || t.Length > 40) return false;

            string upper = t.ToUpperInvariant();
            string scan = upper.TrimStart('(', '[', '（', '【', ' ');
            string lead = ElevPrefixes.FirstOrDefault(pf => scan.StartsWith(pf, System.StringComparison.Ordinal)) ?? "";
            // The matched prefix is skipped first because prefixes like "EL=" and "GL=" themselves
            // contain the reject token "L=", so "EL=12.5" would otherwise be refused.
            if (RejectTokens.Any(tok => scan[lead.Length..].Contains(tok, System.StringComparison.Ordinal))) return false;
            // A slash anywhere in the whole label rejects it, the prefix part included.
            if (upper.Contains('/')) return false;

            // Only the first K is checked: a K right after a digit, as in "3K+200", rejects the
            // label.
            int kIdx = upper.IndexOf('K');
            if (kIdx > 0 && char.IsDigit(upper[kIdx - 1])) return false;

            // Brackets are trimmed from both ends here, while the reject scan above only removed
            // leading ones.
            t = t.Trim('(', ')', '[', ']', '（', '）', '【', '】', ' ');
            bool hasPrefix = false;
            foreach (string pref in ElevPrefixes)
            {
                // The match is case-insensitive on the original text, and the prefix must leave
                // something behind, so a bare "EL" falls through as unprefixed.
                if (t.StartsWith(pref, System.StringComparison.OrdinalIgnoreCase) && t.Length > pref.Length)
                {
                    // Leftover separators are removed too, so "EL: 12.3" becomes "12.3".
                    t = t[pref.Length..].TrimStart('.', ':', '：', '=', ' ');
                    hasPrefix = true;
                    break;
                }
            }

            if (t.EndsWith("公尺", System.StringComparison.Ordinal))
            {
                t = t[..^2].Trim();
            }
            else if (t.EndsWith('m') || t.EndsWith('M'))
            {
                // A lone "m" is not cut down to an empty string; the length check below then
                // rejects it.
                if (t.Length >= 2) t = t[..^1].Trim();
            }

            if (t.Length == 0) return false;

            // One leading sign is allowed; exponents, commas and inner spaces fail the
            // digit-and-dot check that follows.
            string digits = t[0] == '+' || t[0] == '-' ? t[1..] : t;
            if (digits.Length == 0 || !digits.All(c => char.IsDigit(c) || c == '.')) return false;
            // Without a prefix a decimal point is required, so plain integers such as counts or
            // IDs are not mistaken for elevations.
            if (!digits.Contains('.') && !hasPrefix) return false;

            // Infinity and NaN are rejected even when parsing succeeds.
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                   && double.IsFinite(z);
        }

        /// <summary>
        /// Counters filled in by AnalyzeAndCleanFile, plus its outputs. CleanPoints holds merged
        /// XYZ points, CleanPolygons holds untangled rings without a repeated closing vertex, and
        /// OpenPolylines holds chains that could not be closed.
        /// </summary>
        public sealed class CleanSummary
        {
            public string SourceFile = "";
            public int RawPointCount;
            public int TextElevationsExtracted;
            public int NonElevationTextsSkipped;
            public int ZeroElevationRemoved;
            public int OutlierOrSentinelRemoved;
            public int NearDuplicatesMerged;
            public int VerticalStepWarnings;
            public int GapsStitched;
            public int PolygonsClosed;
            public int SelfIntersectionsUntangled;

            public List<(double X, double Y, double Z)> CleanPoints = new();
            public List<Point[]> CleanPolygons = new();
            public List<Point[]> OpenPolylines = new();
            public List<string> Diagnostics = new();

            public string FormatReportText()
            {
                var sb = new StringBuilder();
                // The range uses two decimals from the min and max of CleanPoints Z; with no
                // points the fallback text is used instead.
                string elRange = CleanPoints.Count > 0
                    ? $"{CleanPoints.Min(p => p.Z):0.00} ～ {CleanPoints.Max(p => p.Z):0.00} m"
                    : BasemapText.ReportNoValidElev;

                sb.AppendLine(BasemapText.ReportHeader(SourceFile));
                sb.AppendLine(BasemapText.ReportRaw(RawPointCount, TextElevationsExtracted, NonElevationTextsSkipped));
                sb.AppendLine(BasemapText.ReportOutliers(ZeroElevationRemoved, OutlierOrSentinelRemoved));
                sb.AppendLine(BasemapText.ReportMerge(NearDuplicatesMerged, VerticalStepWarnings, CleanPoints.Count, elRange));
                sb.AppendLine(BasemapText.ReportRepair(GapsStitched, PolygonsClosed, SelfIntersectionsUntangled, CleanPolygons.Count));
                foreach (string d in Diagnostics) sb.AppendLine("  - " + d);
                // Trailing newlines are trimmed so the report can be embedded without a blank
                // tail.
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Runs the whole pipeline in order: parse, hard filters, the statistical trust band, grid
        /// merge, then polyline dedupe, stitching, closing and untangling. mergeTolM sets both the
        /// point-merge radius and the vertex-dedupe distance; closeGapTolM sets the ring-closing
        /// gap and, capped at 0.2, the stitching gap.
        /// </summary>
        public static CleanSummary AnalyzeAndCleanFile(string path,
            double mergeTolM = 0.01, double closeGapTolM = 0.5,
            bool dropZeroZ = true, bool extractTextZ = true)
        {
            var summary = new CleanSummary { SourceFile = Path.GetFileName(path) };
            var raw = new List<(double X, double Y, double Z)>();
            var polylinesRaw = new List<List<Point>>();

            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Any other extension is parsed as DXF group-code pairs.
            bool isGeneric = ext == ".csv" || ext == ".txt" || ext == ".xyz";

            if (isGeneric)
            {
                foreach (string line in File.ReadLines(path))
                {
                    string s = line.Trim();
                    if (s.Length == 0 || s.StartsWith('#')) continue;
                    // Only the first three numeric tokens are used as X, Y, Z. Lines with fewer
                    // tokens or non-numeric leading tokens are skipped without being counted.
                    var toks = s.Split(new[] { ',', '\t', ' ', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (toks.Length >= 3 && double.TryParse(toks[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double gx)
                        && double.TryParse(toks[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double gy)
                        && double.TryParse(toks[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double gz))
                    {
                        raw.Add((gx, gy, gz));
                    }
                }
            }
            else
            {
                var pairs = new List<(int Code, string Value)>();
                string[] lines = File.ReadAllLines(path);
                // The file is read strictly as alternating code and value lines. A pair whose code
                // line is not an integer is dropped, but the stride of two keeps later pairs
                // aligned.
                for (int i = 0; i + 1 < lines.Length; i += 2)
                {
                    if (int.TryParse(lines[i].Trim(), out int code)) pairs.Add((code, lines[i + 1].Trim()));
                }

                // Entities are only read between a code-2 "ENTITIES" marker and the next code-0
                // "ENDSEC".
                bool inEnt = false;
                int idx = 0;
                while (idx < pairs.Count)
                {
                    (int code, string val) = pairs[idx];
                    if (code == 2 && val.Equals("ENTITIES", StringComparison.OrdinalIgnoreCase)) inEnt = true;
                    if (code == 0 && val.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase)) inEnt = false;
                    // Each code-0 pair starts an entity; its attributes are all following pairs up
                    // to the next code 0.
                    if (!inEnt || code != 0) { idx++; continue; }

                    string entType = val.ToUpperInvariant();
                    int startIdx = idx + 1;
                    int j = startIdx;
                    var attrs = new List<(int Code, string Value)>();
                    while (j < pairs.Count && pairs[j].Code != 0) attrs.Add(pairs[j++]);

                    // Returns the first value with the given group code, or 0 when the code is
                    // absent.
                    double gx0(int c) => attrs.Where(x => x.Code == c).Select(x => SurveyCleanEngine.ParseDouble(x.Value)).DefaultIfEmpty(0).First();

                    switch (entType)
                    {
                        // POINT keeps zero Z here so it is counted later in ZeroElevationRemoved.
                        case "POINT":
                            raw.Add((gx0(10), gx0(20), gx0(30)));
                            break;
                        // Each 3DFACE corner is added only if its X code is present, so one to
                        // four points come from each face.
                        case "3DFACE":
                            foreach ((int cx, int cy, int cz) in new[] { (10, 20, 30), (11, 21, 31), (12, 22, 32), (13, 23, 33) })
                            {
                                if (attrs.Any(x => x.Code == cx)) raw.Add((gx0(cx), gx0(cy), gx0(cz)));
                            }
                            break;
                        case "LINE":
                            {
                                double x1 = gx0(10), y1 = gx0(20), z1 = gx0(30);
                                double x2 = gx0(11), y2 = gx0(21), z2 = gx0(31);
                                // With dropZeroZ set, zero-Z line ends never reach raw, so they
                                // count neither in RawPointCount nor in ZeroElevationRemoved. The
                                // segment is still kept as a polyline.
                                if (Math.Abs(z1) > 1e-5 || !dropZeroZ) raw.Add((x1, y1, z1));
                                if (Math.Abs(z2) > 1e-5 || !dropZeroZ) raw.Add((x2, y2, z2));
                                polylinesRaw.Add(new List<Point> { new Point(x1, y1), new Point(x2, y2) });
                                break;
                            }
                        case "LWPOLYLINE":
                            {
                                // Code 38 is the single elevation shared by all vertices, and bit
                                // 1 of code 70 marks the polyline as closed.
                                double z0 = gx0(38);
                                bool closed = ((int)gx0(70) & 1) != 0;
                                var xs = attrs.Where(x => x.Code == 10).Select(x => SurveyCleanEngine.ParseDouble(x.Value)).ToList();
                                var ys = attrs.Where(x => x.Code == 20).Select(x => SurveyCleanEngine.ParseDouble(x.Value)).ToList();
                                var pts = new List<Point>();
                                for (int k = 0; k < Math.Min(xs.Count, ys.Count); k++)
                                {
                                    pts.Add(new Point(xs[k], ys[k]));
                                    if (Math.Abs(z0) > 1e-5 || !dropZeroZ) raw.Add((xs[k], ys[k], z0));
                                }
                                // A closed polyline gets its first vertex appended unless the last
                                // vertex already coincides with it, so the ring logic below sees
                                // an explicit closure.
                                if (closed && pts.Count >= 3)
                                {
                                    var end = pts[0] - pts[^1];
                                    if (end.Length > 1e-6) pts.Add(pts[0]);
                                }
                                if (pts.Count >= 2) polylinesRaw.Add(pts);
                                break;
                            }
                        case "TEXT":
                        case "MTEXT":
                            if (extractTextZ)
                            {
                                int halign = (int)gx0(72);
                                int valign = (int)gx0(73);
                                double tx = gx0(10), ty = gx0(20);
                                // A TEXT entity with non-default alignment is placed at its second
                                // alignment point (11/21), unless that point is still at the
                                // origin.
                                if (entType == "TEXT" && (halign != 0 || valign != 0))
                                {
                                    double ax = gx0(11), ay = gx0(21);
                                    if (Math.Abs(ax) > 1e-6 || Math.Abs(ay) > 1e-6) { tx = ax; ty = ay; }
                                }
                                // Code-3 chunks come first and the code-1 value last, which
                                // rebuilds MTEXT that has been split across several pairs.
                                if (TryParseElevationText(string.Concat(attrs.Where(x => x.Code == 3).Select(x => x.Value)) + string.Concat(attrs.Where(x => x.Code == 1).Select(x => x.Value)), out double z))
                                {
                                    raw.Add((tx, ty, z));
                                    summary.TextElevationsExtracted++;
                                }
                                else summary.NonElevationTextsSkipped++;
                            }
                            break;
                    }
                    // Jumps straight to the next code-0 pair, so attributes are never read as
                    // entities.
                    idx = j;
                }
            }

            summary.RawPointCount = raw.Count;
            var deged = new List<(double X, double Y, double Z)>(raw.Count);
            foreach (var p in raw)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) continue;
                // Zero is treated as "no elevation" within 1e-5.
                if (dropZeroZ && Math.Abs(p.Z) <= 1e-5) { summary.ZeroElevationRemoved++; continue; }
                // The fixed band is -200 to 4500, and ±999 and ±9999 are treated as sentinel
                // values and removed.
                if (p.Z < -200 || p.Z > 4500 || Math.Abs(Math.Abs(p.Z) - 9999) < 0.01 || Math.Abs(Math.Abs(p.Z) - 999) < 0.01)
                { summary.OutlierOrSentinelRemoved++; continue; }
                deged.Add(p);
            }

            var trusted = deged;
            // The trust band needs at least 8 points; smaller sets skip it, and the local Pct is
            // only called under this guard, so the arrays are never empty.
            if (deged.Count >= 8)
            {
                double[] zs = deged.Select(p => p.Z).OrderBy(z => z).ToArray();
                double med = Pct(zs, 0.50), q1 = Pct(zs, 0.25), q3 = Pct(zs, 0.75);
                double[] abs = zs.Select(z => Math.Abs(z - med)).OrderBy(d => d).ToArray();
                // The spread is the larger of the IQR and 1.4826 times the median absolute
                // deviation. For example, with q1 98, median 100 and q3 102, the IQR of 4 wins
                // over a scaled MAD near 3.
                double robSigma = Math.Max(q3 - q1, Pct(abs, 0.5) * 1.4826);
                // The margin is at least 15 m. In the example, 4.5 × 4 = 18 m gives a band from 80
                // to 120.
                double wideMargin = Math.Max(4.5 * robSigma, 15.0);
                double trustLo = Math.Min(q1, med) - wideMargin, trustHi = Math.Max(q3, med) + wideMargin;

                trusted = new List<(double X, double Y, double Z)>(deged.Count);
                foreach (var p in deged)
                {
                    // Points cut by the band share the OutlierOrSentinelRemoved counter with the
                    // fixed-band rejects.
                    if (p.Z < trustLo || p.Z > trustHi) { summary.OutlierOrSentinelRemoved++; continue; }
                    trusted.Add(p);
                }
            }

            // The 1e-6 floor keeps the grid division below from being a division by zero.
            double mergeTol = Math.Max(mergeTolM, 1e-6);
            double mergeTolSq = mergeTol * mergeTol;

            var clusters = new List<(double SX, double SY, double AX, double AY, List<double> Zs)>();
            // Maps a grid cell of size mergeTol to the clusters anchored in it. A point within
            // mergeTol of an anchor is at most one cell away, so the 3×3 scan always finds it.
            var grid = new Dictionary<(long, long), List<int>>();

            foreach (var p in trusted)
            {
                long gcx = (long)Math.Floor(p.X / mergeTol);
                long gcy = (long)Math.Floor(p.Y / mergeTol);
                // The search starts at mergeTolSq, so the match is inclusive of the tolerance, and
                // through "<=" a later cluster wins a tie.
                int best = -1; double bestD2 = mergeTolSq;

                for (long dxc = -1; dxc <= 1; dxc++)
                {
                    for (long dyc = -1; dyc <= 1; dyc++)
                    {
                        if (!grid.TryGetValue((gcx + dxc, gcy + dyc), out var list)) continue;
                        foreach (int ci in list)
                        {
                            var c = clusters[ci];
                            // Distance is measured to the fixed anchor, the first point, not to
                            // the running mean, so a cluster cannot creep along a dense line of
                            // points.
                            double d2 = (p.X - c.AX) * (p.X - c.AX) + (p.Y - c.AY) * (p.Y - c.AY);
                            if (d2 <= bestD2) { bestD2 = d2; best = ci; }
                        }
                    }
                }

                if (best >= 0)
                {
                    var c = clusters[best];
                    c.Zs.Add(p.Z);
                    // Coordinate sums are kept for the mean; the anchor and the cell registration
                    // stay unchanged.
                    clusters[best] = (c.SX + p.X, c.SY + p.Y, c.AX, c.AY, c.Zs);
                    summary.NearDuplicatesMerged++;
                }
                else
                {
                    int newIdx = clusters.Count;
                    clusters.Add((p.X, p.Y, p.X, p.Y, new List<double> { p.Z }));
                    if (!grid.TryGetValue((gcx, gcy), out var l)) grid[(gcx, gcy)] = l = new List<int>();
                    l.Add(newIdx);
                }
            }

            foreach (var c in clusters)
            {
                c.Zs.Sort();
                // A merged cluster whose Z values span more than 0.5 m is flagged but still
                // emitted.
                if (c.Zs.Count > 1 && (c.Zs[^1] - c.Zs[0]) > 0.5) summary.VerticalStepWarnings++;
                // Takes the upper median: with four values, index 2 is the third smallest.
                double mid = c.Zs[c.Zs.Count / 2];
                summary.CleanPoints.Add((c.SX / c.Zs.Count, c.SY / c.Zs.Count, mid));
            }

            // The stitching gap is capped at 0.2 m whatever closeGapTolM is; with the default 0.5
            // it is 0.2.
            double gapTol = Math.Min(0.2, closeGapTolM);
            var working = new List<List<Point>>();
            var rings = new List<Point[]>();

            foreach (var poly in polylinesRaw)
            {
                var deduped = new List<Point>();
                foreach (var pt in poly)
                {
                    if (deduped.Count > 0)
                    {
                        var diff = pt - deduped[^1];
                        if (diff.Length <= mergeTol) continue;
                    }
                    deduped.Add(pt);
                }

                // After consecutive vertices within mergeTol are dropped, a chain of at least four
                // whose ends meet is already a ring. The repeated end vertex is removed, leaving
                // at least three.
                if (deduped.Count >= 4)
                {
                    var diff = deduped[0] - deduped[^1];
                    if (diff.Length <= mergeTol)
                    {
                        rings.Add(deduped.Take(deduped.Count - 1).ToArray());
                        continue;
                    }
                }
                if (deduped.Count >= 2) working.Add(deduped);
            }

            bool stitching = true;
            // Stitching is skipped for more than 2000 chains. After every join the scan restarts
            // from the beginning until a full pass joins nothing.
            while (stitching && working.Count >= 2 && working.Count <= 2000)
            {
                stitching = false;
                for (int i = 0; i < working.Count && !stitching; i++)
                {
                    for (int jj = i + 1; jj < working.Count && !stitching; jj++)
                    {
                        // Three orientations are tried: i's end to jj's start, i's end to jj's end
                        // (jj is reversed), and jj's end to i's start. Skip(1) drops the joint
                        // vertex from the appended chain.
                        var diff = working[i][^1] - working[jj][0];
                        if (diff.Length <= gapTol)
                        {
                            working[i].AddRange(working[jj].Skip(1));
                            working.RemoveAt(jj);
                            summary.GapsStitched++;
                            stitching = true;
                        }
                        else
                        {
                            var diff2 = working[i][^1] - working[jj][^1];
                            if (diff2.Length <= gapTol)
                            {
                                working[jj].Reverse();
                                working[i].AddRange(working[jj].Skip(1));
                                working.RemoveAt(jj);
                                summary.GapsStitched++;
                                stitching = true;
                            }
                            else if ((working[jj][^1] - working[i][0]).Length <= gapTol)
                            {
                                working[jj].AddRange(working[i].Skip(1));
                                // In the third case jj comes first, and the combined chain takes
                                // i's slot before jj is removed.
                                working[i] = working[jj];
                                working.RemoveAt(jj);
                                summary.GapsStitched++;
                                stitching = true;
                            }
                        }
                    }
                }
            }

            foreach (var chain in working)
            {
                if (chain.Count >= 3)
                {
                    var diff = chain[0] - chain[^1];
                    // Chains of three or more vertices whose ends lie within closeGapTolM become
                    // rings; the rest stay open.
                    if (diff.Length <= closeGapTolM)
                    {
                        // Only a real gap larger than mergeTol counts as a closure; ends that
                        // already coincide just lose the duplicate vertex.
                        if ((chain[0] - chain[^1]).Length > mergeTol) summary.PolygonsClosed++;
                        var ring = diff.Length <= mergeTol ? chain.Take(chain.Count - 1).ToArray() : chain.ToArray();
                        if (ring.Length >= 3)
                        {
                            rings.Add(ring);
                            continue;
                        }
                    }
                }
                summary.OpenPolylines.Add(chain.ToArray());
            }

            // Each ring may split into several simple polygons; a ring counts once in
            // SelfIntersectionsUntangled however many crossings it had.
            foreach (var ring in rings)
            {
                var fixedRings = UntangleRing(ring, out bool hadX);
                if (hadX) summary.SelfIntersectionsUntangled++;
                summary.CleanPolygons.AddRange(fixedRings);
            }

            double Pct(double[] s, double q)
            {
                // Linear interpolation between neighbours: for 8 values and q 0.25, pos is 1.75,
                // giving 0.25·s[1] + 0.75·s[2].
                double pos = Math.Clamp(q, 0.0, 1.0) * (s.Length - 1);
                int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
                return s[lo] * (1 - (pos - lo)) + s[hi] * (pos - lo);
            }

            return summary;
        }

        /// <summary>
        /// Cuts a ring at its first crossing into two loops that meet at the crossing point, and
        /// re-checks each loop on a stack. For the bow-tie (0,0),(1,1),(1,0),(0,1), edges 0 and 2
        /// cross at (0.5,0.5), which gives the triangles (0.5,0.5),(1,1),(1,0) and
        /// (0.5,0.5),(0,1),(0,0).
        /// </summary>
        private static List<Point[]> UntangleRing(Point[] ring, out bool hadIntersection)
        {
            hadIntersection = false;
            var output = new List<Point[]>();
            var work = new Stack<Point[]>();
            work.Push(ring);
            int guard = 0;

            // At most 128 pops are made; loops still on the stack when that limit is hit are
            // discarded, not output.
            while (work.Count > 0 && guard++ < 128)
            {
                var r = work.Pop();
                if (r.Length < 3) continue;
                if (TryFindSelfIntersection(r, out int ei, out int ej, out var ix))
                {
                    hadIntersection = true;
                    var pieceA = new List<Point> { ix };
                    for (int k = ei + 1; k <= ej; k++) pieceA.Add(r[k]);

                    var pieceB = new List<Point> { ix };
                    for (int k = ej + 1; k < r.Length; k++) pieceB.Add(r[k]);
                    for (int k = 0; k <= ei; k++) pieceB.Add(r[k]);

                    if (pieceA.Count >= 3) work.Push(pieceA.ToArray());
                    if (pieceB.Count >= 3) work.Push(pieceB.ToArray());
                }
                else
                {
                    output.Add(r);
                }
            }
            return output;
        }

        /// <summary>
        /// Treats the ring as implicitly closed, with the last edge running back to r[0], and
        /// returns the first crossing of two non-adjacent edges using parametric line intersection.
        /// </summary>
        private static bool TryFindSelfIntersection(Point[] r, out int ei, out int ej, out Point ix)
        {
            ei = ej = -1; ix = default;
            int n = r.Length;
            // A triangle has only adjacent edges, so it cannot cross itself.
            if (n < 4) return false;

            for (int i = 0; i < n; i++)
            {
                Point p1 = r[i], p2 = r[(i + 1) % n];
                for (int jj = i + 2; jj < n; jj++)
                {
                    // Edges starting at i+1, and the last edge when i is 0, share a vertex with
                    // edge i and are skipped.
                    if (i == 0 && jj == n - 1) continue;

                    Point p3 = r[jj], p4 = r[(jj + 1) % n];

                    double dirX1 = p2.X - p1.X, dirY1 = p2.Y - p1.Y;
                    double dirX2 = p4.X - p3.X, dirY2 = p4.Y - p3.Y;
                    double det = dirX1 * dirY2 - dirY1 * dirX2;

                    double ndx = p3.X - p1.X, ndy = p3.Y - p1.Y;

                    // Parallel and collinear edge pairs are skipped, including overlapping ones.
                    if (Math.Abs(det) <= 1e-12) continue;

                    double t = (ndx * dirY2 - ndy * dirX2) / det;
                    double u = (ndx * dirY1 - ndy * dirX1) / det;
                    // Both parameters must lie strictly inside their edges, so contacts at a
                    // vertex are ignored.
                    if (t > 1e-7 && t < 1.0 - 1e-7 && u > 1e-7 && u < 1.0 - 1e-7)
                    {
                        ei = i; ej = jj;
                        ix = new Point(p1.X + t * dirX1, p1.Y + t * dirY1);
                        return true;
                    }
                }
            }
            return false;
        }

        public static void ExportCleanPointsCsv(string outputPath, IReadOnlyList<(double X, double Y, double Z)> points)
        {
            var sb = new StringBuilder();
            sb.AppendLine("x,y,z");
            foreach (var p in points)
            {
                // Invariant formatting keeps a decimal point and three decimals whatever the
                // machine culture.
                sb.AppendLine(FormattableString.Invariant($"{p.X:0.000},{p.Y:0.000},{p.Z:0.000}"));
            }
            // The file is written in UTF-8 without a byte-order mark, replacing any existing file.
            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
