/*
 * Turns one scene JSON object into lookup tables for the 3D view: member cards and D/C values
 * keyed by node name, scalar fields with a value range, colorbar specs keyed by overlay mode,
 * translated notes and node labels in each language. Parse is the entry point and reads
 * node_labels, members, fields, legends and notes in that order, skipping any section that is
 * missing or has the wrong JSON type. A non-object scene therefore gives an empty instance.
 * Status, basis tags and note text are taken from the JSON as they are and only translated for
 * display. FillNodeLabelsFromCore can add more labels later, into the same NodeLabels dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;

namespace HydroStudio;

/// <summary>
/// Scene JSON 的 .NET 端解析：只讀 Rust 算好的 pass/fail/undetermined 與 basis tag，
/// 把 tag 翻成目前語言的人話；本端不自行判定。
/// </summary>
internal sealed class Engine3dSceneData
{
    // 構件卡（點一下 3D 構件出現的卡片）資料，由 scene JSON 的 members 而來。
    // status = 規範檢核結論；basis = 算這個結論用到的量。
    public Dictionary<string, SceneView.MemberCardData> Members { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A null lang falls back to the current UI language. The name comes back unchanged for zh-TW,
    /// for names with no entry, and for any language other than ja or en; for example, "ko" returns
    /// the name.
    /// </summary>
    public string NodeLabel(string name, string lang = null)
    {
        var l = lang ?? UiI18n.CurrentLanguage;
        return l == "zh-TW" || !NodeLabels.TryGetValue(name, out var t) ? name : l == "ja" ? t.Ja : l == "en" ? t.En : name;
    }

    private void AddNodeLabels(JsonElement nls)
    {
        if (nls.ValueKind != JsonValueKind.Array) return;
        foreach (var n in nls.EnumerateArray())
        {
            var name = Str(n, "name");
            if (name is not { Length: > 0 }) continue;
            var en = Str(n, "en"); var ja = Str(n, "ja");
            // An empty or missing en or ja text falls back to the name, so a lookup never gives an
            // empty label. A repeated name overwrites the earlier entry.
            NodeLabels[name] = (en is { Length: > 0 } ? en : name, ja is { Length: > 0 } ? ja : name);
        }
    }

    /// <summary>向 Rust 查點名稱的多語標籤並補入 NodeLabels；查詢失敗時不動。</summary>
    internal void FillNodeLabelsFromCore(IEnumerable<string> names, string toml)
    {
        try
        {
            // The names go to the native core as a JSON array string together with the toml text,
            // and the reply is parsed as JSON.
            using var doc = JsonDocument.Parse(Native.SceneNodeLabels(JsonSerializer.Serialize(names.ToArray()), toml));
            // Labels are merged only when "ok" is JSON true and node_labels exists. JSON errors
            // and a missing native library or entry point are swallowed and leave NodeLabels
            // unchanged; any other exception still propagates.
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                && doc.RootElement.TryGetProperty("node_labels", out var nls))
                AddNodeLabels(nls);
        }
        catch (Exception ex) when (ex is JsonException or EntryPointNotFoundException or DllNotFoundException) { }
    }

    /// <summary>
    /// scene JSON 解析：
    /// - node_labels：點名稱的多語標籤。
    /// - members：構件卡資料。
    /// - fields：以 node_name 為鍵的標量序列；範圍取 range，缺則取有限值的最小/最大。
    /// - legends：Colorbar 規格（含 title、unit、reason）。
    /// - notes：轉為目前語言的說明。
    /// </summary>
    public static Engine3dSceneData Parse(JsonElement scene, string lang = null)
    {
        var d = new Engine3dSceneData();
        if (scene.ValueKind != JsonValueKind.Object) return d;
        if (scene.TryGetProperty("node_labels", out var nls)) d.AddNodeLabels(nls);
        if (scene.TryGetProperty("members", out var members) && members.ValueKind == JsonValueKind.Array)
            foreach (var m in members.EnumerateArray()) d.AddMember(m, lang);
        if (scene.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in fields.EnumerateArray())
            {
                var node = Str(f, "node_name"); var q = Str(f, "quantity");
                // Entries with no node name or no values array are skipped. Non-number values
                // become NaN, so each value keeps its index.
                if (node.Length == 0 || !f.TryGetProperty("values", out var vals) || vals.ValueKind != JsonValueKind.Array) continue;
                var arr = vals.EnumerateArray()
                    .Select(v => v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : float.NaN).ToArray();
                // An explicit range wins. Otherwise min and max come from the finite values only,
                // or are 0 when none are finite. Example: values [2, null, 5] become [2, NaN, 5],
                // giving 2..5. A repeated node name replaces the earlier field.
                var r = Range(f);
                d.Fields[node] = (q, arr,
                    r is { } ra ? ra.min : arr.Where(float.IsFinite).DefaultIfEmpty(0f).Min(),
                    r is { } rb ? rb.max : arr.Where(float.IsFinite).DefaultIfEmpty(0f).Max());
            }
        }
        if (scene.TryGetProperty("legends", out var legends) && legends.ValueKind == JsonValueKind.Array)
            foreach (var l in legends.EnumerateArray())
                d.AddLegend(l, lang);
        if (scene.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
            foreach (var n in notes.EnumerateArray())
            {
                var t = n.GetString();
                // Empty note strings are dropped; the rest are translated into the requested
                // language.
                if (t is { Length: > 0 }) d.Notes.Add(Core(t, lang));
            }
        return d;
    }

    private void AddMember(JsonElement m, string lang)
    {
        var node = Str(m, "node_name");
        if (node.Length == 0) return;
        var nuKn = Num(m, "n_u_kn");        // 控制軸力
        var nallKn = Num(m, "n_all_kn");
        var dc = Num(m, "dc");
        var kind = Str(m, "kind");
        // A missing level_index means 0, which adds no level suffix. A missing pieces value means
        // 1, which adds no "×n" suffix to the section.
        var level = m.TryGetProperty("level_index", out var li) && li.ValueKind == JsonValueKind.Number ? li.GetInt32() : 0;
        var pieces = m.TryGetProperty("pieces", out var pp) && pp.ValueKind == JsonValueKind.Number ? pp.GetInt32() : 1;
        // status 契約：pass/fail/undetermined；缺或異常值 = 未判定。
        var status = Str(m, "status") is "pass" or "fail" ? Str(m, "status") : "undetermined";
        var basis = m.TryGetProperty("basis", out var bs) && bs.ValueKind == JsonValueKind.Array
            ? bs.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : new List<string>();
        // Example: section "H300" with pieces 2 gives "H300 ×2".
        var section = Str(m, "section_label") + (pieces > 1 ? $" ×{pieces}" : "");
        // 人話行由 Rust 送來的 basis tag 翻譯，本端不做解析/比較（Rust 是唯一算路徑）。
        var hr = string.Join(Sep(lang), basis.Select(x => Basis(x, lang)));
        // The raw tags are joined with a full-width separator. They go on the card only when
        // translation changed the text; otherwise an empty string is passed.
        var raw = string.Join("；", basis);
        var kindL = Engine3dText.MemberKind(kind, lang) + (level > 0 ? " " + Engine3dText.MemberLevel(level, lang) : "");
        // The axial force texts are both filled only when n_u_kn and n_all_kn are both numbers; if
        // either is missing, both are null. dc is shown with three decimals in invariant culture,
        // so 0.8567 becomes "0.857".
        Members[node] = new SceneView.MemberCardData(Str(m, "member_id"), section, kindL,
            nuKn is { } a && nallKn.HasValue ? Kn(a) : null, nuKn.HasValue && nallKn is { } b ? Kn(b) : null,
            dc, dc?.ToString("0.000", CultureInfo.InvariantCulture), status, hr, Core(Str(m, "note"), lang),
            hr == raw ? "" : raw);
        // Only members with a numeric dc get an entry in MemberDc.
        if (dc is { } dv) MemberDc[node] = dv;
    }

    /// <summary>
    /// Example: 12345.678 gives "12,345.68 kN" and 5 gives "5 kN".
    /// </summary>
    private static string Kn(double v) => v.ToString("#,0.##", CultureInfo.InvariantCulture) + " kN";

    private void AddLegend(JsonElement l, string lang)
    {
        // Legends without a numeric overlay_mode are dropped.
        if (!l.TryGetProperty("overlay_mode", out var om) || om.ValueKind != JsonValueKind.Number) return;
        var mode = om.GetInt32();
        var q = Str(l, "quantity");
        var title = Engine3dText.QuantityName(q, lang, Str(l, "title"));
        var unit = Str(l, "unit");
        var available = l.TryGetProperty("available", out var av) && av.ValueKind == JsonValueKind.True;
        var reason = Engine3dText.LegendReason(Str(l, "reason"), lang);
        var lines = new List<(double, string)>();
        // 來源：legend 層 source 在前，各常值線的 source 依序補入（不重複）。
        var sources = new List<string>();
        // The legend-level source comes first. Each line's source is then appended in order,
        // skipping duplicates.
        string? src = Str(l, "source"); if (src is { Length: > 0 }) sources.Add(src);
        if (l.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var ln in arr.EnumerateArray())
                if (Num(ln, "value") is { } val)
                {
                    lines.Add((val, Engine3dText.LegendLineLabel(Str(ln, "label"), Str(ln, "kind"), lang)));
                    string? ls = Str(ln, "source"); if (ls is { Length: > 0 } && !sources.Contains(ls)) sources.Add(ls);
                }
        // Lines and sources are still read for mode 0, but no colorbar is stored for it.
        if (mode == 0) return;  // mode 0：無 legend
        var range = Range(l);
        // When the legend is not available or has no valid range, a placeholder spec is stored
        // with scale 0..1, no stops, no lines and the flag set to false, so the mode still has an
        // entry that shows its reason.
        if (!available || range is null)
        {
            // 不可用或無範圍：不套色，只顯示 reason
            Colorbars[mode] = new SceneView.ColorbarSpec(title, unit, 0, 1, Array.Empty<(double, Color)>(),
                Array.Empty<(double, string)>(), "", false, reason, "");
            return;
        }
        var (min, max) = (range.Value.min, range.Value.max);
        // 色尺：strut_dc=D/C 綠→紅（大於 1 延伸深紅）；cut_fill=雙向色尺、零白；
        // flood_depth=0～水位 淺水藍→深藍；其他數量無色階。
        IReadOnlyList<(double, Color)> cb;
        switch (q)
        {
            // Example: a range max of 1.4 keeps max at 1.4, with stops at 0, 1 and 2.0, because
            // the deep stop is placed at max(max, 2). A range max of 0.7 lifts max to 1 and uses
            // two stops.
            case "strut_dc":                                   // 綠→紅，大於 1 延伸至深紅
                min = 0;
                max = Math.Max(1.0, max);
                cb = max > 1.0
                    ? new[] { (0.0, DcGreen), (1.0, DcRed), (Math.Max(max, 2.0), DcDeep) }
                    : new[] { (0.0, DcGreen), (1.0, DcRed) };
                break;
            case "cut_fill":                                   // 負端紅、正端藍，零白
            {
                // The scale is made symmetric around zero. Range [-3, 5] gives halfSpan 5 and
                // scale -5..5. The 1e-6 floor keeps the span nonzero when both ends are 0.
                var halfSpan = Math.Max(1e-6, Math.Max(Math.Abs(min), Math.Abs(max)));
                min = -halfSpan; max = halfSpan;
                cb = new[] { (-halfSpan, CutRed), (0.0, ZeroWhite), (halfSpan, FillBlue) };
                break;
            }
            case "flood_depth":                                // 0～水位 淺水藍→深藍
                // The scale starts at 0 whatever the range minimum is. Example: a range max of 2.5
                // gives 0..2.5, and the deep stop sits at 2.5.
                min = 0.0; max = Math.Max(1e-6, max);
                cb = new[] { (0.0, FloodShallow), (max, FloodDeep) };
                break;
            // Other quantities get a scale and lines but no colour stops.
            default: cb = Array.Empty<(double, Color)>(); break;
        }
        // 常值線數值納入尺範圍
        foreach (var (v, _) in lines) { min = Math.Min(min, v); max = Math.Max(max, v); }
        // Constant lines can widen the scale after the stops were set. A span under 1e-9 is opened
        // to width 1, so min = max = 3 becomes 3..4.
        if (max - min < 1e-9) max = min + 1.0;
        // Source tags are translated the same way as member basis tags. The raw text is kept only
        // when it differs from the translated text.
        var hr = string.Join(Sep(lang), sources.Select(x => Basis(x, lang)));
        var raw = string.Join("；", sources);
        Colorbars[mode] = new SceneView.ColorbarSpec(title, unit, min, max, cb, lines, hr, true, reason, hr == raw ? "" : raw);
    }

    /// <summary>
    /// A null lang uses the current UI language. en and ja are looked up in CoreText; any other
    /// language returns the Chinese text as it is.
    /// </summary>
    private static string Core(string zh, string lang) => (lang ?? UiI18n.CurrentLanguage) switch
    {
        "en" => CoreText.En(zh), "ja" => CoreText.Ja(zh), _ => zh,
    };

    /// <summary>basis tag 翻成目前語言（英文用平白版）。</summary>
    private static string Basis(string zh, string lang) => (lang ?? UiI18n.CurrentLanguage) switch
    {
        "ja" => CoreText.Ja(zh), "en" => CoreText.EnPlain(zh), _ => zh,
    };

    /// <summary>
    /// English uses "; " as the separator; every other language uses the full-width "；".
    /// </summary>
    private static string Sep(string lang) => (lang ?? UiI18n.CurrentLanguage) == "en" ? "; " : "；";

    /// <summary>
    /// Returns "" for a missing or non-string property, never null, so callers can test Length
    /// directly.
    /// </summary>
    private static string Str(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns null when the property is missing or not a number.
    /// </summary>
    private static double? Num(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Requires an array of exactly two numbers. Their order is not checked.
    /// </summary>
    private static (double min, double max)? Range(JsonElement e)
        => e.TryGetProperty("range", out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 2
           && v[0].ValueKind == JsonValueKind.Number && v[1].ValueKind == JsonValueKind.Number
            ? (v[0].GetDouble(), v[1].GetDouble()) : null;

    /// <summary>
    /// Holds only members whose dc was numeric, keyed by node name with ordinal comparison.
    /// </summary>
    public Dictionary<string, double> MemberDc { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by legend overlay_mode; mode 0 never gets an entry.
    /// </summary>
    public Dictionary<int, SceneView.ColorbarSpec> Colorbars { get; } = new();
    /// <summary>
    /// Mode holds the field's quantity string. MinV and MaxV hold either the explicit range or the
    /// finite min and max.
    /// </summary>
    public Dictionary<string, (string Mode, float[] Values, double MinV, double MaxV)> Fields { get; } = new(StringComparer.Ordinal);
    public List<string> Notes { get; } = new();
    /// <summary>A scene with nothing parsed, held until the first scene loads.</summary>
    public static Engine3dSceneData Empty => new();
    /// <summary>
    /// Filled both by Parse and by FillNodeLabelsFromCore; a later entry for the same name replaces
    /// the earlier one.
    /// </summary>
    public Dictionary<string, (string En, string Ja)> NodeLabels { get; } = new(StringComparer.Ordinal);

    // 色尺顏色
    public static readonly Color DcGreen = Color.FromRgb(0x24, 0xC7, 0x7A);
    /// <summary>
    /// These colours are the stops used in AddLegend for the strut_dc, cut_fill and flood_depth
    /// scales.
    /// </summary>
    public static readonly Color DcRed = Color.FromRgb(0xF5, 0x38, 0x3D);
    public static readonly Color DcDeep = Color.FromRgb(0x8C, 0x0D, 0x14);
    public static readonly Color CutRed = Color.FromRgb(0xC2, 0x26, 0x1F);      // 深紅（挖）
    public static readonly Color ZeroWhite = Color.FromRgb(0xF5, 0xF7, 0xFA);   // 接近白淡灰中性
    public static readonly Color FillBlue = Color.FromRgb(0x1F, 0x4D, 0xCC);    // 深藍（填）
    public static readonly Color FloodShallow = Color.FromRgb(0xB8, 0xE1, 0xFF);  // 淺水藍
    public static readonly Color FloodDeep = Color.FromRgb(0x14, 0x20, 0x80);   // 深藍
}
