/*
 * Translates the Chinese labels of parameters, their groups, values, choice options and units into
 * English and Japanese from static tables, and records each Chinese text that no table covers.
 * Each kind uses a different key: names by path, values by path plus raw JSON text with regex
 * templates as fallback, choices by last path segment plus code, groups segment by segment, and
 * ByZh by Chinese text through a merged reverse map built on first use. A miss on Han text returns
 * the input unchanged and goes through NoteMissing into lists guarded by Gate, tagged with the
 * calling thread's build path. BeginBuild empties those lists.
 */
using System.Linq;

namespace HydroStudio;

/// <summary>
/// i18n 的目錄層：全系統的「參數名、選項值、模板數值、參數組、單位」**中英日對照**
/// 的單一出處，供元件樹／參數表與匯出文件同用，保證兩者看到的是<b>同一個字</b>。
/// <para>
/// 目錄查不到的中文字串記入缺漏清單（<see cref="MissingCatalogLabels"/>），
/// 建置期間出現的非中文原始鍵記入 <see cref="RawKeyLabels"/>，供審查補齊。
/// </para>
/// org.hcl 的「值」為含引號之 JSON（字串形如 <c>"text"</c>、數字形如 <c>2.5</c>、
/// 根本不成值時為字面 <c>null</c>）；本目錄以該<b>原始文字</b>判斷模板。
/// </summary>
internal static class ParamLabelCatalog
{
    /// <summary>中文反查表（首次使用時建立）。</summary>
    static System.Collections.Generic.Dictionary<string, ParamText> _byZh;
    /// <summary>
    /// Counter that BeginBuild advances each time it empties the lists; it is changed only while
    /// Gate is held.
    /// </summary>
    static int _missingVersion;
    /// <summary>
    /// Path of the file being built on the current thread, set by SetBuildPath. Because it is
    /// thread-static, each thread sees only its own value and starts at null. Notes from a thread
    /// that never called SetBuildPath therefore carry no path, and NoteRawKey ignores them
    /// altogether.
    /// </summary>
    [System.ThreadStatic]
    static string _buildPath;

    /// <summary>
    /// Single lock for Missing, RawKeys, Groups and _missingVersion. _byZh and the read-only tables
    /// are read without it.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Missing Chinese text mapped to the first location that reported it. Ordinal comparison keeps
    /// apart texts that differ in any code unit, such as full-width and half-width punctuation.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> Missing = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Non-Chinese keys seen while a build path was set, each mapped to the build path that was
    /// active when the key was first noted.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> RawKeys = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Cache of group translations keyed by the full Chinese group path as the caller passed it.
    /// GroupOf and RegisterGroup fill it, and it is emptied all at once after it grows past 20000
    /// entries.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, ParamText> Groups = new(System.StringComparer.Ordinal);

    /// <summary>字串是否含漢字（CJK 統一漢字、擴充 A、相容漢字）。</summary>
    internal static bool HasHan(string s)
    {
        // Null or empty text has no Han. Every lookup below therefore passes it through, and
        // nothing reports it as missing.
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
        {
            // U+3400 to U+9FFF covers Extension A and the unified block, and U+F900 to U+FAFF
            // covers the compatibility ideographs. Kana lies outside both ranges, so a pure kana
            // string such as 'テスト' gives false, while '一定水位' gives true. Ideographs beyond the BMP
            // arrive as surrogate code units, which fall outside both ranges and are not detected.
            bool han = (c >= '\u3400' && c <= '\u9FFF') || (c >= '\uF900' && c <= '\uFAFF');
            // Stops at the first ideograph, because one is enough. Mixed text such as 'CFL 數'
            // therefore counts as Chinese.
            if (han) return true;
        }
        // Reached only when every char lies outside both ranges, for example 'm/s' or
        // 'kgCO2e/unit'.
        return false;
    }

    /// <summary>
    /// Starts a new collection round. It empties the missing and raw-key lists and advances
    /// _missingVersion. Groups and _byZh are left as they are, so earlier cached translations keep
    /// serving and only the record of what was missing restarts. The per-thread build path is not
    /// touched here.
    /// </summary>
    internal static void BeginBuild()
    {
        // Both clears and the counter step happen under one lock. A reader holding Gate never sees
        // one list cleared while the other still holds the previous round.
        lock (Gate)
        {
            Missing.Clear();
            RawKeys.Clear();
            _missingVersion++;
        }
    }

    /// <summary>
    /// Sets the build path for the calling thread only; other threads keep their own value. Passing
    /// null ends path tagging: NoteMissing then stores the bare location, and NoteRawKey records
    /// nothing.
    /// </summary>
    internal static void SetBuildPath(string path)
    {
        // No lock is needed because the field is thread-static, so no other thread can read or
        // write this slot.
        _buildPath = path;
    }

    /// <summary>
    /// Number of distinct missing Chinese texts since the last BeginBuild. A text reported twice
    /// counts once, because NoteMissing keeps only its first report.
    /// </summary>
    internal static int MissingCount
    {
        get
        {
            // Read under Gate because other threads may be adding entries at the same moment.
            lock (Gate) return Missing.Count;
        }
    }

    /// <summary>
    /// Records a Chinese text that no table could translate. 'where' names the failed lookup, for
    /// example 'row-group' or 'choice:type=open'. With build path 'project.hcl' set on this thread,
    /// the stored location becomes 'row-group @ project.hcl'.
    /// </summary>
    internal static void NoteMissing(string zh, string where)
    {
        // Text without Han is never recorded. Every lookup in this class returns such text
        // unchanged, so it does not count as a gap in the catalog.
        if (!HasHan(zh)) return;
        lock (Gate)
        {
            // TryAdd keeps the first location for a text and drops later reports of the same text
            // from elsewhere. The list therefore holds one line per text, not one per occurrence.
            Missing.TryAdd(zh, _buildPath != null ? where + " @ " + _buildPath : where);
        }
    }

    /// <summary>
    /// Records a key that contains no Han and was seen while this thread had a build path, together
    /// with that path.
    /// </summary>
    internal static void NoteRawKey(string key)
    {
        // Returns early when this thread has no build path, when the key contains Han, or when the
        // key is empty. HasHan is already false for '', so the length test is what excludes the
        // empty key.
        if (_buildPath == null || HasHan(key) || key.Length == 0) return;
        lock (Gate)
        {
            // The first build path that saw the key is kept; later sightings under other paths do
            // not replace it.
            RawKeys.TryAdd(key, _buildPath);
        }
    }

