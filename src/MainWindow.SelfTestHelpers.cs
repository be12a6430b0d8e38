/*
 * Provides the helpers the main window's self-tests use to inspect the live WPF tree, read loosely
 * typed JSON, gather strings and data-file references from project JSON, and build or check test
 * artifacts. Visible-text helpers walk the visual tree depth-first and skip any subtree that is
 * not shown. JSON readers accept numbers stored as doubles, integers or numeric strings and report
 * failure through null or false rather than exceptions. Rendering helpers rasterize mesh triangles
 * into caller-owned height and colour buffers on a half-unit grid. Other helpers decode images to
 * BGRA bytes and write single-mesh glTF files with positions embedded as a base64 data URI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Text;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>
    /// Depth-first walk that appends (label, text) pairs and returns early on hidden nodes, so
    /// nothing below a collapsed or invisible element is collected. visitedDocs is shared across
    /// the whole walk.
    /// </summary>
    private static void CollectVisibleText(DependencyObject? node, List<(string, string)> results, HashSet<FlowDocument> visitedDocs)
    {
        if (node == null) return;
        if (node is UIElement element && element.Visibility != Visibility.Visible) return;
        // IsVisible is false when any ancestor is hidden or the element is not displayed, which
        // catches cases the local Visibility check misses.
        if (node is FrameworkElement framework && !framework.IsVisible) return;
        if (node is TextBlock textBlock)
        {
            string text = textBlock.Text ?? "";
            // Text can be empty while the content sits in inlines. Only Run inlines are joined, so
            // text inside other inline kinds is not collected here.
            if (text.Length == 0 && textBlock.Inlines.Count > 0)
                text = string.Concat(textBlock.Inlines.OfType<Run>().Select(r => r.Text));
            if (!string.IsNullOrWhiteSpace(text)) results.Add(("TextBlock(" + textBlock.Name + ")", text));
        }
        else if (node is TextBox textBox)
        {
            if (!string.IsNullOrWhiteSpace(textBox.Text)) results.Add(("TextBox(" + textBox.Name + ")", textBox.Text));
        }
        else if (node is FlowDocumentScrollViewer viewer && viewer.Document != null && visitedDocs.Add(viewer.Document))
        {
            // visitedDocs.Add returns false for a document already seen, so a document reached
            // through more than one viewer is read only once.
            CollectFlowDocumentRuns(viewer.Document, results);
        }
        // VisualTreeHelper accepts only Visual or Visual3D nodes, so any other dependency object
        // ends the recursion.
        if (node is Visual || node is Visual3D)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++) CollectVisibleText(VisualTreeHelper.GetChild(node, i), results, visitedDocs);
        }
    }

    private ParamItem TerrainPointsParam()
    {
        // First throws if no table parameter with this path exists, so callers rely on the
        // parameter list already being loaded.
        return _allParams.First(p => p.Path == "terrain.points" && p.Kind == ParamKind.Table);
    }

    private void BindTerrainPointsGrid(DataGrid grid)
    {
        ParamItem param = TerrainPointsParam();
        grid.DataContext = param;
        grid.ItemsSource = param.Rows;
        SmartSpreadsheetGrid.AttachToParamDataGrid(grid);
    }

    private static void AddAssertion(List<Gen2Wave3AssertionResult> list, string id, string engine, string name, bool ok, string detail)
    {
        list.Add(new Gen2Wave3AssertionResult(id, engine, name, ok, detail));
    }

    /// <summary>
    /// Yields null for a null node, a missing key, a non-value node or a non-string value;
    /// otherwise it returns the string trimmed.
    /// </summary>
    internal static string? ReadString(JsonNode? n, string k)
    {
        if (n?[k] is not JsonValue v || !v.TryGetValue<string>(out string? s)) return null;
        return s.Trim();
    }

    /// <summary>
    /// Tried in order: finite double, long, int, then an invariant-culture numeric string, so
    /// "12.5" gives 12.5 and "1e3" gives 1000. Anything else gives null.
    /// </summary>
    internal static double? ReadNumber(JsonNode? n, string k)
    {
        if (n?[k] is not JsonValue v) return null;
        if (v.TryGetValue<double>(out double d) && double.IsFinite(d)) return d;
        if (v.TryGetValue<long>(out long l)) return l;
        if (v.TryGetValue<int>(out int i)) return i;
        if (v.TryGetValue<string>(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double f)) return f;
        return null;
    }

    internal static bool TryReadPoint(JsonNode? n, out Point pt)
    {
        pt = default;
        if (n is not JsonArray arr || arr.Count < 2) return false;
        // Accepts JSON numbers only; a coordinate written as a string makes the point invalid.
        static double? Coordinate(JsonNode? c)
        {
            if (c is JsonValue v && v.TryGetValue<double>(out double d)) return d;
            if (c is JsonValue w && w.TryGetValue<long>(out long l)) return l;
            return null;
        }
        // Only the first two elements are used, so [1, 2, 3] reads as (1, 2).
        double? x = Coordinate(arr[0]);
        double? y = Coordinate(arr[1]);
        if (x is not double px || y is not double py || !double.IsFinite(px) || !double.IsFinite(py)) return false;
        pt = new Point(px, py);
        return true;
    }

    internal static List<Point> ReadPoints(JsonNode? n)
    {
        // Items that fail TryReadPoint are skipped silently, and a non-array input yields an empty
        // list.
        var points = new List<Point>();
        if (n is JsonArray arr)
            foreach (JsonNode? item in arr)
                if (TryReadPoint(item, out Point p)) points.Add(p);
        return points;
    }

    internal static void CollectRings(JsonNode? node, List<Point[]> target)
    {
        if (node is not JsonArray arr || arr.Count == 0) return;
        // The level whose first element is a number pair is treated as a ring; any other array is
        // descended into. For [[[0,0],[1,0],[1,1]]] the outer level recurses, and the inner level
        // becomes one three-point ring.
        if (arr[0] is JsonArray first && first.Count >= 2 && first[0] is JsonValue)
        {
            var ring = new List<Point>();
            foreach (JsonNode? item in arr)
                if (item is JsonArray c && c.Count >= 2 && c[0] is JsonValue xv && xv.TryGetValue<double>(out double x)
                    && c[1] is JsonValue yv && yv.TryGetValue<double>(out double y))
                    ring.Add(new Point(x, y));
            // Fewer than three readable points cannot form an area, so such rings are dropped.
            if (ring.Count >= 3) target.Add(ring.ToArray());
        }
        else
        {
            foreach (JsonNode? child in arr) CollectRings(child, target);
        }
    }

    internal static JsonArray PointsToJson(IEnumerable<Point> ps)
    {
        return new JsonArray(ps.Select<Point, JsonNode?>(q => Pt(q.X, q.Y)).ToArray());
    }

    /// <summary>
    /// Structural targets rank by the segment Last returns for the path: links 0, ditches 1,
    /// culverts 2, breaklines 3, any other structural kind 5. Non-structural targets get 9.
    /// </summary>
    internal static int StructuralOrder(GeoTarget t)
    {
        if (t.Structural)
        {
            int index = Array.IndexOf(new[] { "links", "ditches", "culverts", "breaklines" }, Last(t.Path ?? ""));
            return index < 0 ? 5 : index;
        }
        return 9;
    }

    private (string, string, List<(Point[], bool)>) GroupShapesByElement(MapView.EditShape s, IEnumerable<MapView.EditShape> shapes)
    {
        string prefix = ElementPrefix(s.Key);
        // Every shape sharing s's element prefix is gathered, s included when it is in shapes.
        // Point lists are copied into new arrays.
        List<(Point[], bool)> parts = shapes.Where(x => ElementPrefix(x.Key) == prefix).Select(x => (x.Pts.ToArray(), x.Closed)).ToList();
        return (prefix, ElementLabel(prefix, ShapeName(s)), parts);
    }

    internal static bool IsGeometryPath(string path)
    {
        string[] parts = path.Split('.');
        string last = parts[parts.Length - 1];
        // && binds tighter than ||, so the parts.Length guard applies only to the index clause.
        // For example, "a.b.2" matches when "b" is in PolygonLists.
        return last == "path" || PolygonKeys.Contains(last)
            || parts.Length > 1 && int.TryParse(last, out _) && PolygonLists.Contains(parts[parts.Length - 2])
            || path is "terrain.points" or "terrain.design.points";
    }

    private void AddSecretPhrase(string? s)
    {
        // Null becomes empty. A phrase is kept only if it has at least three characters after
        // trimming and does not parse as a number under NumberStyles.Any, so "1,234" is skipped.
        string phrase = (s ?? "").Trim();
        if (phrase.Length >= 3 && !double.TryParse(phrase, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            _activeSecretPhrases.Add(phrase);
    }

    private void CollectSecretPhrases(JsonNode? node)
    {
        if (node == null) return;
        if (node is JsonValue v && v.TryGetValue<string>(out string? s))
        {
            AddSecretPhrase(s);
            return;
        }
        if (node is JsonArray arr)
        {
            foreach (JsonNode? item in arr) CollectSecretPhrases(item);
        }
        else if (node is JsonObject obj)
        {
            foreach (var kv in obj)
            {
                // Inside objects, string values are taken only under these keys, while nested
                // objects and arrays under any key are still searched.
                // {"name":"Pump","note":"check valve"} adds only "check valve".
                if (kv.Key is "text" or "reply" or "note" or "remark" or "source" or "comment")
                    CollectSecretPhrases(kv.Value);
                else if (kv.Value is JsonObject || kv.Value is JsonArray)
                    CollectSecretPhrases(kv.Value);
            }
        }
    }

    private void CollectRelativeDataFiles(JsonNode? n, string path, List<(string, string)> list)
    {
        switch (n)
        {
            case JsonObject obj:
                // Paths are dotted keys and indices; for example
                // {"rain":{"series":["data/r.csv"]}} yields "rain.series.0".
                foreach (var kv in obj) CollectRelativeDataFiles(kv.Value, path.Length == 0 ? kv.Key : path + "." + kv.Key, list);
                break;
            case JsonArray arr:
                for (int j = 0; j < arr.Count; j++) CollectRelativeDataFiles(arr[j], path + "." + j, list);
                break;
            case JsonValue v:
                // Kept only when the value is relative, its lowercased extension is in
                // DataExtensions and the file exists under ProjectDir. The stored file text is the
                // original relative string.
                if (v.TryGetValue<string>(out string? file) && file.Length > 0 && !Path.IsPathRooted(file)
                    && DataExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) && File.Exists(Path.Combine(ProjectDir, file)))
                    list.Add((path, file));
                break;
        }
    }

    private static void CollectAbsoluteDataFiles(JsonNode? n, string path, List<(string, string)> list)
    {
        switch (n)
        {
            case JsonObject obj:
                foreach (var kv in obj) CollectAbsoluteDataFiles(kv.Value, path.Length == 0 ? kv.Key : path + "." + kv.Key, list);
                break;
            case JsonArray arr:
                for (int j = 0; j < arr.Count; j++) CollectAbsoluteDataFiles(arr[j], path + "." + j, list);
                break;
            case JsonValue v:
                // Mirrors the relative scan, but only rooted paths that exist as given qualify,
                // and they are stored normalised through GetFullPath.
                if (v.TryGetValue<string>(out string? file) && file.Length > 0 && Path.IsPathRooted(file)
                    && DataExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) && File.Exists(file))
                    list.Add((path, Path.GetFullPath(file)));
                break;
        }
    }

    /// <summary>
    /// Stops at the first exact match, either a TextBlock's Text or a ContentControl whose Content
    /// is that string. Inlines and flow documents are not searched here.
    /// </summary>
    internal static bool HasVisibleText(DependencyObject root, string text)
    {
        if (root is UIElement element && !element.IsVisible) return false;
        if (root is TextBlock textBlock && textBlock.Text == text) return true;
        if (root is ContentControl content && content.Content is string s && s == text) return true;
        int count = root is Visual ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (int i = 0; i < count; i++)
            if (HasVisibleText(VisualTreeHelper.GetChild(root, i), text)) return true;
        return false;
    }

    /// <summary>
    /// Projects each triangle onto a grid of 0.5-unit cells with north at the top, and keeps the
    /// highest interpolated z per cell. Terrain heights go to zt; for other meshes, zc and the
    /// colour in cc are updated together.
    /// </summary>
    private static void RasterizeTriangles(JsonElement n, (double, double, double)[] vs, bool isTerrain, (double, double, double, double) col,
        double minE, double maxN, int w, int h, double[] zt, double[] zc, (double, double, double, double)[] cc)
    {
        foreach (JsonElement tri in n.GetProperty("mesh").GetProperty("triangles").EnumerateArray())
        {
            var p0 = vs[tri[0].GetInt32()];
            var p1 = vs[tri[1].GetInt32()];
            var p2 = vs[tri[2].GetInt32()];
            // A cell's centre sits at integer coordinates. With minE = 100, an easting of 101 maps
            // to x = 1 / 0.5 - 0.5 = 1.5.
            double x0 = (p0.Item1 - minE) / 0.5 - 0.5, y0 = (maxN - p0.Item2) / 0.5 - 0.5;
            double x1 = (p1.Item1 - minE) / 0.5 - 0.5, y1 = (maxN - p1.Item2) / 0.5 - 0.5;
            double x2 = (p2.Item1 - minE) / 0.5 - 0.5, y2 = (maxN - p2.Item2) / 0.5 - 0.5;
            // den is twice the signed area in pixel space, so a value near zero means the vertices
            // are collinear and cover no cells.
            double den = (y1 - y2) * (x0 - x2) + (x2 - x1) * (y0 - y2);
            if (Math.Abs(den) < 1e-9) continue;
            // The bounding box is clamped to the grid, so triangles partly outside are clipped and
            // those fully outside do no work.
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))));
            int maxX = Math.Min(w - 1, (int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))));
            int maxY = Math.Min(h - 1, (int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))));
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Barycentric weights of the cell centre; the -1e-6 tolerance below keeps
                    // cells lying exactly on shared edges.
                    double l0 = ((y1 - y2) * (x - x2) + (x2 - x1) * (y - y2)) / den;
                    double l1 = ((y2 - y0) * (x - x2) + (x0 - x2) * (y - y2)) / den;
                    double l2 = 1 - l0 - l1;
                    if (l0 < -1e-6 || l1 < -1e-6 || l2 < -1e-6) continue;
                    double z = l0 * p0.Item3 + l1 * p1.Item3 + l2 * p2.Item3;
                    int idx = y * w + x;
                    if (isTerrain)
                    {
                        // NaN marks a terrain cell not yet written. A NaN entry in zc is never
                        // replaced, because the > comparison is false.
                        if (double.IsNaN(zt[idx]) || z > zt[idx]) zt[idx] = z;
                    }
                    else if (z > zc[idx])
                    {
                        zc[idx] = z;
                        cc[idx] = col;
                    }
                }
            }
        }
    }

    private static double TerrainHeightAt(int i, int j, int w, int h, double[] zt)
    {
        // Out-of-range indices are clamped to the nearest edge cell, and a cell with no terrain
        // reads as height 0.
        i = Math.Clamp(i, 0, w - 1);
        j = Math.Clamp(j, 0, h - 1);
        double z = zt[j * w + i];
        return double.IsNaN(z) ? 0 : z;
    }

    internal static bool IsNearColor(Color? c, int r, int g, int b)
    {
        if (c is not Color color) return false;
        // Each channel may differ by up to 12 inclusive; for example (130,60,10) is near
        // (120,50,0). A null colour is never near.
        return Math.Abs(color.R - r) <= 12 && Math.Abs(color.G - g) <= 12 && Math.Abs(color.B - b) <= 12;
    }

    internal static byte[] ReadBgraPixels(string p, out int w, out int h)
    {
        using FileStream fs = File.OpenRead(p);
        // OnLoad decodes the whole image before the stream closes. Only the first frame is used,
        // converted to Bgra32.
        var bmp = new FormatConvertedBitmap(BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        w = bmp.PixelWidth;
        h = bmp.PixelHeight;
        byte[] pixels = new byte[w * h * 4];
        // The stride is exactly w * 4, so pixel (x, y) starts at byte (y * w + x) * 4 in B, G, R,
        // A order.
        bmp.CopyPixels(pixels, w * 4, 0);
        return pixels;
    }

    internal static string FloatsToBase64(float[] v)
    {
        byte[] bytes = new byte[v.Length * 4];
        // The raw float bytes are copied in the machine's byte order.
        Buffer.BlockCopy(v, 0, bytes, 0, bytes.Length);
        return Convert.ToBase64String(bytes);
    }

    internal static string FormatDouble(double v)
    {
        // "R" round-trips the double, and the invariant culture keeps '.' as the decimal separator
        // in JSON.
        return v.ToString("R", CultureInfo.InvariantCulture);
    }

    private static string WriteGltf(string outDir, string name, float[] pos, (int, int)[] prims, double[] nodeTx, string materialsJson = "[]", string texturesJson = "", string imagesJson = "")
    {
        int count = pos.Length / 3;
        // pos is flat x, y, z triples. The per-axis min and max fill the POSITION accessor bounds,
        // and an empty pos makes Min throw.
        var xs = Enumerable.Range(0, count).Select(i => pos[3 * i]);
        var ys = Enumerable.Range(0, count).Select(i => pos[3 * i + 1]);
        var zs = Enumerable.Range(0, count).Select(i => pos[3 * i + 2]);
        string min = $"[{FormatDouble(xs.Min())},{FormatDouble(ys.Min())},{FormatDouble(zs.Min())}]";
        string max = $"[{FormatDouble(xs.Max())},{FormatDouble(ys.Max())},{FormatDouble(zs.Max())}]";
        // Each primitive is a (mode, material index) pair. A negative index leaves out the
        // material property.
        string primitives = string.Join(",", prims.Select(p =>
            "{\"attributes\":{\"POSITION\":0},\"mode\":" + p.Item1.ToString() + (p.Item2 >= 0 ? ",\"material\":" + p.Item2.ToString() : "") + "}"));
        // Each translation adds a node that reuses mesh 0, shifted along X. For example, {0, 10}
        // gives two nodes and scene nodes [0,1].
        string nodes = string.Join(",", nodeTx.Select(tx => "{\"mesh\":0,\"translation\":[" + FormatDouble(tx) + ",0,0]}"));
        string extras = (texturesJson.Length > 0 ? ",\"textures\":" + texturesJson : "") + (imagesJson.Length > 0 ? ",\"images\":" + imagesJson : "");
        string byteLength = (pos.Length * 4).ToString();
        // 5126 is the glTF code for 32-bit float components. Textures and images are written only
        // when their JSON text is non-empty.
        string gltf = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[" + string.Join(",", Enumerable.Range(0, nodeTx.Length))
            + "]}],\"nodes\":[" + nodes + "],\"meshes\":[{\"name\":\"" + name + "\",\"primitives\":[" + primitives + "]}],\"materials\":" + materialsJson + extras
            + ",\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":" + count.ToString() + ",\"type\":\"VEC3\",\"min\":" + min + ",\"max\":" + max
            + "}],\"bufferViews\":[{\"buffer\":0,\"byteLength\":" + byteLength + "}],\"buffers\":[{\"byteLength\":" + byteLength
            + ",\"uri\":\"data:application/octet-stream;base64," + FloatsToBase64(pos) + "\"}]}";
        string path = Path.Combine(outDir, name + ".gltf");
        File.WriteAllText(path, gltf, new UTF8Encoding(false));
        return path;
    }

    internal static byte[]? FindOriginalRgba(TacticalBimAlignAndClashManager.ImportedBimResult r, string name)
    {
        // Returns the first mesh whose name contains name (case-sensitive), or null when none
        // matches.
        return r.TacticalMeshes.FirstOrDefault(m => m.Name.Contains(name, StringComparison.Ordinal))?.OriginalRgba;
    }

    internal static TacticalBimAlignAndClashManager.ImportedBimResult? ImportExternalBim(string path, out string err)
    {
        err = "";
        try
        {
            // Exceptions other than out-of-memory come back as null with err set to the type name
            // and message. An out-of-memory exception propagates.
            return TacticalBimAlignAndClashManager.ImportAndAlignExternalBim(path, 254320.5, 2681450.25, 112, null, null, null);
        }
        catch (Exception x) when (x is not OutOfMemoryException)
        {
            err = x.GetType().Name + "：" + x.Message;
            return null;
        }
    }

    internal static bool IsHalfScaleMapping((BitmapSource, Point3D[], Point[]) inf)
    {
        // Requires at least four pairs and that each 2D point equal half the 3D offset from the
        // first 3D point, with Y negated, to within 1e-5. For example, with a first point of
        // (10,20), (14,26) must map to (2,-3).
        return inf.Item2.Length == inf.Item3.Length && inf.Item2.Length >= 4
            && Enumerable.Range(0, inf.Item2.Length).All(i =>
                Math.Abs(inf.Item3[i].X - (inf.Item2[i].X - inf.Item2[0].X) / 2) < 1e-5
                && Math.Abs(inf.Item3[i].Y + (inf.Item2[i].Y - inf.Item2[0].Y) / 2) < 1e-5);
    }

    private static string ExportNodeLabels(string outDir, JsonNode? appNode, string lang, JsonElement env, string tag, string toml)
    {
        // Calls with the same tag and language overwrite the same file. The nodeLabels payload is
        // read back from the exported HTML, and "" is returned when it is absent.
        string path = Path.Combine(outDir, $"archive_labels_{tag}_{lang}.html");
        InteractiveHtml3dExporter.ExportToFile(path, env, appNode, new InteractiveHtml3dExporter.ExportMetadata { ProjectName = "Braced cut", IsLicensed = true, HudLanguage = lang, ProjectToml = toml });
        using JsonDocument doc = Engine3dGateChecks.ReadPayload(File.ReadAllText(path, Encoding.UTF8));
        return doc.RootElement.TryGetProperty("nodeLabels", out JsonElement labels) ? labels.GetRawText() : "";
    }

    private static JsonObject? RunToolExport(string toolName, Dictionary<string, object> payload, string locale, ref string? exportErr)
    {
        // The caller's dictionary is modified, with any existing "_locale" overwritten. On
        // failure, exportErr receives the message and null is returned; on success it is left
        // unchanged.
        payload["_locale"] = locale;
        try
        {
            return JsonNode.Parse(Native.ToolExport(toolName, JsonSerializer.Serialize(payload))) as JsonObject;
        }
        catch (Exception x)
        {
            exportErr = x.Message;
            return null;
        }
    }
}
