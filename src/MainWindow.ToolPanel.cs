/*
 * Small helper objects for the tool panel read values by key, match keys and paths, and check a
 * new list element before it is added. Tool output values arrive as strings and are parsed with
 * the invariant culture, with a fallback or null when parsing fails. NewElementContext works on a
 * copy of the project text: it appends the candidate row through EngineService and checks the
 * result. It then reports only errors that appending the row caused, along with the schema fields
 * those errors name. The slope search reader and writer go through the owner's _allParams list by
 * path, so both need that list to be loaded.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HydroStudio.Contracts;
using HydroStudio.Services;

namespace HydroStudio;

public partial class MainWindow
{
    /// <summary>Walks a token list; tells whether the current token starts a number or a bound.</summary>
    private sealed partial class TokenCursor
    {
        public int i;

        internal bool AtNumber(string[] tokens)
        {
            if (i >= tokens.Length) return false;
            var t = tokens[i];
            // An empty token counts as a number start, and so do a leading sign or a bound mark (≤
            // or ≥).
            return t.Length == 0 || char.IsDigit(t[0]) || t[0] is '+' or '-' or '≤' or '≥';
        }
    }

    /// <summary>Typed reads over a tool's SI value map and its output values.</summary>
    private sealed class ToolOutputReader
    {
        public Dictionary<string, string> siMap = null!;
        public ToolOutputDto dto = null!;

        /// <summary>
        /// Falls back when the key is missing, the text does not parse, or the value is NaN or
        /// infinite; the invariant culture makes "1.5" parse the same in any locale.
        /// </summary>
        internal double Num(string k, double fb = 0d)
            => siMap.TryGetValue(k, out var s)
               && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && double.IsFinite(v) ? v : fb;

        /// <summary>
        /// Same parse rules as Num, but a missing or bad value gives null instead of a fallback.
        /// </summary>
        internal double? Opt(string k)
            => siMap.TryGetValue(k, out var s)
               && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
               && double.IsFinite(v) ? v : null;

        /// <summary>
        /// An empty string counts as missing and gives the fallback.
        /// </summary>
        internal string Text(string k, string fb = "")
            => siMap.TryGetValue(k, out var s) && s.Length > 0 ? s : fb;

        /// <summary>
        /// Only the exact lowercase "true" is true; "True" or "1" read as false.
        /// </summary>
        internal bool Flag(string k) => siMap.TryGetValue(k, out var s) && s == "true";

        /// <summary>
        /// Reads from the output values, not the SI map, and takes the first entry with the key. A
        /// missing key gives null because parsing null fails, and NaN or infinity are not rejected
        /// here.
        /// </summary>
        internal double? Value(string k)
            => double.TryParse(dto.Values.FirstOrDefault(v => v.Key == k)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>One soil layer as the tool inputs describe it.</summary>
    private sealed class LayerReader
    {
        public Func<string, double, double> num = null!;
        public Func<string, string, string> ch = null!;
        public Func<string, double?> opt = null!;
        public double t0;

        /// <summary>
        /// For k = 2 this reads keys such as "layer2_bottom_m" and "layer2_type". Defaults are
        /// bottom 0, sand, gamma_t 18 and gamma_sat 19. Any type other than "clay" counts as not
        /// clay, and Su stays null when absent.
        /// </summary>
        internal (double Bottom, bool Clay, double GammaT, double GammaSat, double? Su) Layer(int k)
            => (num($"layer{k}_bottom_m", 0d), ch($"layer{k}_type", "sand") == "clay",
                num($"layer{k}_gamma_t", 18d), num($"layer{k}_gamma_sat", 19d), opt($"layer{k}_su"));

        /// <summary>
        /// Uses a 1e-9 tolerance, so tiny rounding noise against t0 does not count as a difference.
        /// </summary>
        internal bool Differs(double c) => Math.Abs(c - t0) > 1e-09;
    }

    private sealed class ToolValueKeyMatch
    {
        public string k = "";

        internal bool Matches(ToolValueDto v) => v.Key == k;
    }

    private sealed class LabelPrefixMatch
    {
        public List<string> labels = null!;

        internal bool AnyStartsWith(string m) => labels.Any(l => l.StartsWith(m, StringComparison.Ordinal));
    }

    /// <summary>State of the "new element" dialog: default values and the check of a candidate row.</summary>
    private sealed class NewElementContext
    {
        public JsonNode? json;
        public ParamItem list = null!;
        public Dictionary<string, JsonNode?>? presets;
        public JsonObject? first;
        public HashSet<string> used = null!;
        public string baseDir = "";
        public string arrayPath = "";
        public string text = "";
        public bool baseDone;
        public string? baseErr;
        public int index;

        /// <summary>
        /// Falls back to a one-based label when the element has no id, so index 0 becomes "#1".
        /// </summary>
        internal (string Id, JsonObject Row) Labeled(JsonObject o, int i)
            => (ParamBuilder.ElementId(json, $"{list.ArrayPath}.{i}") ?? $"#{i + 1}", o);

        internal JsonNode? DefaultFor(string key)
        {
            // A preset always wins, even one stored as null. It is deep-cloned so that editing the
            // new row cannot change the preset.
            if (presets != null && presets.TryGetValue(key, out var preset))
                return preset?.DeepClone();
            if (key == "id" || key == "name")
            {
                // The seed is the first row's string id or name; with no such string it is the
                // element name plus "0", or "N0" when the name is empty. UniqueName then checks it
                // against the names already used.
                var seed = first?[key] is JsonValue v && v.TryGetValue<string>(out var s)
                    ? s
                    : (list.ElementName.Length > 0 ? list.ElementName : "N") + "0";
                return JsonValue.Create(UniqueName(seed, used));
            }
            // Only scalar values are copied from the first row; an object or array at the key
            // gives no default.
            var node = NodeAt(first, key);
            return node is JsonValue ? node.DeepClone() : null;
        }

        internal string? CheckError(string t)
        {
            var check = EngineService.CheckProject(t, baseDir, arrayPath);
            // Null means the text passes the check.
            return check.Ok ? null : check.FormatError(MwParamText.InvalidSettings);
        }

        /// <summary>
        /// Appends the row to a copy of the project and checks it. An error the project already had
        /// before the append does not count; otherwise the fields named in the error are offered.
        /// </summary>
        internal (string? Error, List<NewElementDialog.Extra> Extras) TryAppend(JsonObject o)
        {
            // A single append operation at arrayPath, carrying a clone so the caller's object is
            // not attached to this array.
            var ops = new JsonArray(new JsonObject { ["op"] = "append", ["path"] = arrayPath, ["value"] = o.DeepClone() });
            var edit = EngineService.EditToml(text, ops.ToJsonString(), baseDir);
            if (!edit.Ok)
                return (ProjectErrorText.Localize(edit.FormatError(MwParamText.InvalidSettings)), new List<NewElementDialog.Extra>());
            // If the edit returns no text, the unedited text is checked instead.
            var edited = edit.Text ?? text;
            var check = EngineService.CheckProject(edited, baseDir, arrayPath);
            if (check.Ok) return (null, new List<NewElementDialog.Extra>());
            var err = check.FormatError(MwParamText.InvalidSettings);
            // The project's own error is computed once and cached; baseDone stays true even when
            // that error is null.
            if (!baseDone)
            {
                baseErr = CheckError(text);
                baseDone = true;
            }
            // Getting the same error text as before the append means the new row did not cause it,
            // so the row is accepted.
            if (err == baseErr) return (null, new List<NewElementDialog.Extra>());
            // The candidate field names are every identifier-like word in the error message plus
            // each dot-separated part of the reported error field.
            var words = new HashSet<string>(Regex.Matches(err, "[A-Za-z_][A-Za-z0-9_]*").Select(m => m.Value));
            if (!string.IsNullOrEmpty(check.ErrorField))
                foreach (var part in check.ErrorField.Split('.'))
                    words.Add(part);
            var extras = new List<NewElementDialog.Extra>();
            var schema = EngineService.GetParamSchema(edited, null);
            if (schema.Ok)
            {
                // index must be the position the appended row takes, or no leaves will match this
                // prefix.
                var prefix = $"{arrayPath}.{index}.";
                foreach (var leaf in schema.Leaves)
                {
                    if (!leaf.Path.StartsWith(prefix) || !string.IsNullOrEmpty(leaf.VirtualParent)) continue;
                    var rel = leaf.Path[prefix.Length..];
                    if (!words.Contains(Last(rel))) continue;
                    var kind = leaf.Kind switch
                    {
                        "number" => "number",
                        "bool" => "bool",
                        "choice" => "choice",
                        "line" => "text",
                        "table" => leaf.Columns.GetValueOrDefault() != 1 ? "points" : "numbers",
                        _ => "",
                    };
                    if (kind.Length == 0) continue;
                    // Choices that depend on another setting are left out of the offered list.
                    var choices = leaf.Choices.Where(c => string.IsNullOrEmpty(c.Needs))
                        .Select(c => (c.Value, c.Label)).ToList();
                    extras.Add(new NewElementDialog.Extra(rel, kind, leaf.Integer, choices));
                }
            }
            return (ProjectErrorText.Localize(err), extras);
        }
    }

    private sealed class ParentQualifier
    {
        public string parent = "";

        /// <summary>
        /// With parent "a", ("b", true) becomes ("a.b", true); an empty parent leaves the name
        /// unchanged.
        /// </summary>
        internal (string, bool) Qualify((string, bool) r)
            => (parent.Length > 0 ? parent + "." + r.Item1 : r.Item1, r.Item2);

        internal string QualifiedPath((string, bool) r)
            => parent.Length > 0 ? parent + "." + r.Item1 : r.Item1;
    }

    private sealed class OtherPathMatch
    {
        public string other = "";

        internal bool IsOther(ParamItem p) => p.Path == other;

        internal bool IsOtherName((string, bool) n) => n.Item1 == other;
    }

    private sealed class ParamPathExactMatch
    {
        public string path = "";

        internal bool Matches(ParamItem p) => p.Path == path;
    }

    private sealed class PreviousKeyMatch
    {
        public string prevKey = "";

        internal bool Matches((string, string) s) => s.Item1 == prevKey;
    }

    /// <summary>Rows of one return period and the time axis of its hydrograph.</summary>
    private sealed class ReturnPeriodRows
    {
        public int t;
        public double dt;

        internal bool IsPeriod(JsonElement r) => r.GetProperty("return_period").GetInt32() == t;

        /// <summary>
        /// With n = 3 and dt = 0.5 this gives 0, 0.5 and 1.0.
        /// </summary>
        internal double[] Times(int n) => Enumerable.Range(0, n).Select(i => i * dt).ToArray();
    }

    private sealed class SlopeSearchReader
    {
        public MainWindow Owner = null!;
        public int slopeIdx;

        /// <summary>
        /// Gives null when no number parameter exists for this slope and key, or when it holds no
        /// number.
        /// </summary>
        internal double? Read(string key)
            => Owner._allParams.FirstOrDefault(p => p.Path == $"swc.slopes.{slopeIdx}.search.{key}"
                                                   && p.Kind == ParamKind.Number && p.HasNumber)?.Number;
    }

    private sealed class SlopeSearchWriter
    {
        public MainWindow Owner = null!;
        public int slopeIdx;

        internal void Write(string key, double val)
        {
            var item = Owner._allParams.FirstOrDefault(p => p.Path == $"swc.slopes.{slopeIdx}.search.{key}"
                                                           && p.Kind == ParamKind.Number);
            // Rounds to two decimals, so 3.14159 is stored as 3.14. A missing parameter is skipped
            // without an error.
            if (item != null) item.Number = Math.Round(val, 2);
        }
    }

    private sealed class NameClassMatch
    {
        public string[] parts = null!;

        /// <summary>
        /// A one-part name matches on the first field only; a second part must also equal the
        /// second field.
        /// </summary>
        internal bool Matches((string, string, JsonElement, int) c)
            => c.Item1 == parts[0] && (parts.Length < 2 || c.Item2 == parts[1]);
    }
}
