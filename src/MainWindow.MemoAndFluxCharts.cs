/*
 * Renders a printable A4 procurement memo as one HTML string, and turns flood2d flux-line results
 * into chart-picker entries, chart series and a map overlay. FluxSets gathers named cases and
 * their lines from the results JSON. FluxNames gives a single name order, so a picker key "flux:i"
 * built by AddFluxChartSources resolves to the same name in ChartFlux when both read the same
 * results. ChartFlux turns each line's interval end times into step points via FluxSteps and
 * writes series, annotations and titles into the shared Chart. RefreshFluxLines combines the table
 * parameters in _allParams with per-case peaks from _results to redraw the map layer, and
 * FluxDrawTargets offers a drawn polyline as a new flux line when the loaded card has a flux_lines
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// HTML-encodes a value before it goes into the memo; null is turned into an empty string
    /// first, so a missing value prints as nothing.
    /// </summary>
    private static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Only the project title, module and regulation names, the date and the counts vary; the price
    /// table, callout, formula box and sign-off grid are fixed text. The interpolated numbers,
    /// including estCostSaved with N0, are formatted in the current culture. The checkNg note
    /// appears only when checkNg is above zero.
    /// </summary>
    private static string BuildProcurementMemoHtml(string projTitle, ReportPrintOptions opts, IReadOnlyList<string> modules, IReadOnlyList<string> regs, int regArticleCount, int checkTotal, int checkPass, int checkNg, int estHoursSaved, int estCostSaved)
    {
        // Each module name becomes an escaped pill span and each regulation an escaped list item;
        // an empty list yields an empty string, so the KPI shows a count of 0 and the row stays
        // blank.
        var modulesHtml = string.Join("", modules.Select(m => "<span class=\"pill\">" + H(m) + "</span>"));
        var regsHtml = string.Join("", regs.Select(r => "<li>" + H(r) + "</li>"));
        // Invariant culture fixes the digits and calendar; the CJK characters in the pattern are
        // literal text between the year, month and day fields.
        var dateStr = DateTime.Now.ToString("yyyy 年 MM 月 dd 日", System.Globalization.CultureInfo.InvariantCulture);
        // The document is self-contained with inline CSS, and the CSS braces are doubled because
        // the string is interpolated. The @media print block hides the toolbar and forces exact
        // color printing so header and KPI fills survive. The attached-file name runs the title
        // through SanitizeFilePart before escaping it.
        return $@"<!DOCTYPE html>
<html lang=""zh-Hant-TW"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
<title>HyGeoWorks 工程簽證平台導入效益與請購呈核說帖 — {H(projTitle)}</title>
<style>
  @page {{ size: A4 portrait; margin: 12mm 14mm; }}
  * {{ box-sizing: border-box; }}
  body {{
    margin: 0; padding: 0;
    font-family: ""Microsoft JhengHei UI"", ""Noto Sans TC"", ""Segoe UI"", sans-serif;
    color: #1e293b; background: #e8eef4; font-size: 12.8px; line-height: 1.52;
  }}
  .toolbar-noprint {{
    background: #163a5c; color: #fff; padding: 9px 18px; display: flex; justify-content: space-between; align-items: center;
  }}
  .print-btn {{
    background: #2e86c1; color: #fff; border: none; border-radius: 5px; padding: 6px 14px; font-weight: 600; cursor: pointer;
  }}
  .page {{
    max-width: 210mm; margin: 16px auto; background: #fff; padding: 14mm 15mm;
    box-shadow: 0 6px 24px rgba(15,30,50,0.12);
  }}
  .head-bar {{
    border-bottom: 3px solid #163a5c; padding-bottom: 8px; margin-bottom: 12px;
    display: flex; justify-content: space-between; align-items: flex-end;
  }}
  .head-title {{ font-size: 19px; font-weight: 800; color: #163a5c; letter-spacing: 0.3px; }}
  .kpi-grid {{ display: grid; grid-template-columns: repeat(4, 1fr); gap: 8px; margin: 10px 0 12px; }}
  .kpi {{
    background: #f4f8fc; border: 1px solid #d0dfef; border-top: 3px solid #1f4e79;
    border-radius: 6px; padding: 8px 10px;
  }}
  .kpi-val {{ font-size: 18px; font-weight: 800; color: #163a5c; margin: 2px 0; }}
  .kpi-lbl {{ font-size: 11px; color: #475569; font-weight: 600; }}
  .sec-title {{
    font-size: 14px; font-weight: 700; color: #163a5c; margin: 12px 0 6px;
    padding-left: 8px; border-left: 4px solid #2e86c1;
  }}
  .pill {{
    display: inline-block; background: #eef5fc; color: #1f4e79; border: 1px solid #c5dcf2;
    border-radius: 999px; padding: 2px 9px; font-size: 11.5px; margin: 2px 4px 2px 0; font-weight: 600;
  }}
  table {{ width: 100%; border-collapse: collapse; margin: 6px 0 10px; font-size: 12px; }}
  th {{ background: #163a5c; color: #fff; padding: 6px 8px; text-align: left; font-weight: 600; border: 1px solid #163a5c; }}
  td {{ padding: 6px 8px; border: 1px solid #cbd5e1; vertical-align: top; }}
  .highlight-row td {{ background: #fffbeb; border-color: #f59e0b; font-weight: 600; }}
  .callout {{
    background: #f0fdf4; border: 1px solid #86efac; border-left: 4px solid #16a34a;
    border-radius: 5px; padding: 8px 11px; margin: 8px 0; font-size: 12px;
  }}
  .formula-box {{
    background: #f8fafc; border: 1px solid #cbd5e1; border-radius: 5px; padding: 7px 10px;
    font-size: 11.8px; margin: 6px 0;
  }}
  .sign-grid {{ display: grid; grid-template-columns: repeat(4, 1fr); gap: 0; margin-top: 12px; border: 1px solid #94a3b8; }}
  .sign-cell {{ border-right: 1px solid #94a3b8; padding: 6px 8px; min-height: 68px; }}
  .sign-cell:last-child {{ border-right: none; }}
  .sign-hd {{ font-size: 11.5px; font-weight: 700; color: #334155; border-bottom: 1px solid #e2e8f0; padding-bottom: 3px; margin-bottom: 36px; text-align: center; }}
  @media print {{
    body {{ background: #fff; }}
    .toolbar-noprint {{ display: none; }}
    .page {{ margin: 0; padding: 0; box-shadow: none; max-width: none; }}
    th, .kpi, .highlight-row td, .callout {{ -webkit-print-color-adjust: exact; print-color-adjust: exact; }}
  }}
</style>
</head>
<body>
  <div class=""toolbar-noprint"">
    <span>📑 內部採購呈核說帖預覽（已自動帶入本案「{H(projTitle)}」實測驗算數據，可直接列印或存為 PDF 呈送主管核決）</span>
    <button class=""print-btn"" onclick=""window.print()"">🖨 列印 A4 呈核單 / 另存 PDF</button>
  </div>
  <div class=""page"">
    <div class=""head-bar"">
      <div>
        <div class=""head-title"">HyGeoWorks 工程計算平台 — 實測導入效益與請購呈核說帖</div>
        <div style=""font-size:12px;color:#475569;margin-top:2px;"">
          實測驗證標的案件：<strong>{H(projTitle)}</strong>　｜　評估日期：{dateStr}
        </div>
      </div>
      <div style=""text-align:right;font-size:11.5px;color:#1f4e79;font-weight:700;"">
        跨境標準化軟體直營免外加台灣營業稅 ‧ 開立統編正式商業帳單（Commercial Invoice）<br/>通過 69 項國內外手冊與解析解白皮書基準驗證
      </div>
    </div>

    <div class=""kpi-grid"">
      <div class=""kpi"">
        <div class=""kpi-lbl"">本案啟用整合工程模組</div>
        <div class=""kpi-val"">{modules.Count} 大模組</div>
        <div style=""font-size:11px;color:#64748b;"">單一 .toml 專案免跨軟體轉檔</div>
      </div>
      <div class=""kpi"">
        <div class=""kpi-lbl"">本案自動檢核與法規條號</div>
        <div class=""kpi-val"">{checkTotal} 項 / {regArticleCount} 條</div>
        <div style=""font-size:11px;color:#15803d;"">目前符合 {checkPass} 項{(checkNg > 0 ? $"（{checkNg} 項待調參）" : "")}</div>
      </div>
      <div class=""kpi"">
        <div class=""kpi-lbl"">預估每案節省人工與重算工時</div>
        <div class=""kpi-val"">約 {estHoursSaved} 小時</div>
        <div style=""font-size:11px;color:#64748b;"">消除 Word/Excel/CAD 手動重貼</div>
      </div>
      <div class=""kpi"">
        <div class=""kpi-lbl"">單案折算人力成本效益</div>
        <div class=""kpi-val"">NT$ {estCostSaved:N0}</div>
        <div style=""font-size:11px;color:#b45309;font-weight:700;"">1～3 件標案即 100% 回收投資</div>
      </div>
    </div>

    <div class=""sec-title"">一、本案實測涵蓋之工程模組與自動對照法規體系</div>
    <div style=""margin-bottom:5px;"">{modulesHtml}</div>
    <ul style=""margin:4px 0 8px 18px;padding:0;font-size:12px;"">{regsHtml}</ul>
    <div style=""font-size:11.8px;color:#334155;"">
      ※ 隨附檔案《01_{H(SanitizeFilePart(projTitle))}_逐步代入驗算計算摘要預覽》為直接以本案參數重跑產出之計算檢核摘要樣張（附試用評估浮水印與遮罩保護，啟用正式授權後即解鎖完整無遮罩計算書）。
    </div>

    <div class=""sec-title"">二、官方新台幣正式授權報價對照表（跨境標準化軟體直營免外加台灣營業稅）</div>
    <table>
      <thead>
        <tr>
          <th style=""width:26%"">授權方案名稱</th>
          <th style=""width:18%"">實付總價（新台幣）</th>
          <th style=""width:20%"">帳務憑證與稅務說明</th>
          <th style=""width:36%"">適用範圍與簽證匯出權限重點</th>
        </tr>
      </thead>
      <tbody>
        <tr>
          <td><strong>短期專案通行證（30 天 ／ 90 天）</strong><br/><span style=""color:#64748b;font-size:11px;"">單一急件標案零風險試水溫</span></td>
          <td><strong>NT$ 2,850 起</strong><br/><span style=""font-size:11px;color:#475569;"">（90 天旗艦急件包 NT$ 10,800）</span></td>
          <td>免外加台灣營業稅<br/>正式商業帳單（Commercial Invoice）</td>
          <td>30 天專案通行證新台幣 2,850 元起；<strong>到期 30 天內轉購年繳或永久買斷享 100% 全額折抵</strong>。</td>
        </tr>
        <tr>
          <td><strong>單科專業版（年繳）</strong><br/><span style=""color:#64748b;font-size:11px;"">solo_hydro 水利水保 / solo_geo 大地邊坡</span></td>
          <td><strong>NT$ 16,800</strong> / 年</td>
          <td>免外加台灣營業稅<br/>正式商業帳單（Commercial Invoice）</td>
          <td>涵蓋常規一維溝涵、單池滯洪（水文單科）或靜水壓邊坡、擋土牆、液化與基樁（大地單科）正式簽證匯出。</td>
        </tr>
        <tr>
          <td><strong>全科旗艦版 pro（年繳）</strong><br/><span style=""color:#64748b;font-size:11px;"">水保＋出流＋大地＋進階耦合全開</span></td>
          <td><strong>NT$ 33,600</strong> / 年</td>
          <td>免外加台灣營業稅<br/>正式商業帳單（Commercial Invoice）</td>
          <td>全模組解鎖，獨佔<strong>二維淹水 (flood2d)、建築基地保水、二維變飽和降雨滲流邊坡、防砂壩巨礫撞擊、全基地土方平衡</strong>正式簽證匯出。</td>
        </tr>
        <tr class=""highlight-row"">
          <td>★ <strong>全科旗艦版 pro（永久買斷）</strong><br/><span style=""color:#b45309;font-size:11px;"">部門主管與機關十萬內小額採購首選</span></td>
          <td style=""color:#b91c1c;font-size:13.5px;""><strong>NT$ 95,000 整</strong></td>
          <td>免外加台灣營業稅<br/>正式商業帳單（Commercial Invoice）</td>
          <td><strong>實付總價新台幣 95,000 元整，低於新台幣十萬元機關小額採購免上網公告紅線，行政簽辦最速！</strong>永久授權買斷免每年重新簽呈請款（含首年免費更新維護）。</td>
        </tr>
      </tbody>
    </table>

    <div class=""callout"">
      <strong>十萬元內採購簽核與正式商業帳單核銷優勢：</strong><br/>
      1. <strong>跨境標準化軟體直營免外加台灣營業稅</strong>：全科旗艦永久買斷<strong>實付總價新台幣 95,000 元整</strong>（低於新台幣十萬元機關小額採購免上網公告紅線，行政簽辦最速；亦符合顧問公司與事務所部門主管十萬元內費用核決權限）。<br/>
      2. <strong>合法正式報帳憑證</strong>：結帳完成後，<strong>系統自動開立載明買方機關／公司抬頭與八碼統一編號之正式商業帳單（Commercial Invoice）</strong>，可供機關、學校、法人研究計畫、工程顧問公司及技師事務所依跨境標準化軟體採購規定直接入帳核銷。
    </div>

    <div class=""formula-box"">
      <strong>「先短期急件結案、後 100% 全額折抵升級」零風險保障公式與專案折扣碼：</strong><br/>
      ‧ <strong>全額扣抵升級公式</strong>：<code>實付補差價金額 = max(0, 目標方案牌價 - 專案折扣額 - 原短期通行證已付金額)</code>（限同統編／信箱、單次核銷、距短期方案到期未逾 30 天、轉購同級或更高級年繳／買斷）。範例：先購 90 天旗艦急件包（NT$ 10,800）結案後轉購全科旗艦年繳（NT$ 33,600），僅需補差價 <strong>NT$ 22,800</strong>；轉購全科旗艦永久買斷（NT$ 95,000）僅需補差價 <strong>NT$ 84,200</strong>。<br/>
      ‧ <strong>公開專案折扣碼</strong>：技師公會會員九折 <code>GUILD90</code>　｜　同公會五家事務所聯購八五折 <code>GUILD5_85</code>　｜　新開業兩年內技師首購八折 <code>NEWPE80</code>。
    </div>

    <div class=""sec-title"">三、請購方案勾選與內部呈核簽認欄</div>
    <div style=""font-size:12px;margin:4px 0 6px;"">
      擬請購方案： ☐ 全科旗艦永久買斷（NT$ 95,000）　☐ 全科旗艦年繳（NT$ 33,600）　☐ 單科專業版年繳（NT$ 16,800）　☐ 短期專案通行證（30 天 NT$ 2,850 起 ／ 90 天旗艦包 NT$ 10,800）
    </div>
    <div class=""sign-grid"">
      <div class=""sign-cell""><div class=""sign-hd"">提案／驗算工程師</div></div>
      <div class=""sign-cell""><div class=""sign-hd"">計畫經理／部門主管</div></div>
      <div class=""sign-cell""><div class=""sign-hd"">管理部／財務覆核</div></div>
      <div class=""sign-cell""><div class=""sign-hd"">核決主管（十萬內核決）</div></div>
    </div>
  </div>
</body>
</html>";
    }

    internal Func<string, string>? FluxNameHook { get; set; }

    /// <summary>
    /// Yields a double only when the property exists and is a JSON number; a missing key, a string
    /// or a JSON null gives null, so callers can tell absence from a zero.
    /// </summary>
    private static double? FNum(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>
    /// Non-number entries become NaN rather than being dropped, so positions stay aligned with the
    /// companion array (t_s against q_cms). A missing or non-array property gives an empty array.
    /// </summary>
    private static double[] FArr(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToArray()
            : Array.Empty<double>();

    // The flux_lines array of a case object, directly or one object level down.
    private static JsonElement? FindFluxArray(JsonElement c)
    {
        // Arrays, strings and other non-objects have no properties to search.
        if (c.ValueKind != JsonValueKind.Object) return null;
        // A direct flux_lines array takes precedence over any nested one.
        if (c.TryGetProperty("flux_lines", out var v) && v.ValueKind == JsonValueKind.Array) return v;
        // Only one level is searched, and the first child object in property order that holds a
        // flux_lines array wins; deeper nesting is not found.
        foreach (var p in c.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Object &&
                p.Value.TryGetProperty("flux_lines", out var v2) && v2.ValueKind == JsonValueKind.Array)
                return v2;
        return null;
    }

    // Flux-line cases of a flood2d result (comparative study reports flood2d.cases[]).
    internal static List<FluxCase> FluxSets(JsonElement res)
    {
        var outSets = new List<FluxCase>();
        // Any missing or mistyped level of flood2d.cases gives an empty list instead of an
        // exception, so callers simply see no flux data.
        if (res.ValueKind != JsonValueKind.Object
            || !res.TryGetProperty("flood2d", out var fl) || fl.ValueKind != JsonValueKind.Object
            || !fl.TryGetProperty("cases", out var cases) || cases.ValueKind != JsonValueKind.Array)
            return outSets;
        int i = 0;
        foreach (var c in cases.EnumerateArray())
        {
            // The counter advances for every case entry, including ones skipped below, so a
            // fallback name reflects array position: the third entry gets CaseFallback(3) even if
            // the second had no flux lines.
            i++;
            var fa = FindFluxArray(c);
            if (fa is not { } arr) continue;
            // A missing, non-string or null name falls back to the positional case name.
            var cname = c.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? FluxLineText.CaseFallback(i) : FluxLineText.CaseFallback(i);
            // Non-object entries are filtered out before Select, so the #n fallback counts only
            // object entries: with [5, {}, {}] the two unnamed lines become #1 and #2.
            var lines = arr.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.Object)
                .Select((x, li) => new FluxRes(
                    x.TryGetProperty("name", out var ln) && ln.ValueKind == JsonValueKind.String
                        ? ln.GetString() ?? $"#{li + 1}" : $"#{li + 1}",
                    FArr(x, "t_s"), FArr(x, "q_cms"), FNum(x, "peak_cms"), FNum(x, "t_peak_s"),
                    FNum(x, "net_volume_m3")))
                .ToList();
            // Cases whose flux array holds no objects are dropped, so every returned case has at
            // least one line.
            if (lines.Count > 0) outSets.Add(new FluxCase(cname, lines));
        }
        return outSets;
    }

    // Distinct line names across all flux cases (first-seen order).
    private static List<string> FluxNames(List<FluxCase> sets) =>
        sets.SelectMany(s => s.Lines).Select(l => l.Name).Distinct().ToList();

    // Result-chart picker entries for flux lines: one combined discharge family
    // plus one hydrograph entry per line name (any case distinguished by color).
    private void AddFluxChartSources(JsonElement results, List<(string key, string label)> sources)
    {
        var sets = FluxSets(results);
        if (sets.Count == 0) return;
        var names = FluxNames(sets);
        // With one distinct name the combined entry would match the single-line entry, so flux:all
        // is offered only for two or more names.
        if (names.Count > 1) sources.Add(("flux:all", FluxLineText.SourceAll(names.Count)));
        // The key holds the name's index in FluxNames order, not the name; ChartFlux rebuilds that
        // list from the results it receives and indexes into it.
        for (int i = 0; i < names.Count; i++)
            sources.Add(($"flux:{i}", FluxLineText.SourceOne(names[i])));
    }

    // Flow start [s]: explicit map.flood.start_s, else null.
    private double? FluxStartS()
    {
        // Reading the root of an already disposed document throws ObjectDisposedException, which
        // is swallowed here so the caller just gets null.
        try
        {
            // Only a numeric map.flood.start_s counts; any missing level or other value type falls
            // through to null.
            if (_envelope?.RootElement is { } root
                && root.TryGetProperty("map", out var map) && map.ValueKind == JsonValueKind.Object
                && map.TryGetProperty("flood", out var fld) && fld.ValueKind == JsonValueKind.Object
                && fld.TryGetProperty("start_s", out var ss) && ss.ValueKind == JsonValueKind.Number)
                return ss.GetDouble();
        }
        catch (ObjectDisposedException) { }
        return null;
    }

    // Piecewise-constant step pairs for a flux hydrograph; the flow starts at the
    // first interval's lower edge (startS, else one interval before the first upper edge).
    internal static (double[] x, double[] y) FluxSteps(double[] tEnd, double[] q, double? startS)
    {
        // Mismatched lengths are cut to the shorter array, so a trailing time or discharge with no
        // partner is ignored.
        int n = Math.Min(tEnd.Length, q.Length);
        var x = new List<double>(2 * n);
        var y = new List<double>(2 * n);
        for (int i = 0; i < n; i++)
        {
            // Each interval runs from the previous end time to its own. Without startS the first
            // interval borrows the second one's width backwards: tEnd [600, 1200] gives a start of
            // 0 s. With a single sample and no startS, t0 equals tEnd[0], a zero-width step.
            double t0 = i == 0
                ? startS is double ss ? ss : (n > 1 ? tEnd[0] - (tEnd[1] - tEnd[0]) : tEnd[0])
                : tEnd[i - 1];
            // Seconds become minutes, and each value adds two points at the same discharge, so n
            // intervals give 2n points: 600 s to 1200 s with q 3.0 becomes (10, 3.0) and (20,
            // 3.0).
            x.Add(t0 / 60.0); y.Add(q[i]);
            x.Add(tEnd[i] / 60.0); y.Add(q[i]);
        }
        return (x.ToArray(), y.ToArray());
    }

    // Chart data for a "flux:*" key: a discharge-vs-time family plus the line
    // peak/volume annotations. Only the picked line names are plotted.
    private bool ChartFlux(string key, JsonElement res, List<string> info)
    {
        // Keys outside the flux family return false and leave Chart untouched.
        if (!key.StartsWith("flux:")) return false;
        var sets = FluxSets(res);
        var names = FluxNames(sets);
        List<string> pick;
        // A suffix that does not parse, or lies outside 0 to names.Count - 1, returns false before
        // anything is added; with two names, flux:3 fails.
        if (key == "flux:all") pick = names;
        else if (int.TryParse(key[5..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ni)
                 && ni >= 0 && ni < names.Count) pick = new List<string> { names[ni] };
        else return false;
        // Case names prefix series labels only when there is more than one case, which keeps
        // labels distinct across cases.
        bool multiCase = sets.Count > 1;
        var start = FluxStartS();
        for (int s = 0; s < sets.Count; s++)
        {
            var fc = sets[s];
            foreach (var l in fc.Lines.Where(l => pick.Contains(l.Name)))
            {
                int ogIdx = names.IndexOf(l.Name);
                // With one picked line, colors vary by case index; with several, each line keeps a
                // color by its global name index, and cases are then told apart by dashing on odd
                // case indices. Indices wrap around the palette length.
                var col = FluxPalette[(pick.Count == 1 ? s : ogIdx) % FluxPalette.Length];
                var name = multiCase ? fc.Case + "｜" + l.Name : l.Name;
                var (x, y) = FluxSteps(l.TS, l.Q, start);
                // Single case gives "Name Qp"; several cases with one picked line give "Case Qp";
                // several cases with several lines give "Name（Case）Qp".
                var qp = multiCase ? (pick.Count > 1 ? l.Name + "（" + fc.Case + "）Qp" : fc.Case + " Qp")
                                   : l.Name + " Qp";
                (double x, double y)? ann = l.Peak is double p && l.TPeakS is double tp ? (tp / 60.0, p) : (null as (double, double)?);
                // The peak marker is set only when both peak discharge and peak time exist, with
                // time in minutes to match the x axis; otherwise PeakAt stays null.
                Chart.Data.Add(new ChartView.Series(name, x, y, col,
                    Dashed: pick.Count > 1 && s % 2 == 1, PeakAt: ann, PeakLabel: qp));
                // Every plotted series adds one info line; its volume text is empty when
                // net_volume_m3 is absent.
                var peakS = FluxLineText.PeakInfo(l.Peak, l.TPeakS);
                var volS = l.NetVolM3 is double v ? FluxLineText.NetVolume(v) : "";
                info.Add(FluxLineText.InfoLine(name, peakS, volS));
            }
        }
        // The title names the line only when exactly one is picked; flux:all with several names
        // passes null plus the count.
        Chart.Title = FluxLineText.ChartTitle(pick.Count == 1 ? pick[0] : null,
            pick.Count);
        Chart.XTitle = FluxLineText.XTitle;
        Chart.YTitle = FluxLineText.YTitle;
        Chart.Y2Title = "";
        Chart.YFromZero = true;
        // The general chart note comes once, after all per-line info lines.
        info.Add(FluxLineText.ChartNote);
        return true;
    }

    // Rebuild the map's flux-line overlay from the flux-line table params
    // and their sibling name fields.
    private void RefreshFluxLines()
    {
        // Nothing is rebuilt before the map control exists.
        if (Map == null) return;
        var byPath = new Dictionary<string, ParamItem>();
        // TryAdd keeps the first parameter when a path repeats.
        foreach (var p in _allParams) byPath.TryAdd(p.Path, p);
        // Without results, lines are still drawn but carry no peak labels.
        var sets = _results is { } res ? FluxSets(res) : new List<FluxCase>();
        var lines = new List<MapView.FluxLine>();
        // Only tables with at least two columns and two rows qualify, as each row supplies an X
        // and Y vertex and a line needs two.
        foreach (var entry in _allParams.Where(p => p.Kind == ParamKind.Table && p.Columns >= 2 && p.Rows.Count >= 2))
        {
            // FluxPathKey picks out flux-line coordinate tables; its first capture group is parsed
            // as an integer index and shown plus one when unnamed.
            var m = FluxPathKey.Match(entry.Path);
            if (!m.Success) continue;
            var idx = m.Groups[1].Value;
            // The base path is the table path minus its last five characters; the display name is
            // read from the sibling at basePath + ".name".
            var basePath = entry.Path[..^5];
            // The sibling counts only if it is single-line and not blank after trimming; otherwise
            // index 0 becomes UnnamedLine(1).
            var name = byPath.TryGetValue(basePath + ".name", out var np) && np.SingleLine
                       && np.Text.Trim().Length > 0
                ? np.Text.Trim() : FluxLineText.UnnamedLine(int.Parse(idx, CultureInfo.InvariantCulture) + 1);
            var peaks = new Dictionary<string, string>();
            foreach (var fc in sets)
            {
                // Results are matched by exact name, so renaming a line in the card loses its link
                // to existing results. A matched line without a peak maps to an empty string;
                // cases lacking the line get no entry.
                var hit = fc.Lines.FirstOrDefault(l => l.Name == name);
                if (hit != null) peaks[fc.Case] = hit.Peak is double pk ? FluxLineText.MapPeak(pk, hit.TPeakS) : "";
            }
            lines.Add(new MapView.FluxLine(basePath, name,
                entry.Rows.Select(q => new System.Windows.Point(q.X, q.Y)).ToArray(), peaks));
        }
        Map.FluxPositiveLeft = true;
        Map.SetFluxLines(lines);
        // The layer toggle is enabled only when at least one line was built.
        if (LyrFlux != null) LyrFlux.IsEnabled = lines.Count > 0;
    }

    // True when the loaded card carries the flux_lines payload this editor targets.
    private bool FluxLinesSupported =>
        _allParams.Any(p => p.Kind == ParamKind.List && p.ArrayPath == "flood2d.flux_lines");

    // Parameter-card flux-line target for a finished polyline;
    // it follows the active map-interaction tool.
    private List<GeoTarget> FluxDrawTargets(IReadOnlyList<System.Windows.Point> pts)
    {
        var outTargets = new List<GeoTarget>();
        // No target is offered when the card has no flux_lines list parameter or the polyline has
        // fewer than two points.
        if (!FluxLinesSupported || pts.Count < 2) return outTargets;
        // The points are copied now so the deferred AddFluxLine call uses the polyline as it
        // stands here, even if the caller's list changes later.
        var copy = new List<System.Windows.Point>(pts);
        // The detail shows the vertex count and polyline length; AddFluxLine is wrapped in the
        // lambda and is not called here.
        outTargets.Add(new GeoTarget(MapToolText.GroupAddElement, FluxLineText.TargetTitle,
            FluxLineText.TargetDetail(pts.Count, MapView.PathLength(pts)),
            () => AddFluxLine(copy), Path: "flood2d.flux_lines"));
        return outTargets;
    }
}