    /// <summary>
    /// Returns the missing list as 'text&lt;TAB&gt;location' lines sorted by ordinal comparison,
    /// that is by UTF-16 code units. Lines therefore group by their leading Chinese text.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> MissingCatalogLabels()
    {
        lock (Gate)
        {
            // The list is built with ToList inside the lock. Returning the bare LINQ query would
            // enumerate Missing later, outside the lock, while other threads may still be adding
            // to it.
            return Missing.Select(kv => kv.Key + "\t" + kv.Value)
                .OrderBy(s => s, System.StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Same format and ordering as MissingCatalogLabels, but for raw keys: each line is
    /// 'key&lt;TAB&gt;build path'.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> RawKeyLabels()
    {
        lock (Gate)
        {
            // ToList runs before the lock is released. The caller gets a snapshot that later
            // NoteRawKey calls cannot change.
            return RawKeys.Select(kv => kv.Key + "\t" + kv.Value)
                .OrderBy(s => s, System.StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>目錄覆蓋率：(總數, 已完整數, 未完整者路徑)。</summary>
    internal static (int, int, System.Collections.Generic.List<string>) Coverage(
        System.Collections.Generic.IEnumerable<ParamItem> items)
    {
        // Materialised once because the items are read twice, once for Count and once for the
        // filter. Otherwise a lazily produced sequence would be enumerated again.
        var all = items.ToList();
        // Paths of items whose CatalogComplete is false, kept in input order.
        var incomplete = all.Where(p => !p.CatalogComplete).Select(p => p.Path).ToList();
        // Returns (total, complete, incomplete paths), with complete derived by subtraction. For
        // example, 10 items with 3 incomplete give (10, 7, those 3 paths), and an empty input
        // gives (0, 0, an empty list).
        return (all.Count, all.Count - incomplete.Count, incomplete);
    }

    /// <summary>
    /// Stores a group translation under its Chinese text, replacing any earlier entry for the same
    /// text.
    /// </summary>
    internal static void RegisterGroup(ParamText g)
    {
        // A group with null or empty Chinese text is not stored, because the Chinese text is the
        // dictionary key.
        if (string.IsNullOrEmpty(g.Zh)) return;
        // Locked because several threads running GroupOf may register at once, and Dictionary does
        // not support concurrent writes.
        lock (Gate)
        {
            // Bounds the cache. Once it holds 20001 entries, the next registration empties it
            // before adding. Groups dropped this way are rebuilt by GroupOf on their next request,
            // at the cost of repeating the segment lookups.
            if (Groups.Count > 20000) Groups.Clear();
            // Uses indexer assignment, not TryAdd, so a later registration of the same Chinese
            // text overwrites the stored one.
            Groups[g.Zh] = g;
        }
    }

    /// <summary>參數組（<c>›</c> 路徑）的對譯；未登錄者逐段反查後組合並登錄。</summary>
    internal static ParamText GroupOf(string zhGroup)
    {
        // A null or empty group path yields an empty-text result without touching the cache or the
        // missing list.
        if (string.IsNullOrEmpty(zhGroup)) return ParamText.Same("");
        // Only the cache probe is locked and the translation below runs unlocked. Two threads
        // missing the same group may both compute it, and the later RegisterGroup keeps its
        // result.
        lock (Gate)
        {
            // A hit returns the stored ParamText as it is, including one placed there directly
            // through RegisterGroup.
            if (Groups.TryGetValue(zhGroup, out var known)) return known;
        }
        // Splits on '›' and trims each piece, so '二維模式 › 地表' is looked up as '二維模式' and '地表'. Each
        // piece goes through ByZh with location 'group', so an untranslatable segment is reported
        // on its own rather than the whole path. A path with no '›' becomes a single piece.
        var parts = zhGroup.Split('›')
            .Select(p => p.Trim())
            .Select(p => ByZh(p, "group"))
            .ToList();
        // ParamText.Join combines the per-segment results with ' › ' as separator; its English and
        // Japanese parts are used next.
        var joined = ParamText.Join(" › ", parts);
        // The Chinese side keeps the caller's original string rather than a rejoined one. The
        // Groups key then equals zhGroup exactly, and the next call with the same string hits the
        // cache even if its spacing around '›' differs from ' › '.
        var group = new ParamText(zhGroup, joined.En, joined.Ja);
        // Because Groups outlives BeginBuild, a group cached in an earlier round is served from
        // the cache later. Its segments are then not looked up, or reported missing, again.
        RegisterGroup(group);
        return group;
    }

    /// <summary>
    /// Display string for a group path. A Chinese interface gets the original text; any other
    /// interface gets the Text of the translated ParamText.
    /// </summary>
    internal static string GroupText(string zhGroup)
    {
        // GroupOf runs only for non-Chinese interfaces. Under a Chinese interface this method
        // never fills the Groups cache and never reports group segments as missing.
        if (!UiI18n.IsZh) return GroupOf(zhGroup).Text;
        return zhGroup;
    }

    /// <summary>以中文反查整本目錄；查無者記為缺漏並原樣傳回。</summary>
    internal static ParamText ByZh(string zh, string where)
    {
        // Text without Han comes back unchanged and unreported, which keeps codes and numbers out
        // of the missing list.
        if (!HasHan(zh)) return ParamText.Same(zh);
        // Reads the field once into a local. The map is assembled in a separate local and assigned
        // to _byZh only after all sources are merged, so the field never holds a partly filled
        // map.
        var map = _byZh;
        // Built on first use. With no lock, concurrent first calls may each build a complete map,
        // and the last assignment stays.
        if (map == null)
        {
            // Ordinal comparer, so Chinese text must match code unit for code unit, including
            // full-width punctuation such as '（'.
            map = new System.Collections.Generic.Dictionary<string, ParamText>(System.StringComparer.Ordinal);
            // Sources are merged in a fixed order with TryAdd, so when two sources share a Chinese
            // text the earlier one wins. The order is ParamBuilder's catalog, then parameter
            // names, groups, choices, and values last. Within one source, later duplicates are
            // dropped too: '定水位' appears under both type=stage and type=constant, and only one
            // entry is kept.
            foreach (var entry in ParamBuilder.CatalogEntries())
                map.TryAdd(entry.Zh, entry);
            // Parameter names are added by their Chinese text, dropping the path keying that
            // RowName relies on.
            foreach (var row in RowNames.Values)
                map.TryAdd(row.Zh, (ParamText)row);
            // Group entries store only English and Japanese, so the Chinese key is supplied as the
            // first part of the ParamText.
            foreach (var group in RowGroups)
                map.TryAdd(group.Key, new ParamText(group.Key, group.Value.En, group.Value.Ja));
            // Choice labels are added by their Chinese text. A label such as '自由流出', which also
            // appears among the values, is taken from here unless an earlier source already has
            // it.
            foreach (var choice in Choices.Values)
                map.TryAdd(choice.Zh, (ParamText)choice);
            // Values come last, so this table contributes only Chinese texts that no earlier
            // source supplied.
            foreach (var value in Values.Values)
                map.TryAdd(value.Zh, (ParamText)value);
            // Published only after every source has been merged.
            _byZh = map;
        }
        // A hit returns the stored entry. If several parameters share the same Chinese text, that
        // entry may come from a different parameter than the caller's, with that parameter's
        // translations.
        if (map.TryGetValue(zh, out var hit)) return hit;
        // On a miss the text is reported under the caller's location before it falls through.
        NoteMissing(zh, where);
        // Untranslated text still comes back usable, in its original Chinese.
        return ParamText.Same(zh);
    }

    /// <summary>
    /// Translates a parameter name by its path, but only when the catalog's Chinese text equals the
    /// label the caller shows. A stale translation is therefore never attached to a label whose
    /// Chinese wording has changed.
    /// </summary>
    internal static ParamText RowName(string path, string zh)
    {
        // For example, path 'flood2d.cfl' with zh 'CFL 數' returns the catalog entry. The same path
        // with zh 'CFL 值' does not match, and that label is reported below.
        if (RowNames.TryGetValue(path, out var row) && row.Zh == zh) return (ParamText)row;
        // Names without Han pass through unreported, whether or not their path is in the table.
        if (!HasHan(zh)) return ParamText.Same(zh);
        // The location is 'row-name:' plus the path, so the report names the parameter whose label
        // is missing or differs. Unlike GroupOf, this method tries no fallback through ByZh.
        NoteMissing(zh, "row-name:" + path);
        return ParamText.Same(zh);
    }

    /// <summary>
    /// Translates one group name by exact Chinese key in RowGroups; for example, '地表' gives
    /// 'Surface' and '地表'. It does not split paths on '›'; GroupOf does that.
    /// </summary>
    internal static ParamText RowGroup(string zh)
    {
        // RowGroups holds only English and Japanese, so the ParamText is assembled with the
        // caller's Chinese.
        if (RowGroups.TryGetValue(zh, out var group)) return new ParamText(zh, group.En, group.Ja);
        if (!HasHan(zh)) return ParamText.Same(zh);
        // All group misses share the location 'row-group', so the missing list does not show which
        // parameter asked.
        NoteMissing(zh, "row-group");
        return ParamText.Same(zh);
    }

    /// <summary>
    /// Translates a displayed value. It first tries an exact entry keyed by path plus the value's
    /// raw JSON text, then the regex templates for labels that embed a number, and otherwise
    /// reports the label missing. 'raw' is the JSON value and 'zh' is its Chinese label as shown.
    /// </summary>
    internal static ParamText RowValue(string path, System.Text.Json.JsonElement raw, string zh)
    {
        // Non-Han labels, such as plain numbers, pass through before any key is built.
        if (!HasHan(zh)) return ParamText.Same(zh);
        string rawText;
        // Cases are tested in order, so the empty-string case is checked before the long-string
        // case. A string of exactly 64 chars takes the default branch.
        switch (raw.ValueKind)
        {
            // An absent value (a default JsonElement) is spelled 'null', because GetRawText throws
            // on it. This is the same text GetRawText gives for a JSON null, so both hit keys such
            // as 'flood2d.network.inlet.open_fraction=null'.
            case System.Text.Json.JsonValueKind.Undefined:
                rawText = "null";
                break;
            // An empty string becomes the two quote characters. This matches keys such as
            // 'flood2d.network.rules=""', whose label is '未設定'.
            case System.Text.Json.JsonValueKind.String when (raw.GetString() ?? "").Length == 0:
                rawText = "\"\"";
                break;
            // Any string longer than 64 chars collapses to a quoted ellipsis, so long free-form
            // values share one key per path instead of one key per text. A string of 65 chars
            // takes this branch; one of 64 does not.
            case System.Text.Json.JsonValueKind.String when (raw.GetString() ?? "").Length > 64:
                rawText = "\"…\"";
                break;
            // Everything else uses the original JSON spelling. true gives 'true', the string
            // porosity gives '"porosity"' with its quotes, and numbers keep their written form, so
            // 2.5 and 2.50 are different keys.
            default:
                rawText = raw.GetRawText();
                break;
        }
        // The stored Chinese must equal the shown label, as in RowName. For example,
        // 'flood2d.buildings.method="block"' with label '移除法（實心格移除）' returns 'Removal method
        // (solid cells removed)'.
        if (Values.TryGetValue(path + "=" + rawText, out var hit) && hit.Zh == zh) return (ParamText)hit;
        // Templates are tried in declaration order, and the first whose tail and pattern both fit
        // wins. The order of ValueTemplateDefs therefore decides between templates that share a
        // tail.
        foreach (var (tail, rx, make) in ValueTemplates)
        {
            // Ordinal suffix test on the path: '.type' matches 'flood2d.boundaries.north.type' and
            // every other path ending in '.type'.
            if (!path.EndsWith(tail, System.StringComparison.Ordinal)) continue;
            // The pattern runs against the Chinese label, not the raw value. Label '定水位 3.5 m' on
            // a '.type' path matches the fixed-stage pattern with x = '3.5'. Label '正常水深（坡度
            // 0.001）' fails that pattern and matches the next one with x = '0.001'.
            var match = rx.Match(zh);
            // For '定水位 3.5 m' the result is English 'Fixed stage 3.5 m' and Japanese '一定水位 3.5 m'.
            // A label whose path has a matching tail but fits no pattern falls through to the
            // missing report.
            if (match.Success) return make(match);
        }
        // The location carries the path, so missing values are reported under the parameter that
        // showed them. A given Chinese text is still listed only once.
        NoteMissing(zh, "row-value:" + path);
        return ParamText.Same(zh);
    }

    /// <summary>
    /// Translates a free value by its Chinese text alone, through the merged reverse map. No path
    /// or raw value is involved, so the entry returned may belong to any table.
    /// </summary>
    internal static ParamText ValueOf(string zh, string where)
    {
        // Non-Han values return here unchanged.
        if (!HasHan(zh)) return ParamText.Same(zh);
        // ByZh repeats the Han test, so the result is the same. 'where' becomes the location shown
        // in the missing list.
        return ByZh(zh, where);
    }

    /// <summary>
    /// Translates a choice option; 'value' is the choice code and 'zh' is the label shown. The
    /// lookup key is the last path segment plus '=' plus the code, so every parameter ending in the
    /// same field name shares one set of option labels.
    /// </summary>
    internal static ParamText ChoiceLabel(string path, string value, string zh)
    {
        // Labels without Han, such as a bare code, pass through unreported.
        if (!HasHan(zh)) return ParamText.Same(zh);
        // Takes the text after the last '.'. For a path with no '.', the index is -1 and adding 1
        // gives 0, so the whole path becomes the field. For example, 'flood2d.network.inlet.grate'
        // gives 'grate'.
        string field = path.Substring(path.LastIndexOf('.') + 1);
        // With value 'p_bar_50' the key is 'grate=p_bar_50'. The code is used as given, without
        // JSON quotes, unlike the keys in RowValue. The stored Chinese must also match the shown
        // label.
        if (Choices.TryGetValue(field + "=" + value, out var hit) && hit.Zh == zh) return (ParamText)hit;
        // The location records field and code, for example 'choice:grate=p_bar_50', rather than
        // the full path.
        NoteMissing(zh, "choice:" + field + "=" + value);
        return ParamText.Same(zh);
    }

    /// <summary>
    /// Translates a unit string for the interface language. A Chinese interface gets the input
    /// back. Units not in the table are returned unchanged and, unlike the other lookups, are not
    /// reported missing.
    /// </summary>
    internal static string UnitText(string unit)
    {
        // Units without Han, such as 'm/s' or 'm²', need no translation.
        if (UiI18n.IsZh || !HasHan(unit)) return unit;
        // Exact keys only: '元/m²' hits, while '元 / m²' with spaces does not.
        if (!Units.TryGetValue(unit, out var u)) return unit;
        // UiI18n.Pick receives the Chinese, English and Japanese forms. For '元/m²' these are
        // '元/m²', 'NTD/m²' and '元/m²'.
        return UiI18n.Pick(unit, u.En, u.Ja);
    }

    /// <summary>
    /// 「<b>單位</b>」目錄：中文 → (英文, 日文)。經 <see cref="UnitText"/> 依介面語言取用。
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, (string En, string Ja)> Units =
        new(System.StringComparer.Ordinal)
    {
        ["年"] = ("yr", "年"),
        ["分"] = ("min", "分"),
        ["元"] = ("NTD", "元"),
        ["元/m²"] = ("NTD/m²", "元/m²"),
        ["元/m³"] = ("NTD/m³", "元/m³"),
        ["kgCO2e/單位"] = ("kgCO2e/unit", "kgCO2e/単位"),
        ["m；未填取柱寬"] = ("m; blank = column width", "m；未入力は柱幅"),
        ["m；未填為滿水"] = ("m; blank = full", "m；未入力は満水"),
        ["hr，自暴雨起點"] = ("hr from storm start", "hr、降雨開始から"),
    };

    /// <summary>
    /// <b>值</b>目錄的「模板」：形狀固定、只有數字會變的值，以<b>原始值文字</b>為鍵會炸開，改用 regex 捕獲。
    /// 格式 = (參數路徑尾端, 中文模板, 英文模板, 日文模板)，模板中 <c>{x}</c> 為捕獲到的值。
    /// </summary>
    static readonly (string Tail, string Zh, string En, string Ja)[] ValueTemplateDefs =
    {
        (".ground_source", "地形 DEM 於元件位置內插（{x} m 解析度）",
            "DEM interpolated at the element location ({x} m resolution)",
            "地形 DEM を要素位置で内挿（解像度 {x} m）"),
        (".ground_source", "所在模擬格平均（{x} m 格）",
            "Average of the host simulation cell ({x} m cell)",
            "所在する計算格子の平均（{x} m 格子）"),
        (".approach_width_m", "街道半寬與格寬之小值（{x}）",
            "Smaller of street half-width and cell size ({x})",
            "街路半幅と格子幅の小さい方（{x}）"),
        (".rules", "{x} 條",
            "{x} rule(s)",
            "{x} 件"),
        (".type", "定水位 {x} m", "Fixed stage {x} m", "一定水位 {x} m"),
        (".type", "正常水深（坡度 {x}）",
            "Normal depth (slope {x})",
            "等流水深（勾配 {x}）"),
    };

    /// <summary>模板編譯後的 regex。</summary>
    static readonly (string Tail, System.Text.RegularExpressions.Regex Rx,
        System.Func<System.Text.RegularExpressions.Match, ParamText> Make)[] ValueTemplates =
        ValueTemplateDefs.Select(d =>
        {
            // Builds an anchored pattern from the Chinese template. Regex.Escape turns '{' into
            // '\{' but leaves '}' alone, so each '{x}' becomes '\{x}', which the Replace swaps for
            // a lazy named group. Escape also escapes spaces, so '定水位 {x} m' becomes '^定水位\
            // (?<x>.+?)\ m$'. Full-width brackets such as '（' need no escaping, and the anchors
            // make the whole label fit.
            var rx = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape(d.Zh)
                    .Replace("\\{x}", "(?<x>.+?)") + "$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // The builder uses the whole match, which equals the label because of the anchors, as
            // the Chinese side. It substitutes the captured text into the English and Japanese
            // templates. Each lambda captures its own d, so each entry formats with its own
            // strings.
            System.Func<System.Text.RegularExpressions.Match, ParamText> make = m =>
                new ParamText(m.Value, d.En.Replace("{x}", m.Groups["x"].Value),
                    d.Ja.Replace("{x}", m.Groups["x"].Value));
            // Only the tail, compiled pattern and builder are kept. The Chinese template survives
            // only inside the pattern.
            return (d.Tail, rx, make);
        }).ToArray();

    /// <summary>
    /// <b>參數名</b>目錄：參數路徑 → (中文, 英文, 日文)。
    /// <see cref="RowName"/> 以路徑查表且中文須相符，否則記為缺漏。
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, (string Zh, string En, string Ja)> RowNames =
        new(System.StringComparer.Ordinal)
        {
            ["flood2d.second_order"] = ("空間精度", "Spatial accuracy", "空間精度"),
            ["flood2d.cfl"] = ("CFL 數", "CFL number", "CFL 数"),
            ["flood2d.dt_max_s"] = ("最大時間步 (s)", "Maximum time step (s)", "最大時間刻み (s)"),
            ["flood2d.h_dry_m"] = ("乾格水深門檻 (m)", "Dry cell depth threshold (m)", "ドライセル判定水深 (m)"),
            ["flood2d.speed_depth_m"] = ("流速統計最小水深 (m)", "Minimum depth for velocity statistics (m)", "流速集計の最小水深 (m)"),
            ["flood2d.velocity_cap_mps"] = ("流速上限 (m/s)", "Velocity cap (m/s)", "流速上限 (m/s)"),
            ["flood2d.cell_size_m"] = ("模擬網格 (m)", "Simulation grid (m)", "計算メッシュ (m)"),
            ["flood2d.return_period"] = ("設計雨型重現期距 (年)", "Design storm return period (yr)", "降雨波形の再現期間 (年)"),
            ["flood2d.start_hr"] = ("模擬起點 (hr，自暴雨起點)", "Simulation start (hr, from storm onset)", "計算開始時刻 (hr、降雨開始から)"),
            ["flood2d.duration_hr"] = ("模擬延時 (hr)", "Simulation duration (hr)", "計算継続時間 (hr)"),
            ["flood2d.output_interval_min"] = ("輸出間隔 (min)", "Output interval (min)", "出力間隔 (min)"),
            ["flood2d.manning_n"] = ("基地外曼寧 n", "Off-site Manning's n", "敷地外のマニング n"),
            ["flood2d.cn"] = ("基地外 CN", "Off-site CN", "敷地外の CN"),
            ["flood2d.pre.manning_n"] = ("開發前基地曼寧 n", "Pre-development site Manning's n", "開発前の敷地のマニング n"),
            ["flood2d.pre.cn"] = ("開發前基地 CN", "Pre-development site CN", "開発前の敷地の CN"),
            ["flood2d.post.manning_n"] = ("開發後基地曼寧 n", "Post-development site Manning's n", "開発後の敷地のマニング n"),
            ["flood2d.post.cn"] = ("開發後基地 CN", "Post-development site CN", "開発後の敷地の CN"),
            ["flood2d.increase_tolerance_m"] = ("基地外水深增加判定門檻 (m)（工程判斷值）", "Off-site depth increase threshold (m) (engineering judgment value)", "敷地外水深増加の判定しきい値 (m)（工学的判断値）"),
            ["flood2d.outlet_exclusion_m"] = ("放流口周邊不納入比較半徑 (m)", "Comparison exclusion radius around outlet (m)", "放流口周辺の比較除外半径 (m)"),
            ["flood2d.arrival_depth_m"] = ("到達時間水深門檻 (m)", "Arrival time depth threshold (m)", "到達時間の判定水深 (m)"),
            ["flood2d.buildings.method"] = ("計算方法", "Calculation method", "計算方法"),
            ["flood2d.buildings.solid_coverage"] = ("實心格有效覆蓋率門檻", "Solid cell effective coverage threshold", "ソリッドセル判定の有効被覆率しきい値"),
            ["flood2d.buildings.roof"] = ("屋頂雨水", "Roof runoff", "屋根雨水"),
            ["flood2d.buildings.roof_cn"] = ("屋頂 CN", "Roof CN", "屋根 CN"),
            ["flood2d.buildings.keep_site_existing"] = ("基地內既有建物於開發後", "Existing on-site buildings after development", "敷地内既存建物の開発後の扱い"),
            ["flood2d.buildings.height_m"] = ("3D 顯示預設高度 (m)", "Default 3D display height (m)", "3D 表示の既定高さ (m)"),
            ["flood2d.buildings.storage_ratio"] = ("內部可蓄水面積比（預設）", "Interior storage area ratio (default)", "内部貯留可能面積比（既定）"),
            ["flood2d.buildings.opening_ratio"] = ("外牆開口通水比（預設）", "Exterior wall opening flow ratio (default)", "外壁開口の通水比（既定）"),
            ["flood2d.network.courant"] = ("子時間步 Courant 數", "Substep Courant number", "サブステップのクーラン数"),
            ["flood2d.network.max_substeps"] = ("每步子步數上限", "Maximum substeps per step", "1 ステップあたりの最大サブステップ数"),
            ["flood2d.network.slot_ratio"] = ("滿管窄縫寬比", "Full-pipe slot width ratio", "満管時のスロット幅比"),
            ["flood2d.network.inertial"] = ("對流項", "Convective term", "移流項"),
            ["flood2d.network.normal_flow"] = ("正常流量限制", "Normal flow limitation", "等流制限"),
            ["flood2d.network.outfall_critical"] = ("出水口水深", "Outfall depth", "放流口水深"),
            ["flood2d.network.init_from_stage"] = ("初始水位", "Initial water level", "初期水位"),
            ["flood2d.network.min_depth_m"] = ("交換與通水最小水深 (m)", "Minimum depth for exchange and conveyance (m)", "交換・通水の最小水深 (m)"),
            ["flood2d.network.ground_source"] = ("人孔頂高等之預設地面", "Default ground for manhole rim elevations, etc.", "マンホール天端高などの既定地盤面"),
            ["flood2d.network.pipe_n"] = ("管渠曼寧 n", "Conduit Manning's n", "管渠のマニング n"),
            ["flood2d.network.ditch_n"] = ("側溝（明溝）曼寧 n", "Side ditch (open channel) Manning's n", "側溝（開水路）のマニング n"),
            ["flood2d.network.culvert_n"] = ("涵管曼寧 n", "Culvert pipe Manning's n", "管カルバートのマニング n"),
            ["flood2d.network.manhole_area_m2"] = ("人孔平面積 (m²)", "Manhole plan area (m²)", "マンホール平面積 (m²)"),
            ["flood2d.network.lateral_cw"] = ("側溝溝緣側向堰流係數 (m^0.5/s)", "Side ditch edge lateral weir coefficient (m^0.5/s)", "側溝縁の側方越流係数 (m^0.5/s)"),
            ["flood2d.network.culvert_cw"] = ("涵管入口控制堰流係數 (m^0.5/s)", "Culvert pipe inlet-control weir coefficient (m^0.5/s)", "管カルバート入口制御の越流係数 (m^0.5/s)"),
            ["flood2d.network.culvert_cd"] = ("涵管入口控制孔口係數", "Culvert pipe inlet-control orifice coefficient", "管カルバート入口制御のオリフィス係数"),
            ["flood2d.network.culvert_ke"] = ("涵管進口損失係數", "Culvert pipe entrance loss coefficient", "管カルバート流入損失係数"),
            ["flood2d.network.culvert_kx"] = ("涵管出口損失係數", "Culvert pipe exit loss coefficient", "管カルバート流出損失係数"),
            ["flood2d.network.inlet.type"] = ("預設型式", "Default type", "既定の形式"),
            ["flood2d.network.inlet.perimeter_m"] = ("有效周長 (m)", "Effective perimeter (m)", "有効周長 (m)"),
            ["flood2d.network.inlet.area_m2"] = ("開口淨面積 (m²)", "Net opening area (m²)", "開口の純面積 (m²)"),
            ["flood2d.network.inlet.cw"] = ("堰流係數 (m^0.5/s)", "Weir coefficient (m^0.5/s)", "越流係数 (m^0.5/s)"),
            ["flood2d.network.inlet.co"] = ("孔口係數", "Orifice coefficient", "オリフィス係数"),
            ["flood2d.network.inlet.grate"] = ("格柵型式", "Grate type", "グレーチング形式"),
            ["flood2d.network.inlet.grate_length_m"] = ("格柵長 (m)", "Grate length (m)", "グレーチング長 (m)"),
            ["flood2d.network.inlet.grate_width_m"] = ("格柵寬 (m)", "Grate width (m)", "グレーチング幅 (m)"),
            ["flood2d.network.inlet.open_fraction"] = ("自訂格柵開孔率", "Custom grate open area ratio", "カスタムグレーチングの開孔率"),
            ["flood2d.network.inlet.splash_mps"] = ("自訂格柵濺越流速 (m/s)", "Custom grate splash-over velocity (m/s)", "カスタムグレーチングの跳越し流速 (m/s)"),
            ["flood2d.network.inlet.curb_length_m"] = ("緣石開口長 (m)", "Curb opening length (m)", "縁石開口長 (m)"),
            ["flood2d.network.inlet.curb_height_m"] = ("緣石開口高 (m)", "Curb opening height (m)", "縁石開口高 (m)"),
            ["flood2d.network.inlet.slot_length_m"] = ("槽長 (m)", "Slot length (m)", "スロット長 (m)"),
            ["flood2d.network.inlet.slot_width_m"] = ("槽寬 (m)", "Slot width (m)", "スロット幅 (m)"),
            ["flood2d.network.inlet.throat"] = ("緣石開口喉口", "Curb opening throat", "縁石開口のスロート"),
            ["flood2d.network.inlet.placement"] = ("設置位置", "Placement", "設置位置"),
            ["flood2d.network.inlet.number"] = ("座數", "Number of inlets", "設置基数"),
            ["flood2d.network.inlet.clogging"] = ("阻塞率", "Clogging factor", "閉塞率"),
            ["flood2d.network.inlet.flow_limit_cms"] = ("單座截流量上限 (cms)（0 不限）", "Capture limit per inlet (cms) (0 = unlimited)", "1 基あたり捕捉量上限 (cms)（0 は無制限）"),
            ["flood2d.network.inlet.local_depression_m"] = ("局部下陷深 (m)", "Local depression depth (m)", "局所凹み深さ (m)"),
            ["flood2d.network.inlet.local_width_m"] = ("局部下陷寬 (m)", "Local depression width (m)", "局所凹み幅 (m)"),
            ["flood2d.network.inlet.long_slope"] = ("縱坡 (m/m)", "Longitudinal slope (m/m)", "縦断勾配 (m/m)"),
            ["flood2d.network.inlet.approach_width_m"] = ("趨近寬度 (m)", "Approach width (m)", "接近幅 (m)"),
            ["flood2d.network.street.cross_slope"] = ("街道橫坡 (m/m)", "Street cross slope (m/m)", "街路の横断勾配 (m/m)"),
            ["flood2d.network.street.gutter_depression_m"] = ("邊溝下陷深 (m)", "Gutter depression (m)", "街渠凹み深さ (m)"),
            ["flood2d.network.street.gutter_width_m"] = ("邊溝寬 (m)", "Gutter width (m)", "街渠幅 (m)"),
            ["flood2d.network.street.n"] = ("路面曼寧 n", "Pavement Manning's n", "路面のマニング n"),
            ["flood2d.network.street.half_width_m"] = ("緣石至路冠距離 (m)", "Curb to crown distance (m)", "縁石から路面クラウンまでの距離 (m)"),
            ["flood2d.network.orifice_cd"] = ("孔口流量係數（預設）", "Orifice discharge coefficient (default)", "オリフィス流量係数（既定）"),
            ["flood2d.network.weir_cd"] = ("矩形堰堰流係數（預設）(m^0.5/s)", "Rectangular weir coefficient (default) (m^0.5/s)", "矩形堰の越流係数（既定）(m^0.5/s)"),
            ["flood2d.network.vnotch_cd"] = ("V 形堰、梯形堰兩側堰流係數（預設）(m^0.5/s)", "V-notch and trapezoidal weir side-section weir coefficient (default) (m^0.5/s)", "三角堰・台形堰の両側部越流係数（既定）(m^0.5/s)"),
            ["flood2d.network.rules"] = ("操作規則（SWMM [CONTROLS] 語法）", "Control rules (SWMM [CONTROLS] syntax)", "操作規則（SWMM [CONTROLS] 構文）"),
            ["flood2d.network.rule_step_s"] = ("求值間隔 (s)（0 為每個二維時間步）", "Evaluation interval (s) (0 = every 2D time step)", "評価間隔 (s)（0 は 2 次元の各時間ステップごと）"),
            ["flood2d.boundaries.north.type"] = ("北側", "North side", "北側"),
            ["flood2d.boundaries.north.elev"] = ("北側定水位 (m)", "North fixed stage (m)", "北側の一定水位 (m)"),
            ["flood2d.boundaries.north.slope"] = ("北側正常水深坡度", "North normal depth slope", "北側の等流水深勾配"),
            ["flood2d.boundaries.south.type"] = ("南側", "South side", "南側"),
            ["flood2d.boundaries.south.elev"] = ("南側定水位 (m)", "South fixed stage (m)", "南側の一定水位 (m)"),
            ["flood2d.boundaries.south.slope"] = ("南側正常水深坡度", "South normal depth slope", "南側の等流水深勾配"),
            ["flood2d.boundaries.east.type"] = ("東側", "East side", "東側"),
            ["flood2d.boundaries.east.elev"] = ("東側定水位 (m)", "East fixed stage (m)", "東側の一定水位 (m)"),
            ["flood2d.boundaries.east.slope"] = ("東側正常水深坡度", "East normal depth slope", "東側の等流水深勾配"),
            ["flood2d.boundaries.west.type"] = ("西側", "West side", "西側"),
            ["flood2d.boundaries.west.elev"] = ("西側定水位 (m)", "West fixed stage (m)", "西側の一定水位 (m)"),
            ["flood2d.boundaries.west.slope"] = ("西側正常水深坡度", "West normal depth slope", "西側の等流水深勾配"),
        };

    /// <summary>「參數組」目錄：中文組名 → (英文, 日文)。</summary>
    static readonly System.Collections.Generic.Dictionary<string, (string En, string Ja)> RowGroups =
        new(System.StringComparer.Ordinal)
        {
            ["二維模式"] = ("2D model", "2次元モデル"),
            ["地表"] = ("Surface", "地表"),
            ["邊界"] = ("Boundaries", "境界"),
            ["判定"] = ("Assessment", "判定"),
            ["建物阻水"] = ("Building flow obstruction", "建物による阻水"),
            ["排水網路・數值"] = ("Drainage network: numerics", "排水網・数値計算"),
            ["排水網路・係數"] = ("Drainage network: coefficients", "排水網・係数"),
            ["排水網路・進水口"] = ("Drainage network: inlets", "排水網・雨水ます"),
            ["排水網路・調節設施"] = ("Drainage network: control structures", "排水網・調節施設"),
            ["排水網路・操作規則"] = ("Drainage network: control rules", "排水網・操作規則"),
        };

    /// <summary>「值」目錄：(參數路徑 + '=' + 原始值文字) → (中文, 英文, 日文)。</summary>
    static readonly System.Collections.Generic.Dictionary<string, (string Zh, string En, string Ja)> Values =
        new(System.StringComparer.Ordinal)
        {
            ["flood2d.second_order=true"] = ("二階（MUSCL＋SSP-RK2）", "Second-order (MUSCL + SSP-RK2)", "2次精度（MUSCL＋SSP-RK2）"),
            ["flood2d.second_order=false"] = ("一階", "First-order", "1次精度"),
            ["flood2d.buildings.method=\"porosity\""] = ("孔隙率法（φc、φf 折減）", "Porosity method (φc, φf reduction)", "空隙率法（φc、φf による低減）"),
            ["flood2d.buildings.method=\"block\""] = ("移除法（實心格移除）", "Removal method (solid cells removed)", "除去法（ソリッドセルを除外）"),
            ["flood2d.buildings.roof=\"ground\""] = ("就地排至地面", "Drain onto the ground in place", "その場で地表へ排水"),
            ["flood2d.buildings.roof=\"network\""] = ("接入排水網路", "Connect to drainage network", "排水網へ接続"),
            ["flood2d.buildings.keep_site_existing=true"] = ("保留", "Keep", "残す"),
            ["flood2d.buildings.keep_site_existing=false"] = ("拆除", "Demolish", "撤去"),
            ["flood2d.network.inertial=\"full\""] = ("full（忽略對流項，局部慣性）", "full (ignore convective term, local inertia)", "full（移流項を無視、局所慣性）"),
            ["flood2d.network.inertial=\"partial\""] = ("partial（依福祿數折減對流項，同 SWMM 預設）", "partial (reduce convective term by Froude number, same as SWMM default)", "partial（フルード数に応じて移流項を低減、SWMM 既定と同じ）"),
            ["flood2d.network.inertial=\"none\""] = ("none（完整動力波，含對流項）", "none (full dynamic wave, including convective term)", "none（完全ダイナミックウェーブ、移流項を含む）"),
            ["flood2d.network.normal_flow=\"none\""] = ("不限制", "No limitation", "制限なし"),
            ["flood2d.network.normal_flow=\"slope\""] = ("slope（上游水深 < 下游水深）", "slope (upstream depth < downstream depth)", "slope（上流水深 < 下流水深）"),
            ["flood2d.network.normal_flow=\"froude\""] = ("froude（上游福祿數 ≥ 1）", "froude (upstream Froude number ≥ 1)", "froude（上流フルード数 ≥ 1）"),
            ["flood2d.network.normal_flow=\"both\""] = ("both（任一成立，同 SWMM 預設）", "both (either condition holds, same as SWMM default)", "both（いずれかが成立、SWMM 既定と同じ）"),
            ["flood2d.network.outfall_critical=true"] = ("min(臨界, 正常水深)（同 SWMM）", "min(critical, normal depth) (same as SWMM)", "min(限界水深, 等流水深)（SWMM と同じ）"),
            ["flood2d.network.outfall_critical=false"] = ("管底（自由跌落）", "Pipe invert (free fall)", "管底（自由落下）"),
            ["flood2d.network.init_from_stage=true"] = ("依定水位出水口水平回水", "Level backwater from fixed-stage outfalls", "一定水位放流口からの水平背水"),
            ["flood2d.network.init_from_stage=false"] = ("全乾", "All dry", "全域ドライ"),
            ["flood2d.network.inlet.type=\"generic\""] = ("一般型", "Generic", "一般型"),
            ["flood2d.network.inlet.type=\"grate\""] = ("格柵", "Grate", "グレーチング"),
            ["flood2d.network.inlet.type=\"curb\""] = ("緣石開口", "Curb opening", "縁石開口"),
            ["flood2d.network.inlet.type=\"combo\""] = ("組合式", "Combination", "複合型"),
            ["flood2d.network.inlet.type=\"slotted\""] = ("槽式", "Slotted", "スロット型"),
            ["flood2d.network.inlet.type=\"drop_grate\""] = ("落入式格柵", "Drop grate", "落込み式グレーチング"),
            ["flood2d.network.inlet.type=\"drop_curb\""] = ("落入式緣石", "Drop curb", "落込み式縁石開口"),
            ["flood2d.network.inlet.type=\"custom\""] = ("自訂曲線", "Custom curve", "カスタム曲線"),
            ["flood2d.network.inlet.grate=\"p_bar_50\""] = ("P-50 平行柵", "P-50 parallel bar grate", "P-50 平行バーグレーチング"),
            ["flood2d.network.inlet.grate=\"p_bar_50x100\""] = ("P-50×100 平行柵", "P-50×100 parallel bar grate", "P-50×100 平行バーグレーチング"),
            ["flood2d.network.inlet.grate=\"p_bar_30\""] = ("P-30 平行柵", "P-30 parallel bar grate", "P-30 平行バーグレーチング"),
            ["flood2d.network.inlet.grate=\"curved_vane\""] = ("彎葉柵", "Curved vane grate", "曲線羽根型グレーチング"),
            ["flood2d.network.inlet.grate=\"tilt_bar_45\""] = ("45° 傾斜柵", "45° tilt bar grate", "45° 傾斜バーグレーチング"),
            ["flood2d.network.inlet.grate=\"tilt_bar_30\""] = ("30° 傾斜柵", "30° tilt bar grate", "30° 傾斜バーグレーチング"),
            ["flood2d.network.inlet.grate=\"reticuline\""] = ("網狀柵", "Reticuline grate", "網目状グレーチング"),
            ["flood2d.network.inlet.grate=\"generic\""] = ("自訂柵", "Custom grate", "カスタムグレーチング"),
            ["flood2d.network.inlet.throat=\"horizontal\""] = ("水平", "Horizontal", "水平"),
            ["flood2d.network.inlet.throat=\"inclined\""] = ("傾斜", "Inclined", "傾斜"),
            ["flood2d.network.inlet.throat=\"vertical\""] = ("垂直", "Vertical", "鉛直"),
            ["flood2d.network.inlet.placement=\"on_sag\""] = ("窪地（依水深）", "Sag (by depth)", "凹部（水深による）"),
            ["flood2d.network.inlet.placement=\"on_grade\""] = ("縱坡（依趨近流量）", "On grade (by approach flow)", "縦断勾配部（接近流量による）"),
            ["flood2d.network.inlet.placement=\"auto\""] = ("依 DEM 坡度（≥ 0.5% 為縱坡）", "By DEM slope (≥ 0.5% is on grade)", "DEM 勾配による（≥ 0.5% は縦断勾配部）"),
            ["flood2d.network.inlet.open_fraction=null"] = ("（必填）", "(Required)", "（必須）"),
            ["flood2d.network.inlet.splash_mps=null"] = ("（必填）", "(Required)", "（必須）"),
            ["flood2d.network.inlet.long_slope=null"] = ("DEM 於該點之坡度（≥ 0.001）", "DEM slope at the point (≥ 0.001)", "当該点の DEM 勾配（≥ 0.001）"),
            ["flood2d.network.rules=\"\""] = ("未設定", "Not set", "未設定"),
            ["flood2d.boundaries.north.type=\"wall\""] = ("牆（不透水）", "Wall (impervious)", "壁（不透水）"),
            ["flood2d.boundaries.north.type=\"open\""] = ("自由流出", "Free outflow", "自由流出"),
            ["flood2d.boundaries.south.type=\"wall\""] = ("牆（不透水）", "Wall (impervious)", "壁（不透水）"),
            ["flood2d.boundaries.south.type=\"open\""] = ("自由流出", "Free outflow", "自由流出"),
            ["flood2d.boundaries.east.type=\"wall\""] = ("牆（不透水）", "Wall (impervious)", "壁（不透水）"),
            ["flood2d.boundaries.east.type=\"open\""] = ("自由流出", "Free outflow", "自由流出"),
            ["flood2d.boundaries.west.type=\"wall\""] = ("牆（不透水）", "Wall (impervious)", "壁（不透水）"),
            ["flood2d.boundaries.west.type=\"open\""] = ("自由流出", "Free outflow", "自由流出"),
        };

    /// <summary>「選項」目錄：(欄位鍵 + '=' + 選項碼) → (中文, 英文, 日文)。</summary>
    static readonly System.Collections.Generic.Dictionary<string, (string Zh, string En, string Ja)> Choices =
        new(System.StringComparer.Ordinal)
        {
            ["basin=free"] = ("free：水平護坦自由水躍（手冊 §2.21，圖 2-21-4）", "free: Free hydraulic jump on horizontal apron (handbook §2.21, Fig. 2-21-4)", "free：水平水叩きでの自由跳水（手引き §2.21、図 2-21-4）"),
            ["basin=usbr2"] = ("usbr2：USBR Type II（F1 > 4.5，無消能墩）", "usbr2: USBR Type II (F1 > 4.5, no baffle blocks)", "usbr2：USBR Type II（F1 > 4.5、減勢ブロックなし）"),
            ["basin=saf"] = ("saf：SAF（1.7 ≤ Fr1 ≤ 17，池長最短）", "saf: SAF (1.7 ≤ Fr1 ≤ 17, shortest basin)", "saf：SAF（1.7 ≤ Fr1 ≤ 17、池長が最短）"),
            ["method=hbf"] = ("hbf：HBF 法（基礎規範推薦）", "hbf: HBF method (recommended by the foundation code)", "hbf：HBF 法（基礎規範の推奨法）"),
            ["method=nceer"] = ("nceer：NCEER 法（Youd et al. 2001）", "nceer: NCEER method (Youd et al. 2001)", "nceer：NCEER 法（Youd et al. 2001）"),
            ["method=aij"] = ("aij：日本建築學會法（AIJ 2001）", "aij: Architectural Institute of Japan method (AIJ 2001)", "aij：日本建築学会法（AIJ 2001）"),
            ["method=jra"] = ("jra：日本道路協會法（JRA 1996）", "jra: Japan Road Association method (JRA 1996)", "jra：日本道路協会法（JRA 1996）"),
            ["pa=f112"] = ("f112：10.2 tf/m²（建築物基礎構造設計規範）", "f112: 10.2 tf/m² (Building Foundation Structural Design Code (建築物基礎構造設計規範))", "f112：10.2 tf/m²（『建築物基礎構造設計規範』）"),
            ["pa=s113"] = ("s113：9.8 tf/m²（建築物耐震設計規範）", "s113: 9.8 tf/m² (Building Seismic Design Code (建築物耐震設計規範))", "s113：9.8 tf/m²（『建築物耐震設計規範』）"),
            ["kind=driven"] = ("driven：打擊樁", "driven: Driven pile", "driven：打込み杭"),
            ["kind=bored"] = ("bored：場鑄樁", "bored: Cast-in-place (bored) pile", "bored：場所打ち杭"),
            ["kind=pre_bored"] = ("pre_bored：植入式（預鑽孔）", "pre_bored: Embedded pile (pre-boring)", "pre_bored：埋込み杭（プレボーリング工法）"),
            ["kind=inner_excavation"] = ("inner_excavation：植入式（中掘）", "inner_excavation: Embedded pile (inner excavation)", "inner_excavation：埋込み杭（中掘り工法）"),
            ["font=default"] = ("default：Calibri＋微軟正黑體", "default: Calibri + Microsoft JhengHei", "default：Calibri＋Microsoft JhengHei"),
            ["font=kaiu_times"] = ("kaiu_times：標楷體＋Times New Roman", "kaiu_times: DFKai-SB + Times New Roman", "kaiu_times：DFKai-SB（標楷体）＋Times New Roman"),
            ["font=jhenghei"] = ("jhenghei：微軟正黑體", "jhenghei: Microsoft JhengHei", "jhenghei：Microsoft JhengHei"),
            ["date_style=auto"] = ("auto：依表示法標準（臺灣為中華民國紀元、日本為元號）", "auto: Per notation standard (ROC calendar for Taiwan, Japanese era names for Japan)", "auto：表記基準に従う（台湾は民国紀元、日本は元号）"),
            ["date_style=roc"] = ("roc：中華民國紀元", "roc: ROC calendar", "roc：民国紀元"),
            ["tainan_edition=low_carbon_1020624"] = ("low_carbon_1020624：舊制（低碳城市自治條例第 18 條暨 102.06.24 公告；115.11.11 以前申請）", "low_carbon_1020624: former regime (Low-Carbon City Ordinance Art. 18 and 2013-06-24 Notice; applications by 2026-11-11)", "low_carbon_1020624：旧制度（低炭素都市自治条例第18条及び 2013-06-24 公告；2026-11-11 以前の申請）"),
            ["tainan_edition=net_zero_1151112"] = ("net_zero_1151112：新制（淨零永續城市管理自治條例第 22 條第 2 項；115.11.12 起，公告未發布）", "net_zero_1151112: current regime (Net-Zero Sustainable City Ordinance Art. 22(2); from 2026-11-12, notice not yet issued)", "net_zero_1151112：新制度（ネットゼロ持続可能都市管理自治条例第22条第2項；2026-11-12 以降、公告未発布）"),
            ["date_style=gregorian"] = ("gregorian：西元", "gregorian: Gregorian (AD)", "gregorian：西暦"),
            ["position=after_heading"] = ("after_heading：章節標題之下", "after_heading: Directly below the section heading", "after_heading：章・節見出しの直下"),
            ["position=end"] = ("end：章節之末", "end: End of the section", "end：章・節の末尾"),
            ["layer_colors=default"] = ("default：本程式預設色號", "default: Program default color numbers", "default：本プログラム既定の色番号"),
            ["layer_colors=swc_reference"] = ("swc_reference：水保署設施配置圖格式參考色號（並輸出設施配置圖）", "swc_reference: Reference color numbers from the SWC Agency facility layout plan format (also outputs the facility layout plan)", "swc_reference：水土保持署の施設配置図様式による参考色番号（施設配置図も出力）"),
            ["layer_standard=internal"] = ("internal：本程式內部圖層名稱", "internal: Program internal layer names", "internal：本プログラム内部の画層名"),
            ["methods=rigid_block"] = ("rigid_block：剛性塊體雙重積分（Newmark 1965，需加速度歷時）", "rigid_block: Rigid block double integration (Newmark 1965, requires acceleration time history)", "rigid_block：剛体ブロックの二重積分（Newmark 1965、加速度時刻歴が必要）"),
            ["methods=jibson2007_pga"] = ("jibson2007_pga：Jibson (2007) ac/amax 迴歸（需 PGA）", "jibson2007_pga: Jibson (2007) ac/amax regression (requires PGA)", "jibson2007_pga：Jibson (2007) ac/amax 回帰式（PGA が必要）"),
            ["methods=jibson2007_pga_m"] = ("jibson2007_pga_m：Jibson (2007) ac/amax＋地震規模 M 迴歸（需 PGA 與 mw）", "jibson2007_pga_m: Jibson (2007) ac/amax + magnitude M regression (requires PGA and mw)", "jibson2007_pga_m：Jibson (2007) ac/amax＋マグニチュード M 回帰式（PGA と mw が必要）"),
            ["methods=jibson2007_arias_pga"] = ("jibson2007_arias_pga：Jibson (2007) Ia＋ac/amax 迴歸（需加速度歷時）", "jibson2007_arias_pga: Jibson (2007) Ia + ac/amax regression (requires acceleration time history)", "jibson2007_arias_pga：Jibson (2007) Ia＋ac/amax 回帰式（加速度時刻歴が必要）"),
            ["methods=jibson2007_arias"] = ("jibson2007_arias：Jibson (2007) Ia＋ac 迴歸（需加速度歷時）", "jibson2007_arias: Jibson (2007) Ia + ac regression (requires acceleration time history)", "jibson2007_arias：Jibson (2007) Ia＋ac 回帰式（加速度時刻歴が必要）"),
            ["methods=bray_travasarou_2007"] = ("bray_travasarou_2007：Bray & Travasarou (2007) 簡化地震位移與零位移機率（需 mw）", "bray_travasarou_2007: Bray & Travasarou (2007) simplified seismic displacement and probability of zero displacement (requires mw)", "bray_travasarou_2007：Bray & Travasarou (2007) 簡易地震変位とゼロ変位確率（mw が必要）"),
            ["station_format=taiwan_cns"] = ("taiwan_cns：0K+150.00（臺灣，預設）", "taiwan_cns: 0K+150.00 (Taiwan, default)", "taiwan_cns：0K+150.00（台湾、既定）"),
            ["station_format=us_customary"] = ("us_customary：STA 4+92.13（美制 100 ft 一站）", "us_customary: STA 4+92.13 (US customary, 100 ft per station)", "us_customary：STA 4+92.13（米国式、1 測点 100 ft）"),
            ["station_format=japan_mlit"] = ("japan_mlit：No.7+10.00（日本測點番號，20 m 一站）", "japan_mlit: No.7+10.00 (Japanese station numbering, 20 m per station)", "japan_mlit：No.7+10.00（日本の測点番号、1 測点 20 m）"),
            ["station_format=intl_si"] = ("intl_si：150.00 m（距離）", "intl_si: 150.00 m (distance)", "intl_si：150.00 m（距離）"),
            ["report_locale=zh_tw"] = ("zh_tw：繁體中文（預設）", "zh_tw: Traditional Chinese (default)", "zh_tw：繁体字中国語（既定）"),
            ["report_locale=en_us"] = ("en_us：英文（English - US）", "en_us: English (English - US)", "en_us：英語（English - US）"),
            ["report_locale=ja_jp"] = ("ja_jp：日文（日本語 - 國土交通省技術用語）", "ja_jp: Japanese (MLIT technical terminology)", "ja_jp：日本語（国土交通省の技術用語）"),
            ["report_locale=bilingual_en"] = ("bilingual_en：中英雙語對照（繁中／English）", "bilingual_en: Chinese-English bilingual (Traditional Chinese/English)", "bilingual_en：中英対訳（繁体字中国語／English）"),
            ["report_locale=bilingual_ja"] = ("bilingual_ja：中日雙語對照（繁中／日本語）", "bilingual_ja: Chinese-Japanese bilingual (Traditional Chinese/Japanese)", "bilingual_ja：中日対訳（繁体字中国語／日本語）"),
            ["unit_system=si"] = ("si：國際單位制 SI（m, cms, kPa，預設）", "si: International System of Units SI (m, cms, kPa; default)", "si：国際単位系 SI（m、cms、kPa、既定）"),
            ["unit_system=us_customary"] = ("us_customary：美制 US Customary（ft, cfs, psf, pcf, kip）", "us_customary: US customary units (ft, cfs, psf, pcf, kip)", "us_customary：米国慣用単位 US Customary（ft、cfs、psf、pcf、kip）"),
            ["unit_system=dual_si_us"] = ("dual_si_us：公英雙制並列（SI 為主、括號美制）", "dual_si_us: Dual SI/US units (SI primary, US customary in parentheses)", "dual_si_us：SI・米国単位併記（SI を主とし、括弧内に米国単位）"),
            ["walls=tw"] = ("tw：臺灣（水土保持技術規範等）", "tw: Taiwan (Soil and Water Conservation Technical Regulations (水土保持技術規範), etc.)", "tw：台湾（『水土保持技術規範』等）"),
            ["walls=us_usace"] = ("us_usace：美國 USACE EM 1110-2-1902（新建土石壩邊坡）", "us_usace: US USACE EM 1110-2-1902 (slopes of new earth and rockfill dams)", "us_usace：米国 USACE EM 1110-2-1902（新設フィルダムの斜面）"),
            ["walls=us_fhwa_asd"] = ("us_fhwa_asd：美國 FHWA 容許應力法（場鑄擋土牆）", "us_fhwa_asd: US FHWA allowable stress design (cast-in-place retaining walls)", "us_fhwa_asd：米国 FHWA 許容応力度法（場所打ち擁壁）"),
            ["walls=us_aashto_lrfd"] = ("us_aashto_lrfd：美國 AASHTO LRFD 2007（MSE 牆）", "us_aashto_lrfd: US AASHTO LRFD 2007 (MSE walls)", "us_aashto_lrfd：米国 AASHTO LRFD 2007（補強土壁）"),
            ["walls=ec7_da1"] = ("ec7_da1：Eurocode 7 DA1（分項係數法）", "ec7_da1: Eurocode 7 DA1 (partial factor method)", "ec7_da1：Eurocode 7 DA1（部分係数法）"),
            ["walls=ec7_da2"] = ("ec7_da2：Eurocode 7 DA2（分項係數法）", "ec7_da2: Eurocode 7 DA2 (partial factor method)", "ec7_da2：Eurocode 7 DA2（部分係数法）"),
            ["walls=ec7_da3"] = ("ec7_da3：Eurocode 7 DA3（分項係數法）", "ec7_da3: Eurocode 7 DA3 (partial factor method)", "ec7_da3：Eurocode 7 DA3（部分係数法）"),
            ["walls=hk_geoguide1"] = ("hk_geoguide1：香港 Geoguide 1（分項係數法）", "hk_geoguide1: Hong Kong Geoguide 1 (partial factor method)", "hk_geoguide1：香港 Geoguide 1（部分係数法）"),
            ["walls=jp_road_retaining"] = ("jp_road_retaining：日本 道路擁壁（擁壁工指針）", "jp_road_retaining: Japan road retaining walls (Guidelines for Retaining Wall Works)", "jp_road_retaining：日本 道路擁壁（『擁壁工指針』）"),
            ["walls=jp_road_embankment"] = ("jp_road_embankment：日本 道路盛土（盛土工指針）", "jp_road_embankment: Japan road embankments (Guidelines for Embankment Works)", "jp_road_embankment：日本 道路盛土（『盛土工指針』）"),
            ["walls=jp_landslide_hrr"] = ("jp_landslide_hrr：日本 地すべり計畫安全率（北陸地整）", "jp_landslide_hrr: Japan landslide planned FS (Hokuriku Regional Development Bureau)", "jp_landslide_hrr：日本 地すべり計画安全率（北陸地方整備局）"),
            ["walls=jp_residential_fill"] = ("jp_residential_fill：日本 宅地盛土（盛土等防災マニュアル）", "jp_residential_fill: Japan residential fill (Disaster Prevention Manual for Embankments, etc.)", "jp_residential_fill：日本 宅地盛土（『盛土等防災マニュアル』）"),
            ["walls=jp_residential_retaining_mie"] = ("jp_residential_retaining_mie：日本 宅地擁壁（三重縣基準）", "jp_residential_retaining_mie: Japan residential retaining walls (Mie Prefecture criteria)", "jp_residential_retaining_mie：日本 宅地擁壁（三重県基準）"),
            ["walls=jp_sabo"] = ("jp_sabo：日本 砂防堰堤（國總研資料第 905 號）", "jp_sabo: Japan sabo dams (Technical Note of NILIM No. 905)", "jp_sabo：日本 砂防堰堤（『国総研資料第 905 号』）"),
            ["slopes=tw"] = ("tw：臺灣（水土保持技術規範等）", "tw: Taiwan (Soil and Water Conservation Technical Regulations (水土保持技術規範), etc.)", "tw：台湾（『水土保持技術規範』等）"),
            ["slopes=us_usace"] = ("us_usace：美國 USACE EM 1110-2-1902（新建土石壩邊坡）", "us_usace: US USACE EM 1110-2-1902 (slopes of new earth and rockfill dams)", "us_usace：米国 USACE EM 1110-2-1902（新設フィルダムの斜面）"),
            ["slopes=us_fhwa_asd"] = ("us_fhwa_asd：美國 FHWA 容許應力法（場鑄擋土牆）", "us_fhwa_asd: US FHWA allowable stress design (cast-in-place retaining walls)", "us_fhwa_asd：米国 FHWA 許容応力度法（場所打ち擁壁）"),
            ["slopes=us_aashto_lrfd"] = ("us_aashto_lrfd：美國 AASHTO LRFD 2007（MSE 牆）", "us_aashto_lrfd: US AASHTO LRFD 2007 (MSE walls)", "us_aashto_lrfd：米国 AASHTO LRFD 2007（補強土壁）"),
            ["slopes=ec7_da1"] = ("ec7_da1：Eurocode 7 DA1（分項係數法）", "ec7_da1: Eurocode 7 DA1 (partial factor method)", "ec7_da1：Eurocode 7 DA1（部分係数法）"),
            ["slopes=ec7_da2"] = ("ec7_da2：Eurocode 7 DA2（分項係數法）", "ec7_da2: Eurocode 7 DA2 (partial factor method)", "ec7_da2：Eurocode 7 DA2（部分係数法）"),
            ["slopes=ec7_da3"] = ("ec7_da3：Eurocode 7 DA3（分項係數法）", "ec7_da3: Eurocode 7 DA3 (partial factor method)", "ec7_da3：Eurocode 7 DA3（部分係数法）"),
            ["slopes=hk_geoguide1"] = ("hk_geoguide1：香港 Geoguide 1（分項係數法）", "hk_geoguide1: Hong Kong Geoguide 1 (partial factor method)", "hk_geoguide1：香港 Geoguide 1（部分係数法）"),
            ["slopes=jp_road_retaining"] = ("jp_road_retaining：日本 道路擁壁（擁壁工指針）", "jp_road_retaining: Japan road retaining walls (Guidelines for Retaining Wall Works)", "jp_road_retaining：日本 道路擁壁（『擁壁工指針』）"),
            ["slopes=jp_road_embankment"] = ("jp_road_embankment：日本 道路盛土（盛土工指針）", "jp_road_embankment: Japan road embankments (Guidelines for Embankment Works)", "jp_road_embankment：日本 道路盛土（『盛土工指針』）"),
            ["slopes=jp_landslide_hrr"] = ("jp_landslide_hrr：日本 地すべり計畫安全率（北陸地整）", "jp_landslide_hrr: Japan landslide planned FS (Hokuriku Regional Development Bureau)", "jp_landslide_hrr：日本 地すべり計画安全率（北陸地方整備局）"),
            ["slopes=jp_residential_fill"] = ("jp_residential_fill：日本 宅地盛土（盛土等防災マニュアル）", "jp_residential_fill: Japan residential fill (Disaster Prevention Manual for Embankments, etc.)", "jp_residential_fill：日本 宅地盛土（『盛土等防災マニュアル』）"),
            ["slopes=jp_residential_retaining_mie"] = ("jp_residential_retaining_mie：日本 宅地擁壁（三重縣基準）", "jp_residential_retaining_mie: Japan residential retaining walls (Mie Prefecture criteria)", "jp_residential_retaining_mie：日本 宅地擁壁（三重県基準）"),
            ["slopes=jp_sabo"] = ("jp_sabo：日本 砂防堰堤（國總研資料第 905 號）", "jp_sabo: Japan sabo dams (Technical Note of NILIM No. 905)", "jp_sabo：日本 砂防堰堤（『国総研資料第 905 号』）"),
            ["mse=tw"] = ("tw：臺灣（水土保持技術規範等）", "tw: Taiwan (Soil and Water Conservation Technical Regulations (水土保持技術規範), etc.)", "tw：台湾（『水土保持技術規範』等）"),
            ["mse=us_usace"] = ("us_usace：美國 USACE EM 1110-2-1902（新建土石壩邊坡）", "us_usace: US USACE EM 1110-2-1902 (slopes of new earth and rockfill dams)", "us_usace：米国 USACE EM 1110-2-1902（新設フィルダムの斜面）"),
            ["mse=us_fhwa_asd"] = ("us_fhwa_asd：美國 FHWA 容許應力法（場鑄擋土牆）", "us_fhwa_asd: US FHWA allowable stress design (cast-in-place retaining walls)", "us_fhwa_asd：米国 FHWA 許容応力度法（場所打ち擁壁）"),
            ["mse=us_aashto_lrfd"] = ("us_aashto_lrfd：美國 AASHTO LRFD 2007（MSE 牆）", "us_aashto_lrfd: US AASHTO LRFD 2007 (MSE walls)", "us_aashto_lrfd：米国 AASHTO LRFD 2007（補強土壁）"),
            ["mse=ec7_da1"] = ("ec7_da1：Eurocode 7 DA1（分項係數法）", "ec7_da1: Eurocode 7 DA1 (partial factor method)", "ec7_da1：Eurocode 7 DA1（部分係数法）"),
            ["mse=ec7_da2"] = ("ec7_da2：Eurocode 7 DA2（分項係數法）", "ec7_da2: Eurocode 7 DA2 (partial factor method)", "ec7_da2：Eurocode 7 DA2（部分係数法）"),
            ["mse=ec7_da3"] = ("ec7_da3：Eurocode 7 DA3（分項係數法）", "ec7_da3: Eurocode 7 DA3 (partial factor method)", "ec7_da3：Eurocode 7 DA3（部分係数法）"),
            ["mse=hk_geoguide1"] = ("hk_geoguide1：香港 Geoguide 1（分項係數法）", "hk_geoguide1: Hong Kong Geoguide 1 (partial factor method)", "hk_geoguide1：香港 Geoguide 1（部分係数法）"),
            ["mse=jp_road_retaining"] = ("jp_road_retaining：日本 道路擁壁（擁壁工指針）", "jp_road_retaining: Japan road retaining walls (Guidelines for Retaining Wall Works)", "jp_road_retaining：日本 道路擁壁（『擁壁工指針』）"),
            ["mse=jp_road_embankment"] = ("jp_road_embankment：日本 道路盛土（盛土工指針）", "jp_road_embankment: Japan road embankments (Guidelines for Embankment Works)", "jp_road_embankment：日本 道路盛土（『盛土工指針』）"),
            ["mse=jp_landslide_hrr"] = ("jp_landslide_hrr：日本 地すべり計畫安全率（北陸地整）", "jp_landslide_hrr: Japan landslide planned FS (Hokuriku Regional Development Bureau)", "jp_landslide_hrr：日本 地すべり計画安全率（北陸地方整備局）"),
            ["mse=jp_residential_fill"] = ("jp_residential_fill：日本 宅地盛土（盛土等防災マニュアル）", "jp_residential_fill: Japan residential fill (Disaster Prevention Manual for Embankments, etc.)", "jp_residential_fill：日本 宅地盛土（『盛土等防災マニュアル』）"),
            ["mse=jp_residential_retaining_mie"] = ("jp_residential_retaining_mie：日本 宅地擁壁（三重縣基準）", "jp_residential_retaining_mie: Japan residential retaining walls (Mie Prefecture criteria)", "jp_residential_retaining_mie：日本 宅地擁壁（三重県基準）"),
            ["mse=jp_sabo"] = ("jp_sabo：日本 砂防堰堤（國總研資料第 905 號）", "jp_sabo: Japan sabo dams (Technical Note of NILIM No. 905)", "jp_sabo：日本 砂防堰堤（『国総研資料第 905 号』）"),
            ["check_dams=tw"] = ("tw：臺灣（水土保持技術規範第 102～104 條）", "tw: Taiwan (Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 102–104)", "tw：台湾（『水土保持技術規範』第 102～104 条）"),
            ["check_dams=jp_sabo"] = ("jp_sabo：日本 砂防堰堤（國總研資料第 905 號 2.1.3）", "jp_sabo: Japan sabo dams (Technical Note of NILIM No. 905, 2.1.3)", "jp_sabo：日本 砂防堰堤（『国総研資料第 905 号』2.1.3）"),
            ["preset=tw"] = ("tw：臺灣", "tw: Taiwan", "tw：台湾"),
            ["preset=us"] = ("us：美國：擋土牆 FHWA ASD、邊坡 USACE、MSE LRFD", "us: United States: retaining walls FHWA ASD, slopes USACE, MSE LRFD", "us：米国：擁壁 FHWA ASD、斜面 USACE、補強土壁 LRFD"),
            ["preset=eu_da1"] = ("eu_da1：歐洲 EC7 DA1：擋土牆、邊坡", "eu_da1: Europe EC7 DA1: retaining walls, slopes", "eu_da1：欧州 EC7 DA1：擁壁、斜面"),
            ["preset=eu_da2"] = ("eu_da2：歐洲 EC7 DA2：擋土牆、邊坡", "eu_da2: Europe EC7 DA2: retaining walls, slopes", "eu_da2：欧州 EC7 DA2：擁壁、斜面"),
            ["preset=eu_da3"] = ("eu_da3：歐洲 EC7 DA3：擋土牆、邊坡", "eu_da3: Europe EC7 DA3: retaining walls, slopes", "eu_da3：欧州 EC7 DA3：擁壁、斜面"),
            ["preset=hk"] = ("hk：香港：擋土牆 Geoguide 1（邊坡未收錄，沿用臺灣）", "hk: Hong Kong: retaining walls Geoguide 1 (slopes not included; Taiwan used)", "hk：香港：擁壁 Geoguide 1（斜面は未収録のため台湾を準用）"),
            ["preset=jp_road"] = ("jp_road：日本道路：擋土牆 擁壁工指針、邊坡 盛土工指針", "jp_road: Japan roads: retaining walls per Guidelines for Retaining Wall Works, slopes per Guidelines for Embankment Works", "jp_road：日本道路：擁壁『擁壁工指針』、斜面『盛土工指針』"),
            ["preset=jp_residential"] = ("jp_residential：日本宅地：擋土牆 三重縣基準、邊坡 盛土等防災マニュアル", "jp_residential: Japan residential land: retaining walls per Mie Prefecture criteria, slopes per Disaster Prevention Manual for Embankments, etc.", "jp_residential：日本宅地：擁壁 三重県基準、斜面『盛土等防災マニュアル』"),
            ["preset=jp_sabo"] = ("jp_sabo：日本砂防：不透過型砂防堰堤（國總研資料第 905 號）", "jp_sabo: Japan sabo: closed-type sabo dams (Technical Note of NILIM No. 905)", "jp_sabo：日本砂防：不透過型砂防堰堤（『国総研資料第 905 号』）"),
            ["intl_case=end_of_construction"] = ("end_of_construction：施工完成／盛土施工直後", "end_of_construction: End of construction / immediately after embankment construction", "end_of_construction：施工完了時／盛土施工直後"),
            ["intl_case=long_term"] = ("long_term：長期（穩定滲流）／長期経過後", "long_term: Long-term (steady seepage) / after a long period", "long_term：長期（定常浸透）／長期経過後"),
            ["intl_case=maximum_surcharge_pool"] = ("maximum_surcharge_pool：最大超蓄水位（USACE）", "maximum_surcharge_pool: Maximum surcharge pool (USACE)", "maximum_surcharge_pool：最大サーチャージ水位（USACE）"),
            ["intl_case=rapid_drawdown_from_surcharge"] = ("rapid_drawdown_from_surcharge：自最大超蓄水位驟降（USACE）", "rapid_drawdown_from_surcharge: Rapid drawdown from maximum surcharge pool (USACE)", "rapid_drawdown_from_surcharge：最大サーチャージ水位からの急速水位低下（USACE）"),
            ["intl_case=rapid_drawdown_from_storage"] = ("rapid_drawdown_from_storage：自最大蓄水位驟降（USACE）", "rapid_drawdown_from_storage: Rapid drawdown from maximum storage pool (USACE)", "rapid_drawdown_from_storage：最高貯水位からの急速水位低下（USACE）"),
            ["intl_case=rainfall"] = ("rainfall：降雨の作用（日本道路盛土；≠ 臺灣暴雨）", "rainfall: Rainfall action (Japan road embankments; ≠ Taiwan storm case)", "rainfall：降雨の作用（日本道路盛土；≠ 台湾の豪雨時）"),
            ["intl_case=seismic_l1"] = ("seismic_l1：レベル1地震動", "seismic_l1: Level 1 earthquake ground motion", "seismic_l1：レベル1地震動"),
            ["intl_case=seismic_l2"] = ("seismic_l2：レベル2地震動", "seismic_l2: Level 2 earthquake ground motion", "seismic_l2：レベル2地震動"),
            ["intl_case=large_earthquake"] = ("large_earthquake：大地震時（宅地盛土）", "large_earthquake: Large earthquake (residential fill)", "large_earthquake：大地震時（宅地盛土）"),
            ["intl_case=landslide_completed"] = ("landslide_completed：地すべり計画安全率 完成時", "landslide_completed: Landslide planned FS, on completion", "landslide_completed：地すべり計画安全率 完成時"),
            ["intl_case=landslide_temporary"] = ("landslide_temporary：地すべり計画安全率 仮設時", "landslide_temporary: Landslide planned FS, temporary works", "landslide_temporary：地すべり計画安全率 仮設時"),
            ["intl_compare=us_usace"] = ("us_usace：美國 USACE EM 1110-2-1902（新建土石壩邊坡，無擋土牆準則）", "us_usace: US USACE EM 1110-2-1902 (slopes of new earth and rockfill dams; no retaining wall criteria)", "us_usace：米国 USACE EM 1110-2-1902（新設フィルダムの斜面、擁壁の基準なし）"),
            ["intl_compare=us_fhwa_asd"] = ("us_fhwa_asd：美國 FHWA 容許應力法（場鑄擋土牆）", "us_fhwa_asd: US FHWA allowable stress design (cast-in-place retaining walls)", "us_fhwa_asd：米国 FHWA 許容応力度法（場所打ち擁壁）"),
            ["intl_compare=us_aashto_lrfd"] = ("us_aashto_lrfd：美國 AASHTO LRFD 2007（MSE，抗力係數法，不對照）", "us_aashto_lrfd: US AASHTO LRFD 2007 (MSE, resistance factor method, not compared)", "us_aashto_lrfd：米国 AASHTO LRFD 2007（補強土壁、抵抗係数法、比較対象外）"),
            ["intl_compare=ec7_da1"] = ("ec7_da1：Eurocode 7 DA1（分項係數法，不對照）", "ec7_da1: Eurocode 7 DA1 (partial factor method, not compared)", "ec7_da1：Eurocode 7 DA1（部分係数法、比較対象外）"),
            ["intl_compare=ec7_da2"] = ("ec7_da2：Eurocode 7 DA2（分項係數法，不對照）", "ec7_da2: Eurocode 7 DA2 (partial factor method, not compared)", "ec7_da2：Eurocode 7 DA2（部分係数法、比較対象外）"),
            ["intl_compare=ec7_da3"] = ("ec7_da3：Eurocode 7 DA3（分項係數法，不對照）", "ec7_da3: Eurocode 7 DA3 (partial factor method, not compared)", "ec7_da3：Eurocode 7 DA3（部分係数法、比較対象外）"),
            ["intl_compare=hk_geoguide1"] = ("hk_geoguide1：香港 Geoguide 1（分項係數法，不對照）", "hk_geoguide1: Hong Kong Geoguide 1 (partial factor method, not compared)", "hk_geoguide1：香港 Geoguide 1（部分係数法、比較対象外）"),
            ["intl_compare=jp_road_retaining"] = ("jp_road_retaining：日本 道路擁壁（擁壁工指針）", "jp_road_retaining: Japan road retaining walls (Guidelines for Retaining Wall Works)", "jp_road_retaining：日本 道路擁壁（『擁壁工指針』）"),
            ["intl_compare=jp_road_embankment"] = ("jp_road_embankment：日本 道路盛土（無擋土牆準則）", "jp_road_embankment: Japan road embankments (no retaining wall criteria)", "jp_road_embankment：日本 道路盛土（擁壁の基準なし）"),
            ["intl_compare=jp_landslide_hrr"] = ("jp_landslide_hrr：日本 地すべり計畫安全率（無擋土牆準則）", "jp_landslide_hrr: Japan landslide planned FS (no retaining wall criteria)", "jp_landslide_hrr：日本 地すべり計画安全率（擁壁の基準なし）"),
            ["intl_compare=jp_residential_fill"] = ("jp_residential_fill：日本 宅地盛土（無擋土牆準則）", "jp_residential_fill: Japan residential fill (no retaining wall criteria)", "jp_residential_fill：日本 宅地盛土（擁壁の基準なし）"),
            ["intl_compare=jp_residential_retaining_mie"] = ("jp_residential_retaining_mie：日本 宅地擁壁（三重縣基準）", "jp_residential_retaining_mie: Japan residential retaining walls (Mie Prefecture criteria)", "jp_residential_retaining_mie：日本 宅地擁壁（三重県基準）"),
            ["intl_compare=jp_sabo"] = ("jp_sabo：日本 砂防堰堤（無擋土牆準則）", "jp_sabo: Japan sabo dams (no retaining wall criteria)", "jp_sabo：日本 砂防堰堤（擁壁の基準なし）"),
            ["layer_standard=ncs"] = ("ncs：AIA 四欄位語法通用對映（非 NIBS NCS 官方認證）", "ncs: generic AIA four-field layer syntax mapping (not certified by NIBS NCS)", "ncs：AIA 4 フィールド画層名構文の汎用対応（NIBS NCS の公式認証ではない）"),
            ["layer_standard=usace"] = ("usace：USACE A/E/C CAD Standard R6.1（美國政府標準；未列者沿用 AIA 語法對映）", "usace: USACE A/E/C CAD Standard R6.1 (US government standard; unlisted items use the AIA syntax mapping)", "usace：USACE A/E/C CAD Standard R6.1（米国政府の基準。未掲載の項目は AIA 構文の対応を準用）"),
            ["layer_standard=mlit"] = ("mlit：日本国土交通省 CAD製図基準（責任主体 D）", "mlit: Japan MLIT CAD Drafting Standards, responsible entity D", "mlit：日本 国土交通省『CAD製図基準』（責任主体 D）"),
            ["kind=site"] = ("site：計畫範圍（色號 10）", "site: Project boundary (color 10)", "site：計画範囲（色番号 10）"),
            ["kind=drainage"] = ("drainage：排水設施（色號 5）", "drainage: Drainage facilities (color 5)", "drainage：排水施設（色番号 5）"),
            ["kind=pond"] = ("pond：滯洪沉砂池（色號 210）", "pond: Detention and sediment basin (color 210)", "pond：調整池兼沈砂池（色番号 210）"),
            ["kind=vegetation"] = ("vegetation：植生設施（色號 90）", "vegetation: Vegetation facilities (color 90)", "vegetation：植生施設（色番号 90）"),
            ["kind=retaining"] = ("retaining：擋土設施（色號 32）", "retaining: Retaining structures (color 32)", "retaining：土留め施設（色番号 32）"),
            ["kind=spoil"] = ("spoil：土方暫置區（色號 40）", "spoil: Temporary spoil storage area (color 40)", "spoil：残土仮置き場（色番号 40）"),
            ["rule=auto"] = ("auto：依地層（樁身含黏土層採黏土規定，否則砂土規定）", "auto: By strata (clay rules if the pile shaft passes through clay, otherwise sand rules)", "auto：地層による（杭体が粘土層を含む場合は粘土の規定、それ以外は砂質土の規定）"),
            ["rule=end_bearing"] = ("end_bearing：點承樁（各單樁端點支承力之和）", "end_bearing: End-bearing piles (sum of tip bearing capacities of individual piles)", "end_bearing：支持杭（各単杭の先端支持力の和）"),
            ["rule=sand"] = ("sand：砂土層（單樁支承力之和）", "sand: Sand layer (sum of single-pile capacities)", "sand：砂質土層（単杭支持力の和）"),
            ["rule=clay"] = ("clay：黏土層（基礎塊與折減值法取小）", "clay: Clay layer (lesser of equivalent block and efficiency reduction methods)", "clay：粘土層（ブロック破壊法と低減法の小さい方）"),
            ["bearing=friction"] = ("friction：摩擦樁（Ln = 0.8L，L 為全樁長）", "friction: Friction pile (Ln = 0.8L, L = total pile length)", "friction：摩擦杭（Ln = 0.8L、L は杭全長）"),
            ["bearing=sand"] = ("sand：點承於砂土、砂礫（Ln = 0.9L）", "sand: End bearing on sand or sandy gravel (Ln = 0.9L)", "sand：砂質土・砂礫で先端支持（Ln = 0.9L）"),
            ["bearing=rock"] = ("rock：點承於岩盤、極堅實黏土（Ln = 1.0L）", "rock: End bearing on bedrock or very stiff clay (Ln = 1.0L)", "rock：岩盤・非常に硬い粘土で先端支持（Ln = 1.0L）"),
            ["method=beta"] = ("beta：有效應力法 fn = β·σ′v", "beta: Effective stress method fn = β·σ′v", "beta：有効応力法 fn = β·σ′v"),
            ["method=spt"] = ("spt：砂土 fn = 3 + N/5 tf/m²（黏土、粉土仍用 β 法）", "spt: Sand fn = 3 + N/5 tf/m² (clay and silt still use the β method)", "spt：砂質土 fn = 3 + N/5 tf/m²（粘土・シルトは β 法を用いる）"),
            ["model=green_ampt"] = ("green_ampt：Green–Ampt／Mein–Larson（SWMM 手冊）", "green_ampt: Green–Ampt/Mein–Larson (SWMM manual)", "green_ampt：Green–Ampt／Mein–Larson（SWMM マニュアル）"),
            ["model=lumb"] = ("lumb：Lumb 濕潤帶（香港 GEO 坡地手冊）", "lumb: Lumb wetting band (Hong Kong GEO Geotechnical Manual for Slopes)", "lumb：Lumb 湿潤帯（香港 GEO の斜面マニュアル）"),
            ["mode=steady"] = ("steady：二維定常態滲流（自由浸潤線＋滲出面迭代）", "steady: 2D steady-state seepage (free phreatic surface + seepage face iteration)", "steady：2 次元定常浸透流（自由浸潤線＋浸出面の反復計算）"),
            ["mode=transient"] = ("transient：二維非定常 Richards 降雨入滲（逐時步耦合 FS(t)）", "transient: 2D transient Richards rainfall infiltration (FS(t) coupled at each time step)", "transient：2 次元非定常 Richards 式降雨浸透（時間ステップごとに FS(t) を連成）"),
            ["unsat_model=van_genuchten"] = ("van_genuchten：van Genuchten (1980)–Mualem 非飽和曲線", "van_genuchten: van Genuchten (1980)–Mualem unsaturated curve", "van_genuchten：van Genuchten (1980)–Mualem 不飽和特性曲線"),
            ["unsat_model=gardner"] = ("gardner：Gardner (1958) 指數非飽和曲線", "gardner: Gardner (1958) exponential unsaturated curve", "gardner：Gardner (1958) 指数型不飽和特性曲線"),
            ["kind=sand"] = ("sand：砂土", "sand: Sand", "sand：砂質土"),
            ["kind=gravel"] = ("gravel：礫石", "gravel: Gravel", "gravel：礫"),
            ["kind=silt"] = ("silt：粉土", "silt: Silt", "silt：シルト"),
            ["kind=clay"] = ("clay：黏土（不評估液化）", "clay: Clay (liquefaction not assessed)", "clay：粘土（液状化判定の対象外）"),
            ["scheme=swc"] = ("swc：水土保持技術規範第 23 條（七級）", "swc: Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 23 (7 classes)", "swc：『水土保持技術規範』第 23 条（7 級）"),
            ["scheme=non_urban"] = ("non_urban：非都市土地開發審議作業規範附件三（六級）", "non_urban: Non-Urban Land Development Review Regulations (非都市土地開發審議作業規範), Annex 3 (6 classes)", "non_urban：『非都市土地開發審議作業規範』別添 3（6 級）"),
            ["scheme=land_use"] = ("land_use：山坡地土地可利用限度分類標準第 3 條（六級）", "land_use: Classification Standards for Slopeland Use Capability (山坡地土地可利用限度分類標準), Art. 3 (6 classes)", "land_use：『山坡地土地可利用限度分類標準』第 3 条（6 級）"),
            ["inertial=full"] = ("full：忽略對流項（局部慣性）", "full: Neglect convective terms (local inertia)", "full：移流項を無視（局所慣性）"),
            ["inertial=partial"] = ("partial：依福祿數折減（同 SWMM 預設）", "partial: Damp by Froude number (same as SWMM default)", "partial：フルード数に応じて低減（SWMM の既定と同じ）"),
            ["inertial=none"] = ("none：完整動力波", "none: full dynamic wave", "none：完全ダイナミックウェーブ"),
            ["normal_flow=both"] = ("both：任一成立（同 SWMM 預設）", "both: either condition holds (same as SWMM default)", "both：いずれかが成立（SWMM 既定と同じ）"),
            ["normal_flow=slope"] = ("slope：上游水深 < 下游水深", "slope: upstream depth < downstream depth", "slope：上流水深 < 下流水深"),
            ["normal_flow=froude"] = ("froude：上游福祿數 ≥ 1", "froude: upstream Froude number ≥ 1", "froude：上流フルード数 ≥ 1"),
            ["normal_flow=none"] = ("none：不限制", "none: no limitation", "none：制限なし"),
            ["ground_source=dem"] = ("dem：地形 DEM 於元件位置內插", "dem: interpolated from terrain DEM at element location", "dem：地形 DEM を要素位置で内挿"),
            ["ground_source=cell"] = ("cell：所在模擬格平均", "cell: average of the containing simulation cell", "cell：所在する計算セルの平均"),
            ["method=porosity"] = ("porosity：孔隙率法", "porosity: porosity method", "porosity：空隙率法"),
            ["method=block"] = ("block：移除法", "block: removal method", "block：除去法"),
            ["method=fellenius"] = ("Fellenius 法", "Fellenius method", "Fellenius 法"),
            ["method=bishop"] = ("Bishop 簡化法", "Simplified Bishop method", "簡便 Bishop 法"),
            ["method=spencer"] = ("Spencer 法", "Spencer method", "Spencer 法"),
            ["method=morgenstern_price"] = ("Morgenstern–Price 法", "Morgenstern–Price method", "Morgenstern–Price 法"),
            ["method=janbu_simplified"] = ("Janbu 簡化法", "Simplified Janbu method", "簡便 Janbu 法"),
            ["method=janbu_corrected"] = ("Janbu 修正法", "Corrected Janbu method", "修正 Janbu 法"),
            ["type=undrained"] = ("不排水強度 Su（φ = 0，可隨深度增加）", "Undrained strength Su (φ = 0, may increase with depth)", "非排水強度 Su（φ = 0、深さ方向に増加可）"),
            ["type=hoek_brown"] = ("廣義 Hoek–Brown（岩體）", "Generalized Hoek–Brown (rock mass)", "一般化 Hoek–Brown（岩盤）"),
            ["method=scs_triangle"] = ("SCS 三角形", "SCS triangular", "SCS 三角形"),
            ["method=rational_triangle"] = ("合理化公式三角形", "Rational formula triangular", "合理式三角形"),
            ["method=fixed"] = ("指定基期", "Specified base time", "基底時間を指定"),
            ["mode=set"] = ("定高（範圍內設為 elev）", "Fixed elevation (set to elev within area)", "一定高（範囲内を elev に設定）"),
            ["mode=raise_to"] = ("填高至（低於 elev 者填至 elev）", "Raise to (fill areas below elev up to elev)", "嵩上げ（elev より低い箇所を elev まで盛土）"),
            ["mode=lower_to"] = ("挖低至（高於 elev 者挖至 elev）", "Lower to (cut areas above elev down to elev)", "切下げ（elev より高い箇所を elev まで切土）"),
            ["mode=offset"] = ("加減高（加 offset_m）", "Raise/lower (add offset_m)", "高さ増減（offset_m を加算）"),
            ["land_use=agricultural"] = ("農業使用（排水設施設計 10 年）", "Agricultural use (drainage facilities designed for 10-yr return period)", "農業利用（排水施設は 10 年確率で設計）"),
            ["land_use=non_agricultural"] = ("非農業使用（社區、遊憩、工業等，設計 25 年）", "Non-agricultural use (communities, recreation, industry, etc.; designed for 25-yr return period)", "非農業利用（住宅団地、レクリエーション、工業など、25 年確率で設計）"),
            ["roof=ground"] = ("ground：就地排至地面", "ground: drain onto the ground in place", "ground：その場で地表へ排水"),
            ["roof=network"] = ("network：接入排水網路", "network: connect to drainage network", "network：排水網へ接続"),
            ["type=generic"] = ("一般型（堰流／孔口取小值）", "Generic (lesser of weir/orifice flow)", "一般型（越流／オリフィス流の小さい方）"),
            ["type=grate"] = ("格柵", "Grate", "グレーチング"),
            ["type=curb"] = ("緣石開口", "Curb opening", "縁石開口"),
            ["type=combo"] = ("組合式（格柵＋緣石開口）", "Combination (grate + curb opening)", "複合型（グレーチング＋縁石開口）"),
            ["type=slotted"] = ("槽式", "Slotted", "スロット型"),
            ["type=drop_grate"] = ("落入式格柵", "Drop grate", "落込み式グレーチング"),
            ["type=drop_curb"] = ("落入式緣石", "Drop curb", "落込み式縁石開口"),
            ["type=custom"] = ("自訂曲線", "Custom curve", "カスタム曲線"),
            ["type=wall"] = ("牆（不透水）", "Wall (impervious)", "壁（不透水）"),
            ["type=inverted_t"] = ("倒 T 型懸臂式（趾版、踵版皆有）", "Inverted-T cantilever (with both toe and heel slabs)", "逆 T 型片持ち式（つま先版、かかと版ともあり）"),
            ["type=l_shape"] = ("L 型／倒 L 型懸臂式（趾版或踵版其一為 0）", "L-shaped/inverted-L cantilever (toe or heel slab is 0)", "L 型／逆 L 型片持ち式（つま先版またはかかと版の一方が 0）"),
            ["type=gravity"] = ("重力式（梯形斷面）", "Gravity (trapezoidal section)", "重力式（台形断面）"),
            ["type=allowable"] = ("容許承載力 qa", "Allowable bearing capacity qa", "許容支持力 qa"),
            ["type=ultimate"] = ("極限承載力 qu", "Ultimate bearing capacity qu", "極限支持力 qu"),
            ["type=meyerhof"] = ("Meyerhof 公式計算 qu", "Meyerhof formula for qu", "Meyerhof 式で qu を算定"),
            ["method=coulomb"] = ("Coulomb（牆背摩擦角 δ）", "Coulomb (wall friction angle δ)", "Coulomb（壁面摩擦角 δ）"),
            ["foundation=soil"] = ("土層基礎（合力於中央 1/3）", "Soil foundation (resultant within middle 1/3)", "土質地盤の基礎（合力が中央 1/3 以内）"),
            ["foundation=rock"] = ("岩盤基礎（合力於中央 1/2）", "Rock foundation (resultant within middle 1/2)", "岩盤基礎（合力が中央 1/2 以内）"),
            ["drop_kind=a"] = ("A 型：直線形入口護坦式", "Type A: straight inlet with apron", "A 型：直線形流入部水叩き式"),
            ["drop_kind=b"] = ("B 型：靜水池式（D、E 型長度同式）", "Type B: stilling basin type (types D and E use the same length formula)", "B 型：静水池式（D、E 型の長さも同式）"),
            ["key_sliding=segmented"] = ("滑動面於止滑榫底，前段土壤 φ、後段基底摩擦（基礎規範 7.4.1 解說）", "Slip plane at shear key bottom; soil φ in front segment, base friction in rear segment (foundation code 7.4.1 commentary)", "すべり面は突起下端、前方区間は土の φ、後方区間は底面摩擦（基礎規範 7.4.1 解説）"),
            ["key_sliding=base_friction"] = ("全底寬基底摩擦＋被動土壓（手冊附錄一例題）", "Base friction over full base width + passive earth pressure (handbook Appendix 1 example)", "底版全幅の底面摩擦＋受働土圧（手引き付録一の例題）"),
            ["nose=square"] = ("square：方形", "square: square nose", "square：角形"),
            ["nose=round"] = ("round：圓端形", "round: round nose", "round：円形端"),
            ["nose=cylinder"] = ("cylinder：圓柱", "cylinder: circular cylinder", "cylinder：円柱"),
            ["nose=sharp"] = ("sharp：尖端形", "sharp: sharp nose", "sharp：尖頭形"),
            ["nose=cylinder_group"] = ("cylinder_group：圓柱群（排架）", "cylinder_group: group of cylinders (pile bent)", "cylinder_group：円柱群（パイルベント）"),
            ["yarnell_shape=semicircular_nose_tail"] = ("semicircular_nose_tail：半圓形鼻尾（K = 0.90）", "semicircular_nose_tail: semi-circular nose and tail (K = 0.90)", "semicircular_nose_tail：半円形先端・後端（K = 0.90）"),
            ["yarnell_shape=twin_cylinder_with_diaphragm"] = ("twin_cylinder_with_diaphragm：雙圓柱有隔板（K = 0.95）", "twin_cylinder_with_diaphragm: twin-cylinder piers with connecting diaphragm (K = 0.95)", "twin_cylinder_with_diaphragm：隔壁付き双円柱（K = 0.95）"),
            ["yarnell_shape=twin_cylinder_no_diaphragm"] = ("twin_cylinder_no_diaphragm：雙圓柱無隔板（K = 1.05）", "twin_cylinder_no_diaphragm: twin-cylinder piers without diaphragm (K = 1.05)", "twin_cylinder_no_diaphragm：隔壁なし双円柱（K = 1.05）"),
            ["yarnell_shape=triangular90_nose_tail"] = ("triangular90_nose_tail：90° 三角形鼻尾（K = 1.05）", "triangular90_nose_tail: 90-degree triangular nose and tail (K = 1.05)", "triangular90_nose_tail：90° 三角形先端・後端（K = 1.05）"),
            ["yarnell_shape=square_nose_tail"] = ("square_nose_tail：方形鼻尾（K = 1.25）", "square_nose_tail: square nose and tail (K = 1.25)", "square_nose_tail：角形先端・後端（K = 1.25）"),
            ["yarnell_shape=ten_pile_trestle_bent"] = ("ten_pile_trestle_bent：十樁排架（K = 2.50）", "ten_pile_trestle_bent: ten pile trestle bent (K = 2.50)", "ten_pile_trestle_bent：10 本杭の杭橋脚（K = 2.50）"),
            ["shape=vertical_wall"] = ("vertical_wall：直立壁式橋台（K1 = 1.00）", "vertical_wall: vertical-wall abutment (K1 = 1.00)", "vertical_wall：直立壁式橋台（K1 = 1.00）"),
            ["shape=vertical_wall_wing_walls"] = ("vertical_wall_wing_walls：直立壁附翼牆橋台（K1 = 0.82）", "vertical_wall_wing_walls: vertical-wall abutment with wing walls (K1 = 0.82)", "vertical_wall_wing_walls：翼壁付き直立壁式橋台（K1 = 0.82）"),
            ["shape=spill_through"] = ("spill_through：溢流式橋台（K1 = 0.55）", "spill_through: spill-through abutment (K1 = 0.55)", "spill_through：スピルスルー式橋台（K1 = 0.55）"),
            ["pavement=concrete"] = ("concrete：水泥混凝土路面", "concrete: cement concrete pavement", "concrete：セメントコンクリート舗装"),
            ["pavement=asphalt"] = ("asphalt：瀝青混凝土路面", "asphalt: asphalt concrete pavement", "asphalt：アスファルトコンクリート舗装"),
            ["pavement=gravel"] = ("gravel：碎石級配路面", "gravel: graded crushed stone surface", "gravel：砕石舗装"),
            ["pavement=other"] = ("other：其他鋪面材料", "other: other surfacing material", "other：その他の舗装材料"),
            ["bed_form=clear_water"] = ("clear_water：清水沖刷（K3 = 1.1）", "clear_water: clear-water scour (K3 = 1.1)", "clear_water：清水洗掘（K3 = 1.1）"),
            ["bed_form=plane_bed"] = ("plane_bed：平床與逆沙丘（K3 = 1.1）", "plane_bed: plane bed and antidunes (K3 = 1.1)", "plane_bed：平坦河床および反砂堆（K3 = 1.1）"),
            ["bed_form=small_dunes"] = ("small_dunes：小沙丘（K3 = 1.1）", "small_dunes: small dunes (K3 = 1.1)", "small_dunes：小規模砂堆（K3 = 1.1）"),
            ["bed_form=medium_dunes"] = ("medium_dunes：中沙丘（K3 = 1.2）", "medium_dunes: medium dunes (K3 = 1.2)", "medium_dunes：中規模砂堆（K3 = 1.2）"),
            ["bed_form=large_dunes"] = ("large_dunes：大沙丘（K3 = 1.3）", "large_dunes: large dunes (K3 = 1.3)", "large_dunes：大規模砂堆（K3 = 1.3）"),
            ["river_class=central"] = ("central：中央及直轄市管河川（最小梁底淨空 1.5 m）", "central: rivers managed by central government and special municipalities (min. clearance below girder 1.5 m)", "central：中央および直轄市管理河川（最小桁下余裕高 1.5 m）"),
            ["river_class=county"] = ("county：縣（市）管河川（1.2 m）", "county: county (city) managed rivers (1.2 m)", "county：県（市）管理河川（1.2 m）"),
            ["river_class=regional_drainage"] = ("regional_drainage：區域排水路（1.0 m）", "regional_drainage: regional drainage channels (1.0 m)", "regional_drainage：区域排水路（1.0 m）"),
            ["river_class=other"] = ("other：其他水路（0.8 m）", "other: other waterways (0.8 m)", "other：その他の水路（0.8 m）"),
            ["opening_rule=tw_handbook"] = ("水土保持手冊式 2.1.7：b_op／DE < 1.5～2.0", "Soil and Water Conservation Handbook (水土保持手冊) Eq. 2.1.7: b_op/DE < 1.5–2.0", "『水土保持手冊』式 2.1.7：b_op／DE < 1.5～2.0"),
            ["opening_rule=jp_nilim905"] = ("日本國總研資料第 905 號：D95 之 1.0～1.5 倍", "Japan NILIM Technical Note No. 905: 1.0–1.5 times D95", "国総研資料第 905 号：D95 の 1.0～1.5 倍"),
            ["kind=open"] = ("open：開口（U 形溝、開口沉砂池；池壁為懸臂）", "open: open top (U-shaped ditch, open sediment basin; walls act as cantilevers)", "open：開口（U 形溝、開放型沈砂池；側壁は片持ち）"),
            ["kind=covered"] = ("covered：加蓋（地下滯洪池、蓄水池；頂版與池壁剛接）", "covered: covered (underground detention pond, storage tank; top slab rigidly connected to walls)", "covered：蓋付き（地下調整池、貯水槽；頂版と側壁を剛結）"),
            ["crack_method=code"] = ("混凝土規範 24.3.2 主筋最大間距", "Concrete code 24.3.2 maximum main bar spacing", "コンクリート規範 24.3.2 の主鉄筋最大間隔"),
            ["crack_method=ec2_width"] = ("裂縫寬度直接計算（EN 1992-1-1 7.3.4）", "Direct crack width calculation (EN 1992-1-1 7.3.4)", "ひび割れ幅の直接計算（EN 1992-1-1 7.3.4）"),
            ["crack_method=stress_limit"] = ("使用載重下鋼筋應力上限（自訂）", "Steel stress limit under service loads (custom)", "使用荷重時の鉄筋応力上限（任意設定）"),
            ["live_load=none"] = ("不計活載重", "No live load", "活荷重を考慮しない"),
            ["live_load=hs20"] = ("HS20-44（公路橋梁設計規範 3.7）", "HS20-44 (Highway Bridge Design Code (公路橋梁設計規範) 3.7)", "HS20-44（『公路橋梁設計規範』3.7）"),
            ["live_load=hs20_heavy"] = ("1.25 × HS20-44（重要道路、國道；3.6.6、3.6.7）", "1.25 × HS20-44 (major roads, national highways; 3.6.6, 3.6.7)", "1.25 × HS20-44（重要道路、国道；3.6.6、3.6.7）"),
            ["exposure=moderate"] = ("適度曝露（z ≤ 30,300 kgf/cm，7.3.10）", "Moderate exposure (z ≤ 30,300 kgf/cm, 7.3.10)", "中程度の暴露（z ≤ 30,300 kgf/cm、7.3.10）"),
            ["exposure=severe"] = ("嚴重曝露（z ≤ 23,200 kgf/cm，7.3.10）", "Severe exposure (z ≤ 23,200 kgf/cm, 7.3.10)", "厳しい暴露（z ≤ 23,200 kgf/cm、7.3.10）"),
            ["key_joint=monolithic"] = ("與底版整體澆置（μ = 1.4，混凝土規範表 22.9.4.2）", "Cast monolithically with base slab (μ = 1.4, concrete code Table 22.9.4.2)", "底版と一体打設（μ = 1.4、コンクリート規範 表 22.9.4.2）"),
            ["key_joint=roughened"] = ("先澆止滑榫，接合面粗糙處理約 0.6 cm（μ = 1.0）", "Shear key cast first, interface roughened to about 0.6 cm (μ = 1.0)", "突起を先に打設、打継面を約 0.6 cm 粗面処理（μ = 1.0）"),
            ["key_joint=unroughened"] = ("接合面未粗糙處理（μ = 0.6）", "Interface not roughened (μ = 0.6)", "打継面の粗面処理なし（μ = 0.6）"),
            ["key_design_load=passive"] = ("榫前緣面之被動土壓（未折減）× 1.6", "Passive earth pressure on key front face (unreduced) × 1.6", "突起前面の受働土圧（低減なし）× 1.6"),
            ["key_design_load=block"] = ("榫前土塊可傳遞之最大水平力（偏安全之上限）", "Maximum horizontal force transferable by soil block in front of key (conservative upper bound)", "突起前面の土塊が伝達できる最大水平力（安全側の上限）"),
            ["type=open"] = ("自由流出", "Free outflow", "自由流出"),
            ["type=stage"] = ("定水位", "Fixed stage", "一定水位"),
            ["type=normal_depth"] = ("正常水深", "Normal depth", "等流水深"),
            ["type=known_wsel"] = ("已知水位", "Known water surface elevation", "既知水位"),
            ["type=critical_depth"] = ("臨界水深", "Critical depth", "限界水深"),
            ["type=orifice"] = ("孔口", "Orifice", "オリフィス"),
            ["type=weir"] = ("堰", "Weir", "堰"),
            ["type=free"] = ("自由出流", "Free discharge", "自由放流"),
            ["type=constant"] = ("定水位", "Fixed stage", "一定水位"),
            ["type=series"] = ("水位歷線", "Stage hydrograph", "水位ハイドログラフ"),
            ["type=concrete"] = ("混凝土", "Concrete", "コンクリート"),
            ["type=reinforced_concrete"] = ("鋼筋混凝土", "Reinforced concrete", "鉄筋コンクリート"),
            ["type=material"] = ("其他材料", "Other material", "その他の材料"),
            ["type=tangent"] = ("切線深度範圍", "Tangent depth range", "接線深さの範囲"),
            ["type=through_point"] = ("通過指定點", "Through a specified point", "指定点を通過"),
            ["type=range"] = ("半徑範圍", "Radius range", "半径の範囲"),
            ["type=overland"] = ("漫地流", "Overland flow", "地表流"),
            ["type=side_ditch"] = ("側溝", "Side ditch", "側溝"),
            ["grate=p_bar_50"] = ("P-50 平行柵", "P-50 parallel bar grate", "P-50 平行バーグレーチング"),
            ["grate=p_bar_50x100"] = ("P-50×100 平行柵", "P-50×100 parallel bar grate", "P-50×100 平行バーグレーチング"),
            ["grate=p_bar_30"] = ("P-30 平行柵", "P-30 parallel bar grate", "P-30 平行バーグレーチング"),
            ["grate=curved_vane"] = ("彎葉柵", "Curved vane grate", "曲線羽根型グレーチング"),
            ["grate=tilt_bar_45"] = ("45° 傾斜柵", "45° tilt bar grate", "45° 傾斜バーグレーチング"),
            ["grate=tilt_bar_30"] = ("30° 傾斜柵", "30° tilt bar grate", "30° 傾斜バーグレーチング"),
            ["grate=reticuline"] = ("網狀柵", "Reticuline grate", "網目状グレーチング"),
            ["grate=generic"] = ("自訂柵（需開孔率、濺越流速）", "Custom grate (requires open area ratio and splash-over velocity)", "カスタムグレーチング（開孔率と跳越し流速が必要）"),
            ["throat=horizontal"] = ("水平喉口", "Horizontal throat", "水平スロート"),
            ["throat=inclined"] = ("傾斜喉口", "Inclined throat", "傾斜スロート"),
            ["throat=vertical"] = ("垂直喉口", "Vertical throat", "鉛直スロート"),
            ["placement=on_sag"] = ("窪地（依水深）", "Sag (by depth)", "凹部（水深による）"),
            ["placement=on_grade"] = ("縱坡（依趨近流量）", "On grade (by approach flow)", "縦断勾配部（接近流量による）"),
            ["placement=auto"] = ("依 DEM 坡度判定（≥ 0.5% 為縱坡）", "Determined by DEM slope (≥ 0.5% is on grade)", "DEM 勾配で判定（≥ 0.5% は縦断勾配部）"),
            ["kind=junction"] = ("人孔", "Manhole", "マンホール"),
            ["kind=outfall"] = ("自由出水口", "Free outfall", "自由放流口"),
            ["kind=outfall_stage"] = ("定水位出水口（需 stage）", "Fixed-stage outfall (requires stage)", "一定水位放流口（stage が必要）"),
            ["kind=surface"] = ("地表節點", "Surface node", "地表ノード"),
            ["kind=storage"] = ("蓄水池（需 storage 蓄水曲線）", "Storage unit (requires storage curve)", "貯留槽（storage 貯留曲線が必要）"),
            ["kind=transverse"] = ("橫向堰", "Transverse weir", "正面越流堰"),
            ["kind=sideflow"] = ("側流堰", "Side-flow weir", "横越流堰"),
            ["kind=v_notch"] = ("V 形堰", "V-notch weir", "三角堰"),
            ["kind=trapezoidal"] = ("梯形堰", "Trapezoidal weir", "台形堰"),
            ["shape=circular"] = ("圓形", "Circular", "円形"),
            ["shape=box"] = ("箱涵", "Box culvert", "ボックスカルバート"),
            ["shape=ditch"] = ("矩形明溝", "Rectangular open ditch", "矩形開水路"),
            ["shape=trapezoid"] = ("梯形溝", "Trapezoidal ditch", "台形水路"),
            ["shape=rect"] = ("矩形", "Rectangular", "矩形"),
            ["shape=rectangular"] = ("矩形", "Rectangular", "矩形"),
            ["shape=trapezoidal"] = ("梯形", "Trapezoidal", "台形"),
            ["shape=irregular"] = ("不規則（斷面點）", "Irregular (section points)", "不規則（断面点）"),
            ["shape=functional"] = ("函數式 A = a·d^b + c", "Functional A = a·d^b + c", "関数式 A = a·d^b + c"),
            ["shape=tabular"] = ("表列", "Tabular", "表形式"),
            ["shape=cylindrical"] = ("橢圓柱", "Elliptical cylinder", "楕円柱"),
            ["shape=conical"] = ("橢圓錐台", "Elliptical frustum", "楕円錐台"),
            ["shape=paraboloid"] = ("拋物面", "Paraboloid", "放物面"),
            ["shape=pyramidal"] = ("角錐台", "Pyramidal frustum", "角錐台"),
            ["orientation=side"] = ("側孔", "Side orifice", "側面オリフィス"),
            ["orientation=bottom"] = ("底孔", "Bottom orifice", "底面オリフィス"),
            ["curve_type=type1"] = ("Type 1：濕井蓄水量 → 流量（階梯）", "Type 1: wet well volume → flow (stepwise)", "Type 1：湿井貯留量 → 流量（階段状）"),
            ["curve_type=type2"] = ("Type 2：進口水深 → 流量（階梯）", "Type 2: inlet depth → flow (stepwise)", "Type 2：流入側水深 → 流量（階段状）"),
            ["curve_type=type3"] = ("Type 3：揚程 → 流量", "Type 3: head → flow", "Type 3：揚程 → 流量"),
            ["curve_type=type4"] = ("Type 4：進口水深 → 流量", "Type 4: inlet depth → flow", "Type 4：流入側水深 → 流量"),
            ["curve_type=type5"] = ("Type 5：變轉速", "Type 5: variable speed", "Type 5：可変速"),
            ["curve_type=ideal"] = ("理想抽水機", "Ideal pump", "理想ポンプ"),
            ["foundation=壓實砂石混合物或卵石"] = ("壓實砂石混合物或卵石", "Compacted sand-gravel mixture or cobbles", "締め固めた砂礫混合物または玉石"),
            ["foundation=壓實細砂"] = ("壓實細砂", "Compacted fine sand", "締め固めた細砂"),
            ["foundation=強硬頁岩"] = ("強硬頁岩", "Hard shale", "堅硬な頁岩"),
            ["foundation=普通粘土"] = ("普通粘土", "Ordinary clay", "普通の粘土"),
            ["foundation=硬岩"] = ("硬岩", "Hard rock", "硬岩"),
            ["foundation=硬粘土"] = ("硬粘土", "Stiff clay", "硬い粘土"),
            ["foundation=軟粘土"] = ("軟粘土", "Soft clay", "軟らかい粘土"),
            ["foundation=鬆砂石混合物或卵石"] = ("鬆砂石混合物或卵石", "Loose sand-gravel mixture or cobbles", "緩い砂礫混合物または玉石"),
            ["foundation=鬆粗砂"] = ("鬆粗砂", "Loose coarse sand", "緩い粗砂"),
            ["foundation=鬆細砂"] = ("鬆細砂", "Loose fine sand", "緩い細砂"),
            ["friction_soil=乾砂"] = ("乾砂", "Dry sand", "乾燥砂"),
            ["friction_soil=卵石及粗砂"] = ("卵石及粗砂", "Cobbles and coarse sand", "玉石および粗砂"),
            ["friction_soil=堅固岩盤"] = ("堅固岩盤", "Sound bedrock", "堅固な岩盤"),
            ["friction_soil=砂與粘土混合物"] = ("砂與粘土混合物", "Sand-clay mixture", "砂と粘土の混合物"),
            ["friction_soil=粘土"] = ("粘土", "Clay", "粘土"),
            ["friction_soil=被圍濕細砂"] = ("被圍濕細砂", "Confined wet fine sand", "拘束された湿潤細砂"),
            ["hatch=aggregate"] = ("aggregate：碎石級配料（圖例 0221060）（點＋小三角形）", "aggregate: graded crushed stone (legend 0221060) (dots + small triangles)", "aggregate：粒度調整砕石（凡例 0221060）（点＋小三角形）"),
            ["hatch=andesite"] = ("andesite：安山岩／火成岩（本程式自訂）（V 字紋（製圖標準圖例未列，本程式自訂））", "andesite: andesite/igneous rock (program-defined) (V pattern (not in drafting standard legend; program-defined))", "andesite：安山岩／火成岩（本プログラム独自）（V 字模様（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=backfill"] = ("backfill：構造物回填（圖例 0221010）（細點＋成組短斜線）", "backfill: structure backfill (legend 0221010) (fine dots + grouped short diagonal lines)", "backfill：構造物埋戻し（凡例 0221010）（細点＋組になった短い斜線）"),
            ["hatch=clay"] = ("clay：黏土（本程式自訂）（水平短虛線（製圖標準圖例未列黏土剖面填充，本程式自訂））", "clay: clay (program-defined) (short horizontal dashes (drafting standard legend has no clay section fill; program-defined))", "clay：粘土（本プログラム独自）（水平の短い破線（製図基準の凡例に粘土の断面ハッチングなし、本プログラム独自））"),
            ["hatch=cobble_masonry"] = ("cobble_masonry：漿砌卵石（圖例 0221040）（卵石輪廓（手冊 0221040 標「平面圖用」；立面圖用另列 0220040 帶狀符號，不適用面填充））", "cobble_masonry: mortared cobble masonry (legend 0221040) (cobble outlines (handbook 0221040 is marked “for plan view”; elevation views use the separate band symbol 0220040, not applicable to area fill))", "cobble_masonry：玉石練積み（凡例 0221040）（玉石の輪郭（手引きの 0221040 は「平面図用」と表記；立面図用は別掲の帯状記号 0220040 で、面ハッチングには適用不可））"),
            ["hatch=colluvium"] = ("colluvium：崩積層（本程式自訂）（角礫三角形與細點混雜（製圖標準圖例未列，本程式自訂））", "colluvium: colluvium (program-defined) (angular gravel triangles mixed with fine dots (not in drafting standard legend; program-defined))", "colluvium：崖錐堆積物（本プログラム独自）（角礫の三角形と細点の混在（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=concrete"] = ("concrete：混凝土（圖例 0320010）（細點＋小卵形骨材）", "concrete: concrete (legend 0320010) (fine dots + small oval aggregate)", "concrete：コンクリート（凡例 0320010）（細点＋小さな卵形の骨材）"),
            ["hatch=fill"] = ("fill：填土（圖例 0220010）（單向斜線）", "fill: fill (legend 0220010) (single-direction diagonal lines)", "fill：盛土（凡例 0220010）（一方向の斜線）"),
            ["hatch=gabion"] = ("gabion：蛇籠／石籠（本程式自訂）（菱形網格內含卵石圈（手冊「蛇籠」0119110 為地形圖文字符號「(H)」，非剖面圖例）（製圖標準圖例未列，本程式自訂））", "gabion: gabion/stone cage (program-defined) (diamond mesh with cobble circles (handbook “gabion” 0119110 is a topographic map text symbol “(H)”, not a section legend) (not in drafting standard legend; program-defined))", "gabion：ふとんかご／石かご（本プログラム独自）（菱形網目の中に玉石の円（手引きの「蛇籠」0119110 は地形図の文字記号「(H)」で、断面凡例ではない）（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=geogrid"] = ("geogrid：加勁格網層（本程式自訂）（水平加勁帶與節點菱形（製圖標準圖例未列，本程式自訂））", "geogrid: geogrid reinforcement layer (program-defined) (horizontal reinforcement bands with node diamonds (not in drafting standard legend; program-defined))", "geogrid：ジオグリッド補強層（本プログラム独自）（水平の補強帯と節点の菱形（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=geomembrane"] = ("geomembrane：不透水膜（HDPE 膜／皂土毯）（本程式自訂）（粗水平線夾細虛線（製圖標準圖例未列，本程式自訂））", "geomembrane: impermeable liner (HDPE membrane/bentonite blanket) (program-defined) (fine dashes between thick horizontal lines (not in drafting standard legend; program-defined))", "geomembrane：遮水シート（HDPE シート／ベントナイトマット）（本プログラム独自）（太い水平線で細い破線を挟む（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=granite"] = ("granite：花崗岩（本程式自訂）（小十字紋（手冊 021 地質無花崗岩；04 篇石材「花崗石」0420060 為建材圖例，不適用地質剖面）（製圖標準圖例未列，本程式自訂））", "granite: granite (program-defined) (small cross pattern (handbook 021 geology has no granite; Part 04 stone “granite” 0420060 is a building material legend, not applicable to geologic sections) (not in drafting standard legend; program-defined))", "granite：花崗岩（本プログラム独自）（小さな十字模様（手引き 021 地質に花崗岩なし；04 編石材の「花崗石」0420060 は建材の凡例で、地質断面には適用不可）（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=laterite"] = ("laterite：紅土礫石層（本程式自訂）（圓礫與水平短線（製圖標準圖例未列，本程式自訂））", "laterite: laterite gravel layer (program-defined) (rounded gravel with short horizontal lines (not in drafting standard legend; program-defined))", "laterite：ラテライト礫層（本プログラム独自）（円礫と水平の短線（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=limestone"] = ("limestone：石灰岩（圖例 0212110）（磚砌紋（水平線＋交錯短豎線；手冊 14-30））", "limestone: limestone (legend 0212110) (brick pattern (horizontal lines + staggered short vertical lines; handbook 14-30))", "limestone：石灰岩（凡例 0212110）（れんが積み模様（水平線＋互い違いの短い縦線；手引き 14-30））"),
            ["hatch=peat"] = ("peat：有機質土／泥炭（本程式自訂）（交叉短根紋（手冊 0210410 為「水」，無泥炭圖例）（製圖標準圖例未列，本程式自訂））", "peat: organic soil/peat (program-defined) (crossed short root marks (handbook 0210410 is “water”; no peat legend) (not in drafting standard legend; program-defined))", "peat：有機質土／泥炭（本プログラム独自）（交差する短い根の模様（手引きの 0210410 は「水」で、泥炭の凡例なし）（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=permeable_paver"] = ("permeable_paver：透水鋪面磚（本程式自訂）（上層磚縫與下層碎石點（製圖標準圖例未列，本程式自訂））", "permeable_paver: permeable paver (program-defined) (paver joints in upper layer and crushed stone dots below (not in drafting standard legend; program-defined))", "permeable_paver：透水性舗装ブロック（本プログラム独自）（上層のブロック目地と下層の砕石の点（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=rock"] = ("rock：岩盤（圖例 0210010）（三角形與短豎線交替）", "rock: bedrock (legend 0210010) (alternating triangles and short vertical lines)", "rock：岩盤（凡例 0210010）（三角形と短い縦線の交互配置）"),
            ["hatch=sand"] = ("sand：砂（圖例 0210310）（細點）", "sand: sand (legend 0210310) (fine dots)", "sand：砂（凡例 0210310）（細点）"),
            ["hatch=sand_gravel"] = ("sand_gravel：砂礫（圖例 0210210）（點＋小圓）", "sand_gravel: sand and gravel (legend 0210210) (dots + small circles)", "sand_gravel：砂礫（凡例 0210210）（点＋小円）"),
            ["hatch=sand_shale"] = ("sand_shale：砂頁岩互層（本程式自訂）（砂點層與水平短線交替（製圖標準圖例未列，本程式自訂））", "sand_shale: interbedded sandstone and shale (program-defined) (alternating sand-dot layers and short horizontal lines (not in drafting standard legend; program-defined))", "sand_shale：砂岩頁岩互層（本プログラム独自）（砂の点の層と水平の短線の交互（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=sandstone"] = ("sandstone：砂岩（圖例 0212030）（疏點（手冊 14-29））", "sandstone: sandstone (legend 0212030) (sparse dots (handbook 14-29))", "sandstone：砂岩（凡例 0212030）（まばらな点（手引き 14-29））"),
            ["hatch=shale"] = ("shale：頁岩／泥岩（本程式自訂）（密集水平短斷線層理（製圖標準圖例未列，本程式自訂））", "shale: shale/mudstone (program-defined) (dense short horizontal broken-line bedding (not in drafting standard legend; program-defined))", "shale：頁岩／泥岩（本プログラム独自）（密な水平短破線による層理（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=silt"] = ("silt：粉土／坋土（本程式自訂）（細點與水平短虛線交替（手冊僅有柱狀圖用之 USCS「砂質沉泥(ML)」0211090、「沉泥(MH)」0211120，非一般剖面圖例）（製圖標準圖例未列，本程式自訂））", "silt: silt (program-defined) (alternating fine dots and short horizontal dashes (handbook only has USCS “sandy silt (ML)” 0211090 and “silt (MH)” 0211120 for boring logs, not general section legends) (not in drafting standard legend; program-defined))", "silt：シルト（本プログラム独自）（細点と水平の短い破線の交互（手引きにはボーリング柱状図用の USCS「砂質シルト(ML)」0211090、「シルト(MH)」0211120 しかなく、一般の断面凡例ではない）（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=slate"] = ("slate：板岩／片岩（本程式自訂）（傾斜葉理線（製圖標準圖例未列，本程式自訂））", "slate: slate/schist (program-defined) (inclined foliation lines (not in drafting standard legend; program-defined))", "slate：粘板岩／片岩（本プログラム独自）（傾斜した葉理線（製図基準の凡例に未掲載、本プログラム独自））"),
            ["hatch=soil"] = ("soil：土壤（圖例 0210110）（交錯方向之短斜線組）", "soil: soil (legend 0210110) (groups of short diagonal lines in alternating directions)", "soil：土壌（凡例 0210110）（向きを交互に変えた短い斜線の組）"),
            ["key=geotech.excavation.boiling_a"] = ("擋土式開挖砂湧安全係數（式 8.8-3）（法規 1.5，建築物基礎構造設計規範（112 年版）8.8.3）", "Retained excavation sand boiling FS (Eq. 8.8-3) (regulatory 1.5, Building Foundation Design Code (建築物基礎構造設計規範) (ROC 112 / 2023 edition), Sec. 8.8.3)", "土留め掘削のボイリング安全率（式 8.8-3）（法令値 1.5、『建築物基礎構造設計規範』（民国 112 年版）8.8.3）"),
            ["key=geotech.excavation.boiling_b"] = ("擋土式開挖砂湧安全係數（式 8.8-4）（法規 2，建築物基礎構造設計規範（112 年版）8.8.3）", "Retained excavation sand boiling FS (Eq. 8.8-4) (regulatory 2, Building Foundation Design Code (建築物基礎構造設計規範) (ROC 112 / 2023 edition), Sec. 8.8.3)", "土留め掘削のボイリング安全率（式 8.8-4）（法令値 2、『建築物基礎構造設計規範』（民国 112 年版）8.8.3）"),
            ["key=geotech.excavation.heave"] = ("擋土式開挖底面隆起安全係數（法規 1.2，建築物基礎構造設計規範（112 年版）8.8.2）", "Retained excavation basal heave FS (regulatory 1.2, Building Foundation Design Code (建築物基礎構造設計規範) (ROC 112 / 2023 edition), Sec. 8.8.2)", "土留め掘削のヒービング安全率（法令値 1.2、『建築物基礎構造設計規範』（民国 112 年版）8.8.2）"),
            ["key=geotech.excavation.penetration"] = ("擋土式開挖側向壓力平衡安全係數 Fs（法規 1.2，建築物基礎構造設計規範（112 年版）8.8.1）", "Retained excavation lateral pressure balance factor of safety Fs (regulatory 1.2, Building Foundation Design Code (建築物基礎構造設計規範) (ROC 112 / 2023 edition), Sec. 8.8.1)", "土留め掘削の側圧つり合い安全率 Fs（法令値 1.2、『建築物基礎構造設計規範』（民国 112 年版）8.8.1）"),
            ["key=geotech.excavation.uplift"] = ("擋土式開挖上舉安全係數（法規 1.2，建築物基礎構造設計規範（112 年版）8.8.4）", "Retained excavation uplift FS (regulatory 1.2, Building Foundation Design Code (建築物基礎構造設計規範) (ROC 112 / 2023 edition), Sec. 8.8.4)", "土留め掘削の盤ぶくれ安全率（法令値 1.2、『建築物基礎構造設計規範』（民国 112 年版）8.8.4）"),
            ["key=outflow.detention_fs"] = ("滯洪體積安全係數（法規 1.2，出流管制計畫書與規劃書檢核基準第十三點）", "Detention volume FS (regulatory 1.2, Review Criteria for Runoff Control Plans and Planning Reports (出流管制計畫書與規劃書檢核基準), Point 13)", "洪水調節容量の安全率（法令値 1.2、『出流管制計畫書與規劃書檢核基準』第十三点）"),
            ["key=swc.slope.permanent.normal"] = ("邊坡最小安全係數（永久性、平時）（法規 1.5，水土保持技術規範第 73 條）", "Minimum slope FS (permanent, normal) (regulatory 1.5, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 73)", "斜面の最小安全率（永久、常時）（法令値 1.5、『水土保持技術規範』第 73 条）"),
            ["key=swc.slope.permanent.seismic"] = ("邊坡最小安全係數（永久性、地震）（法規 1.1，水土保持技術規範第 73 條）", "Minimum slope FS (permanent, seismic) (regulatory 1.1, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 73)", "斜面の最小安全率（永久、地震時）（法令値 1.1、『水土保持技術規範』第 73 条）"),
            ["key=swc.slope.permanent.storm"] = ("邊坡最小安全係數（永久性、暴雨）（法規 1.2，水土保持技術規範第 73 條）", "Minimum slope FS (permanent, storm) (regulatory 1.2, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 73)", "斜面の最小安全率（永久、豪雨時）（法令値 1.2、『水土保持技術規範』第 73 条）"),
            ["key=swc.slope.temporary.normal"] = ("邊坡最小安全係數（臨時性、平時）（法規 1.2，水土保持技術規範第 73 條）", "Minimum slope FS (temporary, normal) (regulatory 1.2, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 73)", "斜面の最小安全率（仮設、常時）（法令値 1.2、『水土保持技術規範』第 73 条）"),
            ["key=swc.slope.temporary.seismic"] = ("邊坡最小安全係數（臨時性、地震）（法規 1，水土保持技術規範第 73 條）", "Minimum slope FS (temporary, seismic) (regulatory 1, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 73)", "斜面の最小安全率（仮設、地震時）（法令値 1、『水土保持技術規範』第 73 条）"),
            ["key=swc.slope.temporary.storm"] = ("邊坡最小安全係數（臨時性、暴雨）（法規 1.1，水土保持技術規範第 73 條）", "Minimum slope FS (temporary, storm) (regulatory 1.1, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 73)", "斜面の最小安全率（仮設、豪雨時）（法令値 1.1、『水土保持技術規範』第 73 条）"),
            ["key=swc.wall.bearing"] = ("擋土牆基礎承載安全係數 qu/qmax（法規 3，水土保持技術規範第 120 條）", "Retaining wall foundation bearing FS qu/qmax (regulatory 3, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 120)", "擁壁基礎の支持力安全率 qu/qmax（法令値 3、『水土保持技術規範』第 120 条）"),
            ["key=swc.wall.overturning.normal"] = ("擋土牆傾倒安全係數（常時）（法規 2，水土保持技術規範第 120 條）", "Retaining wall overturning FS (normal) (regulatory 2, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 120)", "擁壁の転倒安全率（常時）（法令値 2、『水土保持技術規範』第 120 条）"),
            ["key=swc.wall.overturning.seismic"] = ("擋土牆傾倒安全係數（地震）（法規 1.5，水土保持技術規範第 120 條）", "Retaining wall overturning FS (seismic) (regulatory 1.5, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 120)", "擁壁の転倒安全率（地震時）（法令値 1.5、『水土保持技術規範』第 120 条）"),
            ["key=swc.wall.sliding.normal"] = ("擋土牆滑動安全係數（常時）（法規 1.5，水土保持技術規範第 120 條）", "Retaining wall sliding FS (normal) (regulatory 1.5, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 120)", "擁壁の滑動安全率（常時）（法令値 1.5、『水土保持技術規範』第 120 条）"),
            ["key=swc.wall.sliding.seismic"] = ("擋土牆滑動安全係數（地震）（法規 1.2，水土保持技術規範第 120 條）", "Retaining wall sliding FS (seismic) (regulatory 1.2, Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 120)", "擁壁の滑動安全率（地震時）（法令値 1.2、『水土保持技術規範』第 120 条）"),
            ["material=場鑄混凝土樁"] = ("場鑄混凝土樁", "Cast-in-place concrete pile", "場所打ちコンクリート杭"),
            ["material=底部封閉式鋼管樁"] = ("底部封閉式鋼管樁", "Closed-end steel pipe pile", "先端閉塞鋼管杭"),
            ["material=擴座基樁"] = ("擴座基樁", "Belled pile (enlarged base)", "拡底杭"),
            ["material=木樁"] = ("木樁", "Timber pile", "木杭"),
            ["material=鋼樁"] = ("鋼樁", "Steel pile", "鋼杭"),
            ["material=預鑄混凝土樁"] = ("預鑄混凝土樁", "Precast concrete pile", "既製コンクリート杭"),
            ["wall_type=diaphragm_wall"] = ("diaphragm_wall：連續壁", "diaphragm_wall: Diaphragm wall", "diaphragm_wall：地中連続壁"),
            ["wall_type=soldier_piles"] = ("soldier_piles：排樁（圓柱樁列）", "soldier_piles: Soldier pile wall (row of bored piles)", "soldier_piles：柱列杭（円形杭の列）"),
            ["quantity=elevation"] = ("elevation：高程 EL. (m)", "elevation: Elevation EL. (m)", "elevation：標高 EL. (m)"),
            ["quantity=strut_dc"] = ("strut_dc：內撐需求／容許比 D/C", "strut_dc: Strut demand/capacity ratio D/C", "strut_dc：切梁の要求／許容比 D/C"),
            ["quantity=slope_fs"] = ("slope_fs：邊坡安全係數 FS", "slope_fs: Slope safety factor FS", "slope_fs：斜面の安全率 FS"),
            ["quantity=flood_depth"] = ("flood_depth：最大淹水深度 h (m)", "flood_depth: Maximum flood depth h (m)", "flood_depth：最大浸水深 h (m)"),
            ["quantity=cut_fill"] = ("cut_fill：挖填高差 ΔZ (m)", "cut_fill: Cut/fill difference ΔZ (m)", "cut_fill：切盛高低差 ΔZ (m)"),
            ["quantity=angular_distortion"] = ("angular_distortion：鄰房角變量 β", "angular_distortion: Angular distortion of adjacent buildings β", "angular_distortion：近接建物の角変形 β"),
            ["quantity=inclinometer"] = ("inclinometer：傾度管側移 δh (mm)", "inclinometer: Inclinometer lateral displacement δh (mm)", "inclinometer：傾斜計の水平変位 δh (mm)"),
            ["direction=x"] = ("x：沿 x 向之構面（位於第 line 條 y 軸線）", "x: Frame plane along x (on y grid line no. line)", "x：x 方向の構面（line 番目の y 通り上）"),
            ["direction=y"] = ("y：沿 y 向之構面（位於第 line 條 x 軸線）", "y: Frame plane along y (on x grid line no. line)", "y：y 方向の構面（line 番目の x 通り上）"),
            ["pattern=x"] = ("x：X 型（交叉兩支）", "x: X bracing (two crossing members)", "x：X 形（交差する 2 本）"),
            ["pattern=single"] = ("single：單斜", "single: Single diagonal", "single：片斜材"),
            ["kind=office_containers"] = ("office_containers：工務所貨櫃屋（兩列並排、逐層疊放）", "office_containers: Site office containers (two rows, stacked by storey)", "office_containers：現場事務所コンテナ（2 列並び・段積み）"),
            ["kind=excavator"] = ("excavator：施工機具（挖土機）", "excavator: Construction plant (excavator)", "excavator：施工機械（バックホウ）"),
            ["end=minus_u"] = ("minus_u：池體長邊方向（u）之負向端", "minus_u: Negative end along the pond's long axis (u)", "minus_u：池の長辺方向（u）の負側端"),
            ["end=plus_u"] = ("plus_u：池體長邊方向（u）之正向端", "plus_u: Positive end along the pond's long axis (u)", "plus_u：池の長辺方向（u）の正側端"),
            ["end=minus_v"] = ("minus_v：池體短邊方向（v）之負向側（入流端不可用）", "minus_v: Negative side along the pond's short axis (v) (not allowed as the inlet end)", "minus_v：池の短辺方向（v）の負側（流入端には使用不可）"),
            ["end=plus_v"] = ("plus_v：池體短邊方向（v）之正向側（入流端不可用）", "plus_v: Positive side along the pond's short axis (v) (not allowed as the inlet end)", "plus_v：池の短辺方向（v）の正側（流入端には使用不可）"),
            ["side=minus_u"] = ("minus_u：池體長邊方向（u）之負向端", "minus_u: Negative end along the pond's long axis (u)", "minus_u：池の長辺方向（u）の負側端"),
            ["side=plus_u"] = ("plus_u：池體長邊方向（u）之正向端", "plus_u: Positive end along the pond's long axis (u)", "plus_u：池の長辺方向（u）の正側端"),
            ["side=minus_v"] = ("minus_v：池體短邊方向（v）之負向側", "minus_v: Negative side along the pond's short axis (v)", "minus_v：池の短辺方向（v）の負側"),
            ["side=plus_v"] = ("plus_v：池體短邊方向（v）之正向側", "plus_v: Positive side along the pond's short axis (v)", "plus_v：池の短辺方向（v）の正側"),
            ["bar_shape=rectangular"] = ("rectangular：矩形（Kirschmer β = 2.42）", "rectangular: Rectangular (Kirschmer β = 2.42)", "rectangular：矩形（Kirschmer β = 2.42）"),
            ["bar_shape=rounded_both"] = ("rounded_both：兩端圓弧之長條（Kirschmer β = 1.67）", "rounded_both: Bar rounded at both ends (Kirschmer β = 1.67)", "rounded_both：両端が円弧の長方形（Kirschmer β = 1.67）"),
            ["bar_shape=rounded_one"] = ("rounded_one：一端圓弧、一端方角（Kirschmer β = 1.83）", "rounded_one: Bar rounded at one end, square at the other (Kirschmer β = 1.83)", "rounded_one：片端が円弧・片端が角（Kirschmer β = 1.83）"),
            ["bar_shape=circular"] = ("circular：圓形（Kirschmer β = 1.79）", "circular: Circular (Kirschmer β = 1.79)", "circular：円形（Kirschmer β = 1.79）"),
            ["cleaning=manual"] = ("manual：人工清理（傾角 45～60°，計入垃圾附著）", "manual: Manual cleaning (inclination 45-60°, debris adhesion included)", "manual：人力除塵（傾斜角 45～60°、ごみ付着を考慮）"),
            ["cleaning=mechanical"] = ("mechanical：機械清理（傾角 70～90°，計入垃圾附著）", "mechanical: Mechanical cleaning (inclination 70-90°, debris adhesion included)", "mechanical：機械除塵（傾斜角 70～90°、ごみ付着を考慮）"),
            ["cleaning=continuous"] = ("continuous：除塵裝置常時連續運轉（傾角 70～90°，垃圾附著可忽略）", "continuous: Continuously running screen cleaner (inclination 70-90°, debris adhesion negligible)", "continuous：除塵機の常時連続運転（傾斜角 70～90°、ごみ付着は無視）"),
        };
}
