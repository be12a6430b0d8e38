/*
 * Runs static gate checks on the generated 3D engine sources and on exported HTML reports. Each
 * check returns a pass flag with a report string, or a list of hits. The shader check tests for
 * fixed substrings in the fragment shader and the engine script, and compares call-site counts
 * against the baseline constants. The HTML checks share ReadPayload, which parses the JSON
 * envelope from the hygeo-data script element. The ortho, visible-text, HUD-key and honesty checks
 * combine fields from that envelope with regex scans of the markup. No state is kept between
 * calls, and each caller disposes the parsed envelope itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace HydroStudio;

/// <summary>
/// 3D 渲染引擎與 HTML 匯出之驗證閘門：著色器與引擎接線、內嵌正射、語系外洩與匯出內容檢查。
/// </summary>
internal static class Engine3dGateChecks
{
    /// <summary>修改前的基線：8 支程式 / 13 次 bindFramebuffer。</summary>
    public const int BaselineProgramCount = 8;
    /// <summary>
    /// CheckShaders compares both baselines for exact equality. Adding or removing any compileProg
    /// or gl.bindFramebuffer call site in the engine script fails the gate until these constants
    /// change.
    /// </summary>
    public const int BaselineBindFramebufferCount = 13;

    /// <summary>
    /// For Japanese text, any one of these characters counts as a leak. Only the first such
    /// character, found by IndexOfAny, is reported.
    /// </summary>
    public const string TraditionalOnlyChars =
        "與這們區圖戰臺灣繪圍雙點歸處應據對關實寫發變擊擴數樣滯顯隱邊說讀轉鄰隨壓廣齒鐵縣樂營會來從價傳兩內單參嚴圓壞學寬專屬帶廳彈徑惡戲擇攝斷晝條權歐歲殘氣淺溫滿澤濕燈獨畫當盡稱穩經綠總續聲聽腦舊號裝覺觀觸譯讓豐賣踐輕遲鄉醫釋錄閱險雜靜顏餘驅驗體髮黃齊檢證劃檔";
    /// <summary>
    /// Each word is searched separately with ordinal matching. Every word found adds its own hit,
    /// located at its first occurrence.
    /// </summary>
    public static readonly string[] TraditionalOnlyWords =
        ["軟體", "資料庫", "檔案", "預設", "介面", "網路", "程式", "螢幕", "滑鼠", "訊息", "視窗", "影片"];

    /// <summary>計算子字串（不重疊）出現次數。</summary>
    public static int Count(string s, string sub)
    {
        int n = 0, at = 0;
        // The search resumes after the end of each match, so matches never overlap. Count("aaaa",
        // "aa") finds index 0, jumps to 2, finds it again, fails from 4 and returns 2.
        while ((at = s.IndexOf(sub, at, StringComparison.Ordinal)) >= 0)
        {
            n++;
            at += sub.Length;
        }
        return n;
    }

    /// <summary>A 類 — 主片段著色器須含之特性；B 類 — 引擎 JS 接線、程式數與 bindFramebuffer 數、核心大小。</summary>
    public static (bool ok, string report) CheckShaders(string mainFrag, string engineJs, int coreBytes)
    {
        // Each unmet requirement appends its label here. The check passes only if the list stays
        // empty, and the labels become the failure report.
        var miss = new List<string>();
        void Need(bool cond, string what) { if (!cond) miss.Add(what); }

        // A 類：著色器內容
        Need(mainFrag.Contains("uniform float uOriginZ;", StringComparison.Ordinal)
             && mainFrag.Contains("vRawPos.z + uOriginZ", StringComparison.Ordinal), "uOriginZ 真實高程");
        // Every requirement is a plain ordinal substring test, so any change in spacing or naming
        // in the shader source changes the result.
        Need(mainFrag.Contains("uniform vec2 uContour;", StringComparison.Ordinal)
             && mainFrag.Contains("fwidth(q)", StringComparison.Ordinal), "fwidth 抗鋸齒等高線");
        Need(mainFrag.Contains("contourLine(q, 1.0)", StringComparison.Ordinal)
             && mainFrag.Contains("contourLine(q / uContour.y, 2.0)", StringComparison.Ordinal), "首曲線（細）＋計曲線（粗）");
        Need(mainFrag.Contains("smoothstep(3.0, 7.0, 1.0 / fq)", StringComparison.Ordinal), "線距過密淡出");
        Need(mainFrag.Contains("uniform sampler2D uNormalDepthTex;", StringComparison.Ordinal)
             && mainFrag.Contains("float creaseEdge(", StringComparison.Ordinal)
             && mainFrag.Contains("uEdgeMode == 2", StringComparison.Ordinal), "G-Buffer 折角稜線三模式");
        Need(mainFrag.Contains("exp(-vec3(", StringComparison.Ordinal)
             && mainFrag.Contains("float foam", StringComparison.Ordinal)
             && mainFrag.Contains("texture(uNormalDepthTex, gl_FragCoord.xy / uViewport).w", StringComparison.Ordinal), "Beer-Lambert 水層厚度吸收與白沫");
        Need(mainFrag.Contains("uniform sampler2D uOrthoTex;", StringComparison.Ordinal)
             && mainFrag.Contains("uOrthoBounds", StringComparison.Ordinal)
             && mainFrag.Contains("uOrthoBlend", StringComparison.Ordinal), "正射取樣");

        // B 類：引擎 JS 接線
        foreach (var u in new[] { "'uOriginZ'", "'uContour'", "'uEdgeMode'", "'uNormalDepthTex'", "'uOrthoTex'", "'uOrthoBounds'", "'uOrthoBlend'" })
            Need(engineJs.Contains(u, StringComparison.Ordinal), "引擎設定 " + u);
        // Like the quoted uniform names above, which are searched as JS string literals, this
        // looks for an exact compact expression with no spaces.
        Need(engineJs.Contains("isPrepass?null:gpu.normDepthTex", StringComparison.Ordinal), "前置通道解除 G-Buffer 繫結（防回饋迴路）");
        Need(engineJs.Contains("gpu.orthoTex=null;if(st.orthoImg)", StringComparison.Ordinal)
             && engineJs.Contains("webglcontextrestored", StringComparison.Ordinal), "Context 重建重傳正射貼圖");

        // These count call-site text, not runtime calls. A call inside a loop counts once, and a
        // commented-out call still counts.
        int programs = Count(engineJs, "compileProg(gl,");
        int binds = Count(engineJs, "gl.bindFramebuffer(");
        bool p1 = programs == Engine3dGateChecks.BaselineProgramCount;
        Need(p1, $"著色器程式數 {programs}（須 {Engine3dGateChecks.BaselineProgramCount}）");
        bool p2 = binds == Engine3dGateChecks.BaselineBindFramebufferCount;
        Need(p2, $"bindFramebuffer 呼叫數 {binds}（須 {Engine3dGateChecks.BaselineBindFramebufferCount}）");
        // The core must be strictly below 81,920 bytes. The success report also states whether it
        // is below 78,000, but that does not affect the result.
        bool p3 = coreBytes < 81920;
        Need(p3, $"核心 {coreBytes:N0} bytes（須 < 81,920）");

        string report = miss.Count == 0
            ? $"等高線／稜線三模式／水深吸收／正射取樣皆在主通道；程式 {programs}、bindFramebuffer {binds} 與修改前相同；核心 {coreBytes:N0} bytes（硬門檻 81,920；目標 78,000：{(coreBytes < 78000 ? "達成" : "未達")}）"
            : "缺：" + string.Join("、", miss);
        return (miss.Count == 0, report);
    }

    /// <summary>取出 HTML 內之 JSON 信封（<c>&lt;\/</c> 反跳脫）。</summary>
    public static JsonDocument? ReadPayload(string html)
    {
        // The lazy group with Singleline ends at the first </script> after the opening tag, which
        // is why embedded JSON escapes its closing tags as <\/. The id, type, order and quoting of
        // the attributes must match exactly.
        var pMatch = Regex.Match(html, @"<script id=""hygeo-data"" type=""application/json"">(.*?)</script>", RegexOptions.Singleline);
        if (!pMatch.Success) return null;
        // Turning <\/ back into </ restores the JSON text. Malformed JSON returns null just like a
        // missing tag, and the caller owns and disposes the returned document.
        try { return JsonDocument.Parse(pMatch.Groups[1].Value.Replace("<\\/", "</", StringComparison.Ordinal)); }
        catch (JsonException) { return null; }
    }

    /// <summary>掃 HTML 中的「外部資源參照」（src=http、href=http、CSS url(http)、JS 網路呼叫）；合法為空。</summary>
    public static List<string> FindNetworkResourceRefs(string html)
    {
        var hits = new List<string>();
        foreach (Match m in Regex.Matches(html,
                     @"<(script|img|link|iframe|source|video|audio|embed)\b[^>]*\b(src|href)\s*=\s*""(https?:)?//[^""]*""",
                     RegexOptions.IgnoreCase))
            hits.Add(m.Value.Length > 120 ? m.Value[..120] : m.Value);
        // This catches CSS url( with an optional quote followed by an absolute or
        // protocol-relative address. Relative and data: URLs do not match.
        foreach (Match m in Regex.Matches(html, @"url\(\s*['""]?(https?:)?//", RegexOptions.IgnoreCase))
            hits.Add(m.Value);
        // Any call-like use of these names counts, case-insensitively, wherever it appears in the
        // HTML, including inline scripts and comments.
        foreach (Match m in Regex.Matches(html, @"\b(fetch|XMLHttpRequest|WebSocket|importScripts)\s*\(", RegexOptions.IgnoreCase))
            hits.Add(m.Value);
        return hits;
    }

    /// <summary>
    /// 內嵌正射疊貼之驗證：信封含 orthoDrape＝dataUri 合法 JPEG 未逾尺寸上限／bounds 換回世界座標與預期範圍誤差在容許內／
    /// 出處文字相符；不可內嵌（expectEmbedded=false）＝不含 orthoDrape、HTML 內無外部資源參照。
    /// </summary>
    public static (bool ok, string report) CheckHtmlOrtho(string html, bool expectEmbedded,
        (double Min, double Max, double Zmin, double Zmax)? expectBounds, string? expectAttribution, int maxJpegBytes)
    {
        // The envelope is parsed once and disposed when the method exits. The network scan runs on
        // the raw HTML in both modes.
        using var doc = ReadPayload(html);
        if (doc == null) return (false, "讀不到 HTML 內之 JSON 信封");
        var env = doc.RootElement;
        var netRefs = FindNetworkResourceRefs(html);
        if (!expectEmbedded)
        {
            // Passing requires both that orthoDrape is absent and that there are zero network
            // references. If both fail, the report names orthoDrape.
            bool clean = !env.TryGetProperty("orthoDrape", out _) && netRefs.Count == 0;
            return (clean, clean ? "不可內嵌之貼圖未寫入信封；無網路資源參照" : (env.TryGetProperty("orthoDrape", out _) ? "不可內嵌之貼圖卻寫入信封" : "含網路資源參照：" + string.Join(" ; ", netRefs)));
        }
        if (!env.TryGetProperty("orthoDrape", out var drape)) return (false, "信封無 orthoDrape");

        // A missing or null dataUri becomes an empty string, which the prefix test below rejects.
        string dataUri = drape.TryGetProperty("dataUri", out var du) ? du.GetString() ?? "" : "";
        if (!dataUri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
            return (false, "orthoDrape.dataUri 非 JPEG data URI");
        int jpegBytes;
        // The limit applies to the decoded byte count, not the Base64 length. Every 4 Base64
        // characters decode to at most 3 bytes, so 400,000 characters give about 300,000 bytes.
        try { var b64 = dataUri["data:image/jpeg;base64,".Length..]; jpegBytes = Convert.FromBase64String(b64).Length; }
        catch (FormatException) { return (false, "orthoDrape.dataUri 非合法 Base64"); }
        if (jpegBytes > maxJpegBytes)
            return (false, $"內嵌 JPEG {jpegBytes:N0} bytes 超過上限 {maxJpegBytes:N0}");

        // originX and originY must exist as numbers. GetProperty and GetDouble throw otherwise
        // instead of producing a failed result.
        double ox = env.GetProperty("originX").GetDouble(), oy = env.GetProperty("originY").GetDouble();
        var b = drape.GetProperty("bounds").EnumerateArray().Select(v => v.GetDouble()).ToArray();
        if (b.Length != 4) return (false, "orthoDrape.bounds 長度不為 4");
        if (expectBounds is { } eb)
        {
            // Bounds are stored relative to the envelope origin; adding originX or originY
            // restores world values. These are compared to eb.Min, eb.Zmin, eb.Max and eb.Zmax in
            // turn, and the error is the largest difference. For example, b[0]=12.5 with
            // originX=1000 gives 1012.5 against eb.Min.
            double bErr = new[] { Math.Abs(b[0] + ox - eb.Min), Math.Abs(b[1] + oy - eb.Zmin), Math.Abs(b[2] + ox - eb.Max), Math.Abs(b[3] + oy - eb.Zmax) }.Max();
            if (bErr > 0.006) return (false, $"orthoDrape.bounds 換回世界座標誤差 {bErr:F4} m");
        }
        string attrib = drape.TryGetProperty("attribution", out var at) ? at.GetString() ?? "" : "";
        // Attribution must be non-blank in every case. An exact ordinal match is required only
        // when expectAttribution is given.
        if (string.IsNullOrWhiteSpace(attrib) || (expectAttribution != null && attrib != expectAttribution))
            return (false, $"出處不符：「{attrib}」");
        // Network references are checked last, so a failure in size, bounds or attribution is
        // reported before them.
        if (netRefs.Count > 0) return (false, "含網路資源參照：" + string.Join(" ; ", netRefs));
        return (true, $"內嵌 JPEG {jpegBytes:N0} bytes（上限 {maxJpegBytes:N0}）、範圍換回世界座標誤差 ≤ 0.006 m、出處「{attrib}」、無網路資源參照");
    }

    /// <summary>語系可見文字掃描：en 以 CJK 字元（含假名）為準；ja 以繁體專有字與繁體用詞為準；其他語系不掃。
    /// 命中字串可見片段。</summary>
    public static List<string> FindLanguageLeaks(string text, string lang, string where)
    {
        var hits = new List<string>();
        if (string.IsNullOrEmpty(text)) return hits;
        // Only en and ja are scanned. Any other code returns no hits.
        if (lang != "en" && lang != "ja") return hits;
        if (lang == "en")
        {
            // 假名、CJK 統一漢字（含擴充 A）與相容區
            var m = Regex.Match(text, "[\\u3040-\\u30ff\\u3400-\\u9fff\\uf900-\\ufaff]");
            // Only the first kana or CJK character is reported, so English text gives at most one
            // hit per string.
            if (m.Success) hits.Add($"{where}：「{Snip(text, m.Index)}」");
        }
        else
        {
            // This gives one hit for the first traditional-only character, shown with that
            // character, plus one hit per traditional-only word found.
            int ci = text.IndexOfAny(TraditionalOnlyChars.ToCharArray());
            if (ci >= 0) hits.Add($"{where}：「{Snip(text, ci)}」（{text[ci]}）");
            foreach (var w in TraditionalOnlyWords)
                if (text.IndexOf(w, StringComparison.Ordinal) is { } wi && wi >= 0)
                    hits.Add($"{where}：「{Snip(text, wi)}」（{w}）");
        }
        return hits;
    }

    /// <summary>
    /// The snippet spans from 12 characters before the hit to 18 after it, clamped to the string.
    /// For at=5 in a 40-character string, a=0 and b=23. Newlines become spaces so each hit stays on
    /// one report line.
    /// </summary>
    static string Snip(string s, int at) { int a = Math.Max(0, at - 12), b = Math.Min(s.Length, at + 18); return s[a..b].Replace("\n", " ", StringComparison.Ordinal); }

    /// <summary>掃 HTML 中的所有可見位置（標籤間文字＋title/placeholder/value/alt/lang 屬性＋JSON 信封內的 hudText 值）。</summary>
    public static (bool ok, string report, int visible, int hud) ScanHtmlVisibleText(string html, string lang, IEnumerable<string> dataStrings)
    {
        var hits = new List<string>();
        // Scripts and styles are removed so that code and CSS do not count as visible text. HTML
        // comments stay in here, unlike in VisibleExportText.
        var clean = Regex.Replace(html, @"<script\b[^>]*>.*?</script>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        clean = Regex.Replace(clean, @"<style\b[^>]*>.*?</style>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // 抽掉資料字串（含其 HTML 編碼形式）
        foreach (var d in dataStrings.Where(d => !string.IsNullOrEmpty(d)))
            clean = clean.Replace(WebUtility.HtmlEncode(d), " ", StringComparison.Ordinal).Replace(d, " ", StringComparison.Ordinal);
        int visN = 0;
        // Every >…< run counts as tag text. Runs that are only whitespace are skipped and not
        // counted.
        foreach (Match tm in Regex.Matches(clean, @">([^<]+)<"))
        {
            string t = WebUtility.HtmlDecode(tm.Groups[1].Value).Trim();
            if (t.Length == 0) continue;
            visN++;
            hits.AddRange(FindLanguageLeaks(t, lang, $"文字"));
        }
        // Attribute values count as visible even when empty. The lang attribute is included, so
        // its value is itself checked.
        foreach (Match am in Regex.Matches(clean, @"\b(title|placeholder|value|alt|lang)\s*=\s*""([^""]*)"""))
        {
            string t = WebUtility.HtmlDecode(am.Groups[2].Value);
            visN++;
            hits.AddRange(FindLanguageLeaks(t, lang, am.Groups[1].Value));
        }
        // HUD 字串在 JSON 信封內，另掃
        int hudN = 0;
        // A missing envelope or missing hudText adds a hit, which fails the scan. A null HUD value
        // is scanned as empty text.
        using (var doc = ReadPayload(html))
        {
            if (doc == null || !doc.RootElement.TryGetProperty("hudText", out var hud))
                hits.Add("信封無 hudText");
            else
                foreach (var prop in hud.EnumerateObject())
                { hudN++; hits.AddRange(FindLanguageLeaks(prop.Value.GetString() ?? "", lang, "hudText." + prop.Name)); }
        }
        // Besides having zero leaks, the page needs more than 20 visible pieces and more than 50
        // HUD strings to pass. Only the first 8 hits are listed, followed by the total.
        bool ok = hits.Count == 0 && visN > 20 && hudN > 50;
        return (ok, ok ? $"{lang}：可見文字 {visN} 段、hudText {hudN} 條，零外洩"
                       : $"{lang}：" + string.Join("；", hits.Take(8)) + (hits.Count > 8 ? $"…（共 {hits.Count} 處）" : ""), visN, hudN);
    }

    /// <summary>匯出 HTML 之可見文字：剔除 script／style／註解後之標籤間文字與 title/placeholder/value/alt 屬性，
    /// 加上信封內 hudText、notes、tenderSpecMd、nodeLabels。</summary>
    public static string VisibleExportText(string html)
    {
        var sb = new StringBuilder();
        var clean = Regex.Replace(html, @"<script\b[^>]*>.*?</script>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        clean = Regex.Replace(clean, @"<style\b[^>]*>.*?</style>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // Comments are stripped after scripts and styles, so comment text never reaches the
        // output.
        clean = Regex.Replace(clean, @"<!--.*?-->", " ", RegexOptions.Singleline);
        foreach (Match tm in Regex.Matches(clean, @">([^<]+)<"))
            sb.Append(WebUtility.HtmlDecode(tm.Groups[1].Value)).Append('\n');
        // Unlike ScanHtmlVisibleText, lang values are not collected here.
        foreach (Match am in Regex.Matches(clean, @"\b(title|placeholder|value|alt)\s*=\s*""([^""]*)"""))
            sb.Append(WebUtility.HtmlDecode(am.Groups[2].Value)).Append('\n');
        // Each envelope field is used only when it has the expected JSON kind. Absent fields are
        // skipped without error.
        using var doc = ReadPayload(html);
        if (doc != null)
        {
            var root = doc.RootElement;
            if (root.TryGetProperty("hudText", out var hud) && hud.ValueKind == JsonValueKind.Object)
                foreach (var prop in hud.EnumerateObject())
                    sb.Append(prop.Value.GetString()).Append('\n');
            if (root.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
                foreach (var note in notes.EnumerateArray())
                    sb.Append(note.GetString()).Append('\n');
            if (root.TryGetProperty("tenderSpecMd", out var spec) && spec.ValueKind == JsonValueKind.String)
                sb.Append(spec.GetString()).Append('\n');
            if (root.TryGetProperty("nodeLabels", out var labels) && labels.ValueKind == JsonValueKind.Object)
                foreach (var prop in labels.EnumerateObject())
                    sb.Append(prop.Value.GetString()).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>列出腳本所用（及固定必備）之 HUD 字串鍵中，信封 hudText 缺少或為空者；信封無 hudText 時全數列出。</summary>
    public static List<string> MissingHudKeys(string html, string scripts)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Keys are taken from calls such as L('key', …) or tx('key'). Only single-quoted literal
        // keys made of letters, digits and underscores are found, so keys built at runtime must be
        // in the fixed list below.
        foreach (Match m in Regex.Matches(scripts, @"\b(?:L|TX|TF|tf|tx)\('([A-Za-z0-9_]+)'\s*[,)]"))
            keys.Add(m.Groups[1].Value);
        // These keys are always required: ov0 through ov10 (11 keys), f01–f07 and fc01–fc07, four
        // tool_ keys, and trialWm.
        for (int i = 0; i <= 10; i++)
            keys.Add("ov" + i.ToString());
        foreach (var n in new[] { "01", "02", "03", "04", "05", "06", "07" })
        {
            keys.Add("f" + n);
            keys.Add("fc" + n);
        }
        foreach (var tool in new[] { "orbit", "measure_tri", "pin_flag", "clip_pick_line" })
            keys.Add("tool_" + tool);
        keys.Add("trialWm");

        var missing = new List<string>();
        using var doc = ReadPayload(html);
        // With no envelope or no hudText, every key is reported missing. In all cases, a key whose
        // value is empty counts as missing.
        if (doc == null || !doc.RootElement.TryGetProperty("hudText", out var hud))
            return keys.ToList();
        foreach (var k in keys)
            if (!hud.TryGetProperty(k, out var v) || string.IsNullOrEmpty(v.GetString()))
                missing.Add(k);
        return missing;
    }

    /// <summary>匯出報告之誠實性檢查：
    ///   · expect＝檢核摘要三數字 → 徽章與信封數字須一致；expect＝null ＝無檢核 → 不得顯示徽章、須寫明稽核宣告、信封檢核數為 0
    ///   · 無簽證者時頁首不得含產品署名且須含「未簽證」字樣；封裝列不得含產品署名
    ///   · 證詞式字串一律不得出現；可見文字不得含品牌用語
    /// </summary>
    /// <param name="html">已定稿之完整報告書 HTML</param>
    /// <param name="expect">檢核摘要三數 (p,u,f)；null ＝無檢核</param>
    /// <param name="hasEngineer">是否有簽證者</param>
    /// <param name="noChecksText">無檢核輸出須寫明的稽核宣告</param>
    /// <param name="signedByText">產品署名</param>
    /// <param name="notCertifiedText">未簽證字樣</param>
    public static (bool ok, string report) CheckHonestExport(string html, (int p, int u, int f)? expect, bool hasEngineer, string noChecksText, string signedByText, string notCertifiedText)
    {
        var miss = new List<string>();
        // Only the first brand-badge div is used, and its content ends at the first </div> after
        // it.
        var badge = Regex.Match(html, @"<div class=""brand-badge""[^>]*>(.*?)</div>", RegexOptions.Singleline);
        using var pd = ReadPayload(html);
        // An envelope count reads as -1 when the envelope, the key or a numeric value is missing.
        // Because -1 never equals 0, a missing count fails the no-checks case.
        int Json01(string k) => pd != null && pd.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : -1;
        if (expect == null)
        {
            // 無檢核：徽章不得顯示；稽核宣告逐字在場；信封檢核數 0
            if (badge.Success) miss.Add("無檢核資料卻顯示徽章");
            if (!html.Contains(noChecksText, StringComparison.Ordinal))
                miss.Add($"未寫明「{noChecksText}」");
            if (Json01("totalChecks") != 0 || Json01("passedChecks") != 0) miss.Add($"信封檢核數 {Json01("totalChecks")}／{Json01("passedChecks")}（應為 0）");
        }
        else
        {
            var (p, u, f) = expect.Value;
            // The badge's numbers are read in order of appearance as passed, undetermined and
            // failed. Exactly three digit groups are required, so any extra number in the badge
            // fails.
            var nums = badge.Success ? Regex.Matches(badge.Groups[1].Value, "[0-9]+").Select(m => int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)).ToList() : new List<int>();
            if (!badge.Success) miss.Add("缺檢核徽章");
            else if (nums.Count != 3 || nums[0] != p || nums[1] != u || nums[2] != f) miss.Add($"徽章數字 {string.Join('/', nums)}（應為 {p}/{u}/{f}）");
            // The envelope is compared with expect independently of the badge, so both must agree.
            if (Json01("passedChecks") != p || Json01("undeterminedChecks") != u || Json01("failedChecks") != f)
                miss.Add($"信封 {Json01("passedChecks")}/{Json01("undeterminedChecks")}/{Json01("failedChecks")}（應為 {p}/{u}/{f}）");
        }
        // 無簽證者：頁首不得含產品署名且須寫未簽證；封裝列不得含產品署名
        var d = signedByText.Trim();
        var heading = Regex.Match(html, @"<div class=""proj-sub"">(.*?)</div>", RegexOptions.Singleline);
        var sealV = Regex.Match(html, @"<div class=""seal-verified"">(.*?)</div>", RegexOptions.Singleline);
        // Without an engineer, a missing header also fails, and the product signature is compared
        // after trimming. When hasEngineer is true, neither signature rule applies.
        if (hasEngineer == false && (!heading.Success || heading.Groups[1].Value.Contains(d, StringComparison.Ordinal) || !heading.Groups[1].Value.Contains(notCertifiedText, StringComparison.Ordinal)))
            miss.Add("頁首簽證者：" + (heading.Success ? heading.Groups[1].Value : "（缺頁首）"));
        // A missing seal row is allowed. Only a seal row that contains the signature fails.
        if (hasEngineer == false && sealV.Success && sealV.Groups[1].Value.Contains(d, StringComparison.Ordinal))
            miss.Add("封裝列含簽證字樣");
        // 證詞式字串：輸出中一律不得出現
        foreach (var bad in new[] { "本案通過", "This project passed", "項目に適合", "白箱", "white-box", "White-box", "ホワイトボックス", "執業工程技師團隊", "Practicing engineers", "技術士チーム" })
            if (html.Contains(bad, StringComparison.Ordinal)) miss.Add($"含「{bad}」");
        // 可見文字不得含品牌用語
        var visible = VisibleExportText(html);
        var leaks = new List<string>();
        // The testimony strings above are searched across the whole raw HTML, including scripts.
        // Brand terms are searched only in the visible text, case-insensitively and with regex
        // escaping, and each term's count is reported, e.g. sandbox×2.
        foreach (var bad in new[] { "沙盤", "戰術沙盤", "sandbox", "サンドボックス", "暗色" })
        { int n = Regex.Matches(visible, Regex.Escape(bad), RegexOptions.IgnoreCase).Count; if (n > 0) leaks.Add($"{bad}×{n}"); }
        if (leaks.Count > 0) miss.Add("可見文字含品牌用語：" + string.Join("、", leaks));

        // The success report summarizes what was expected. The failure report joins every problem
        // found.
        var expectText1 = expect is { } v1 ? $"徽章 {v1.p}/{v1.u}/{v1.f}" : "無檢核：不顯示徽章";
        return (miss.Count == 0, miss.Count == 0 ? $"{expectText1}{(hasEngineer ? "" : "；無簽證者：寫未簽證")}" : string.Join("；", miss));
    }
}
