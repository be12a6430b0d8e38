/*
 * Nested scope classes carry the data behind the actions offered for one shape drawn on the map,
 * and run those actions. DrawScope holds the drawn points, the document text and its parsed JSON,
 * the owning window and a cache of the fields each section's new elements have. Every other scope
 * reaches a DrawScope, either directly or through PointScope, LinkScope or AppendScope, and adds
 * one value such as a path, key or id. Their methods call back into the owner to append or add
 * elements, replace a table or move a point param.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow
{
    // ==================== Map draw mode ====================

    /// <summary>State shared by the actions offered for one drawn shape.</summary>
    private sealed class DrawScope
    {
        /// <summary>
        /// Keyed by array path; an empty list is cached as well, so a section whose template lookup
        /// failed is not asked again.
        /// </summary>
        public Dictionary<string, List<(string, string)>> fieldCache;
        public string text;
        public JsonNode json;
        public MainWindow owner;
        public List<Point> pts;

        /// <summary>(key, kind) of the fields a new element of the section has; cached per section.</summary>
        internal List<(string, string)> FieldsOf(string arrayPath)
        {
            // A cache hit returns the stored list instance itself, so all callers share it.
            if (fieldCache.TryGetValue(arrayPath, out var list)) return list;
            list = [];
            // Native.NewElement answers with JSON holding "ok" and, when ok is true, a "fields"
            // array of key/kind objects; a false "ok" leaves the list empty.
            using (var doc = JsonDocument.Parse(Native.NewElement(text, arrayPath)))
            {
                if (doc.RootElement.GetProperty("ok").GetBoolean())
                {
                    foreach (var f in doc.RootElement.GetProperty("fields").EnumerateArray())
                        list.Add((f.GetProperty("key").GetString() ?? "", f.GetProperty("kind").GetString() ?? ""));
                }
            }
            // The assignment stores the list in the cache and also returns it.
            return fieldCache[arrayPath] = list;
        }

        /// <summary>Whether any existing element of the section carries the key.</summary>
        internal bool HasKey(string arrayPath, string key)
        {
            // A path that does not resolve to a JsonArray counts as having no element with the
            // key.
            if (NodeAt(json, arrayPath) is not JsonArray arr) return false;
            return arr.OfType<JsonObject>().Any(o => o.ContainsKey(key));
        }

        /// <summary>
        /// A param is point-based when the section's template gives an "at" field of kind "point",
        /// or when any existing element already has an "at" key, so sections whose template omits
        /// the field still qualify.
        /// </summary>
        internal bool IsPointParam(ParamItem l)
            => FieldsOf(l.ArrayPath).Any(f => f.Item1 == "at" && f.Item2 == "point") || HasKey(l.ArrayPath, "at");
    }

    private sealed class TableScope
    {
        public string path;
        public DrawScope draw;

        /// <summary>
        /// The table at path is replaced with the drawn points.
        /// </summary>
        internal void ReplaceTable() => draw.owner.ReplaceTable(path, draw.pts);
    }

    private sealed class AppendScope
    {
        public ParamItem lp;
        public string ap;
        public DrawScope draw;

        internal void Append()
        {
            // The append op is queued on the owner's _ops before RebuildParams runs, and only then
            // is the success status shown.
            draw.owner._ops.Add(new JsonObject { ["op"] = "append", ["path"] = ap, ["value"] = PointsToJson(draw.pts) });
            draw.owner.RebuildParams(null);
            draw.owner.SetStatus(MapToolText.ElementAdded(lp.ElementName), Theme.Success);
        }
    }

    private sealed class PointsKeyScope
    {
        public List<(string, string)> f;
        public string key;
        public AppendScope append;

        /// <summary>
        /// A key counts as a points field when the template gives it kind "points" or when any
        /// existing element of the section already carries it.
        /// </summary>
        internal bool IsPointsField(string k)
            => f.Any(x => x.Item1 == k && x.Item2 == "points") || append.draw.HasKey(append.ap, k);

        internal void AddElement()
        {
            var values = new Dictionary<string, JsonNode> { [key] = PointsToJson(append.draw.pts) };
            // The points are also passed as a fix object only when the key is not among the
            // template fields; for example, template fields [("name","text")] with key "path" give
            // fix = { "path": points }.
            JsonObject? fix = f.Any(x => x.Item1 == key) ? null : new JsonObject { [key] = PointsToJson(append.draw.pts) };
            append.draw.owner.AddDrawnElement(append.ap, values, fix);
        }
    }

    private sealed class PointScope
    {
        public Point w;
        public DrawScope draw;

        /// <summary>
        /// Only the shape's first point is measured, so for a multi-point shape this is the
        /// distance from its start to w.
        /// </summary>
        internal double DistanceTo(MapView.EditShape s) => (s.Pts[0] - w).Length;
    }

    private sealed class AtPointScope
    {
        public string ap;
        public PointScope point;

        internal void AddElement()
            => point.draw.owner.AddDrawnElement(ap, new Dictionary<string, JsonNode> { ["at"] = Pt(point.w.X, point.w.Y) }, null);
    }

    private sealed class MovePointScope
    {
        public string key;
        public PointScope point;

        /// <summary>
        /// The param named by key is moved to the clicked point w.
        /// </summary>
        internal void Move() => point.draw.owner.MovePointParam(key, point.w);
    }

    private sealed class LinkScope
    {
        public string from;
        public string to;
        public DrawScope draw;
    }

    private sealed class LinkAddScope
    {
        public string ap;
        public LinkScope link;

        /// <summary>
        /// "from" comes from the first drawn point and "to" from the last; with a single point both
        /// are the same, and at least one point is needed.
        /// </summary>
        internal void AddByPoints()
        {
            var pts = link.draw.pts;
            var values = new Dictionary<string, JsonNode>
            {
                ["from"] = Pt(pts[0].X, pts[0].Y),
                ["to"] = Pt(pts[pts.Count - 1].X, pts[pts.Count - 1].Y),
            };
            link.draw.owner.AddDrawnElement(ap, values, null);
        }
    }

    private sealed class LinkFixScope
    {
        public JsonObject fix;
        public LinkAddScope add;

        /// <summary>
        /// Here "from" and "to" are the stored ids rather than coordinates, and the fix object is
        /// passed along.
        /// </summary>
        internal void AddByIds()
            => add.link.draw.owner.AddDrawnElement(add.ap,
                new Dictionary<string, JsonNode> { ["from"] = add.link.from, ["to"] = add.link.to }, fix);
    }

    private sealed class LinkPresetScope
    {
        public Dictionary<string, JsonNode> pre;
        public LinkAddScope add;

        /// <summary>
        /// The preset values are added as they are, with no fix object.
        /// </summary>
        internal void AddPreset() => add.link.draw.owner.AddDrawnElement(add.ap, pre, null);
    }

    private sealed class LinkTableScope
    {
        public string path;
        public LinkScope link;

        /// <summary>
        /// Like TableScope, but reaches the drawn points through the link's DrawScope.
        /// </summary>
        internal void ReplaceTable() => link.draw.owner.ReplaceTable(path, link.draw.pts);
    }
}
