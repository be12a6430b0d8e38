/*
 * Builds the trial-evaluation procurement export: a watermarked calculation preview, a procurement
 * memo page and, when the scene has content, an interactive 3D page, all written into a folder the
 * user picks. OnExportProcurementPackage checks that results or raw report text exist, asks for
 * the folder, and calls ExportProcurementBriefPackage. That method gathers the project title, the
 * filtered report markdown, the active module and regulation labels and the pass/fail counts from
 * _checks. It picks the full, signature-stripped or masked markdown from the Licensed and
 * Exportable flags and renders it through ConvertMarkdownToStyledHtml inside the watermarked page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a modal dialog that receives the UI form of the project title, the check count and
    /// three callbacks; each callback runs an existing export or license handler with this window
    /// as sender and a new RoutedEventArgs.
    /// </summary>
    private void ShowTrialExportBreakthroughDialog()
    {
        var dlg = new TrialExportBreakthroughDialog(GetCurrentProjectDisplayTitle(true), _checks.Count, () => OnExportProcurementPackage(this, new RoutedEventArgs()), () => OnExportInteractive3dHtml(this, new RoutedEventArgs()), () => OnLicense(this, new RoutedEventArgs()))
        {
            // Setting Owner keeps the modal dialog centred on and tied to this window.
            Owner = this
        };
        dlg.ShowDialog();
    }

    internal void OnExportProcurementPackage(object sender, RoutedEventArgs e)
    {
        // Export needs either computed results or raw report markdown; otherwise the handler shows
        // a warning status and stops before any folder dialog opens.
        if (!_results.HasValue && string.IsNullOrWhiteSpace(_rawReportMarkdown))
        {
            SetStatus(ExportText.ProcNeedRun, Theme.Warning);
            return;
        }
        var folderDlg = new OpenFolderDialog { Title = ExportText.ProcFolderTitle };
        // A cancelled or closed folder dialog gives a false or null result, so the handler returns
        // without writing anything.
        if (!UiFileDialogs.Show(folderDlg, this).GetValueOrDefault())
            return;
        try
        {
            var exportedFiles = ExportProcurementBriefPackage(folderDlg.FolderName);
            SetStatus(ExportText.ProcExported(exportedFiles.Count, folderDlg.FolderName), Theme.Success);
            // Index 1 is the procurement memo page, because ExportProcurementBriefPackage always
            // lists the preview first and the memo second; unattended test mode skips opening the
            // file.
            if (!IsUnattendedTestMode && exportedFiles.Count > 1)
            {
                // A failure to open the file in the shell is swallowed, so the success status set
                // above stays in place.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exportedFiles[1]) { UseShellExecute = true }); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Any write or build failure becomes a danger status with the OS error description
            // instead of an exception reaching the UI.
            SetStatus(ExportText.ProcFailed(OsErrorText.Describe(ex)), Theme.Danger);
        }
    }

    /// <summary>本地自動化與試用評估專用：匯出免安裝試用評估／採購呈核逐步代入驗算計算書、逐項法規對照總表與採購說帖實務案例組件。</summary>
    public IReadOnlyList<string> ExportProcurementBriefPackage(string targetDirectory)
    {
        // Creating a folder that already exists is not an error, so a re-export into the same
        // folder overwrites the files by their fixed names.
        Directory.CreateDirectory(targetDirectory);
        var projTitle = GetCurrentProjectDisplayTitle();
        var safeFile = SanitizeFilePart(projTitle);
        var markdown = GetCurrentFilteredReportMarkdown();
        // A blank filtered report falls back to a heading made from the project title plus a note,
        // so the preview page is never empty.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            markdown = $"# {projTitle}\n\n（本專案已完成核心運算，請於計算書預覽確認章節設定。）";
        }
        var opts = BuildCurrentPrintOptions(new Size(793.7, 1122.5));
        var modules = CollectActiveModuleNames();
        var regulations = CollectActiveRegulationBadges();
        // Article references are counted from both the report text and the check rows; see
        // CountDistinctRegulationArticles for its lower bound.
        var articleCount = CountDistinctRegulationArticles(markdown, _checks);
        var totalChecks = _checks.Count;
        var passChecks = _checks.Count(c => c.Verdict == "OK");
        var failChecks = _checks.Count(c => c.Verdict == "NG");
        // The sheet estimate is 10 plus 6 per module, held between 16 and 46: 1 module gives 16
        // after the clamp, 3 give 28, and 6 or more give 46.
        var estimatedSheets = Math.Clamp(10 + modules.Count * 6, 16, 46);
        // The estimate is multiplied by the fixed factor 1250, so 28 sheets give 35000.
        var estimatedSavedHours = estimatedSheets * 1250;
        var fullPdfPath = Path.Combine(targetDirectory, $"01_{safeFile}_逐步代入驗算計算摘要預覽（試用評估浮水印版）.html");
        var summaryHtmlPath = Path.Combine(targetDirectory, "02_HyGeoWorks工程簽證平台導入效益與請購呈核說帖.html");

        // Licensed and exportable uses the full report; not exportable uses the masked summary;
        // exportable but unlicensed keeps the report without its signature sections.
        var printMarkdown = Licensed && Exportable
            ? markdown
            : !Exportable
                ? BuildMaskedProcurementSummaryMarkdown(projTitle, markdown, _checks)
                : StripSignatureSectionsForTrial(markdown);
        var printHtml = BuildWatermarkedSampleReportHtml(projTitle, opts, printMarkdown, totalChecks, passChecks);
        var summaryHtml = BuildProcurementMemoHtml(projTitle, opts, modules, regulations, articleCount, totalChecks, passChecks, failChecks, estimatedSheets, estimatedSavedHours);

        var utf8NoBom = new UTF8Encoding(true);
        File.WriteAllText(fullPdfPath, printHtml, utf8NoBom);
        File.WriteAllText(summaryHtmlPath, summaryHtml, utf8NoBom);
        var exported = new List<string> { fullPdfPath, summaryHtmlPath };
        // The third file is added only when the scene envelope has nodes, so the returned list
        // holds two or three paths.
        if (EnvelopeHasSceneNodes())
        {
            var htmlPath = Path.Combine(targetDirectory, $"03_{safeFile}_免安裝3D淹水邊坡互動展示樣張.html");
            ExportInteractive3dHtmlToFile(htmlPath);
            exported.Add(htmlPath);
        }
        return exported;
    }

    /// <summary>試用遮罩版計算摘要預覽：逐項檢核總表摘要仍保留，中間章節明細以遮罩標示取代。</summary>
    private static string BuildMaskedProcurementSummaryMarkdown(string projTitle, string rawMd, IReadOnlyList<CheckRow> checks)
    {
        // The masked summary keeps up to 16 non-blank preamble lines and the check table, and
        // lists chapter titles in place of their contents.
        var sb = new StringBuilder();
        sb.AppendLine($"# {projTitle} — 內部採購呈核計算摘要預覽（試用評估遮罩版）");
        sb.AppendLine();
        sb.AppendLine("> **【禁止送審與試用遮罩聲明】** 本檔案僅供工程顧問公司、技師事務所及機關內部評估逐步代入驗算效能與辦理軟體採購呈核使用，**嚴禁作為正式技師簽證或送審交付成果**。外部自訂案件於未取得涵蓋授權前，已自動截斷遮罩中間逐步代入公式、水理演算逐時表格與結構配筋明細；完整無浮水印 Word (.docx)／Excel (.xlsx)／CAD (.dxf) 簽證計算書將於啟用正式授權後自動解鎖輸出。");
        sb.AppendLine();

        // Signature sections are stripped before parsing, so no signature content reaches the
        // masked preamble or chapter list.
        var structure = MarkdownView.ParseStructure(StripSignatureSectionsForTrial(rawMd));
        var previewLines = 0;
        foreach (var line in structure.PreambleLines)
        {
            var t = line.Trim();
            // Top-level headings are skipped because the masked document already opens with its
            // own title line.
            if (t.StartsWith("# ", StringComparison.Ordinal)) continue;
            sb.AppendLine(line);
            if (!string.IsNullOrWhiteSpace(t)) previewLines++;
            // Blank lines are copied but not counted, so the preamble stops after the sixteenth
            // line that has text.
            if (previewLines >= 16) break;
        }

        sb.AppendLine();
        sb.AppendLine("## 一、本案自動法規檢核結論摘要總表");
        sb.AppendLine();
        if (checks.Count > 0)
        {
            sb.AppendLine("| 檢核類別 | 檢核項目與規範依據 | 計算結果與規定值對照 | 判定 |");
            sb.AppendLine("| --- | --- | --- | --- |");
            foreach (var c in checks.Take(40))
            {
                // Pipe characters are replaced by the full-width bar so field text cannot split a
                // markdown table cell.
                var grp = (c.Group ?? "").Replace("|", "｜");
                var item = (c.Item ?? "").Replace("|", "｜");
                var det = (c.Detail ?? "").Replace("|", "｜");
                // OK maps to the pass label and NG to the adjust label; any other verdict text is
                // shown unchanged.
                var vd = c.Verdict == "OK" ? "符合" : c.Verdict == "NG" ? "待調整" : c.Verdict;
                sb.AppendLine($"| {grp} | {item} | {det} | **{vd}** |");
            }
            // Only the first 40 rows are listed; with 55 checks, one closing row states the total
            // of 55 and the 15 not shown.
            if (checks.Count > 40)
            {
                sb.AppendLine($"| 略（共 {checks.Count} 項） | 其餘 {checks.Count - 40} 項檢核明細請於桌面視窗預覽或啟用正式授權後完整匯出 | — | — |");
            }
        }
        else
        {
            // Without check rows, up to six chapter titles stand in for the conclusion table.
            foreach (var ch in structure.Chapters.Take(6))
            {
                sb.AppendLine($"- **{ch.Title}**（逐步計算明細已受試用評估遮罩保護）");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## 二、逐步代入公式與設計明細章節（試用評估遮罩區）");
        sb.AppendLine();
        if (structure.Chapters.Count > 0)
        {
            sb.AppendLine("本案於桌面視窗內已完成下列章節之逐步代入驗算（正式授權啟用後即可輸出完整無遮罩計算書）：");
            sb.AppendLine();
            foreach (var ch in structure.Chapters)
            {
                // A chapter with no subsections is still reported as having one, because of
                // Math.Max.
                sb.AppendLine($"- `{ch.Title}`（含 {Math.Max(1, ch.Subsections.Count)} 個驗算子節 — **［試用評估版已截斷遮罩詳細算式與報表數據］**）");
            }
        }
        else
        {
            sb.AppendLine("- **［試用評估版安全遮罩：詳細逐步公式推導、安全係數切片表與配筋明細於啟用正式授權後完整輸出］**");
        }

        return sb.ToString();
    }

    private string GetCurrentProjectDisplayTitle(bool forUi = false)
    {
        // The title comes from the trimmed project-name box, then from the project file name
        // without its extension, then from a fixed default that differs between UI and exported
        // text.
        if (!string.IsNullOrWhiteSpace(ProjectName?.Text))
            return ProjectName.Text.Trim();
        if (!string.IsNullOrWhiteSpace(_projectPath))
            return Path.GetFileNameWithoutExtension(_projectPath);
        return forUi ? ExportText.UntitledProjectDisplay : "工程實務驗算專案";
    }

    private List<string> CollectActiveModuleNames()
    {
        var list = new List<string>();
        JsonNode? wj = null;
        // HasSec captures wj itself, so it sees the value assigned on the next line; if
        // WorkingJson throws, wj stays null and each key is looked up against null.
        bool HasSec(string k) => NodeAt(wj, k) != null;
        try { wj = WorkingJson(); } catch { }

        if (HasSec("terrain")) list.Add("三維數值地形整地與坡度分級分析");
        if (HasSec("earthwork")) list.Add("全基地挖填土石方平衡與鬆實轉換");
        if (HasSec("hydrology") || HasSec("swc.hydrology")) list.Add("設計雨型（Horner IDF／交替區塊法）與集水區水文歷線");
        if (HasSec("outflow")) list.Add("出流管制滯洪池連續演算與放流孔口最佳化");
        if (HasSec("site_retention") || HasSec("site_water")) list.Add("都會建築基地保水指標檢核");
        if (HasSec("swc.channels")) list.Add("水土保持排水溝涵水理、出水高與跌水消能");
        if (HasSec("swc.sediment") || HasSec("swc.ponds")) list.Add("通用土壤流失量（USLE）與滯洪沉砂池設計");
        if (HasSec("flood2d")) list.Add("二維淺水波地表淹水與雨水下水道管網耦合模擬");
        // Slope analysis is listed when the JSON section exists or when the window already holds
        // slope entries.
        if (HasSec("swc.slopes") || _slopes.Count > 0) list.Add("二維邊坡穩定分析（Bishop／Spencer／M-P 法）");
        if (HasSec("seep2d") || HasSec("seepage")) list.Add("二維變飽和降雨入滲有限元素滲流耦合");
        if (HasSec("swc.walls")) list.Add("擋土牆安定與 RC 配筋檢核（懸臂／重力／加勁／蛇籠）");
        if (HasSec("swc.dams") || HasSec("swc.check_dams")) list.Add("防砂壩壩體安定與土石流巨礫撞擊檢核");
        if (HasSec("geotech")) list.Add("SPT 四法土壤液化潛能、基樁承載與深開挖穩定");
        // A single general label is added when no key matched, so callers always get at least one
        // module.
        if (list.Count == 0) list.Add("水利・水土保持・大地工程整合逐步代入驗算");
        return list;
    }

    private List<string> CollectActiveRegulationBadges()
    {
        var list = new List<string>();
        JsonNode? wj = null;
        try { wj = WorkingJson(); } catch { }
        // Each badge is added once when any of its keys is present; a project matching none gets
        // one combined fallback badge.
        if (NodeAt(wj, "swc") != null || NodeAt(wj, "terrain") != null)
            list.Add("農業部《水土保持技術規範》（含排水、沉砂滯洪、邊坡與擋土壩工）");
        if (NodeAt(wj, "outflow") != null || NodeAt(wj, "flood2d") != null)
            list.Add("經濟部水利署《出流管制計畫書與規劃書審核監督及免辦認定辦法》暨技術手冊");
        if (NodeAt(wj, "site_retention") != null || NodeAt(wj, "site_water") != null)
            list.Add("內政部《建築技術規則》綠建築基準 — 建築基地保水設計技術規範");
        if (NodeAt(wj, "geotech") != null || NodeAt(wj, "swc.walls") != null)
            list.Add("內政部《建築物基礎構造設計規範》暨《建築物耐震設計規範及解說》");
        if (list.Count == 0) list.Add("臺灣水土保持技術規範／出流管制技術手冊／建築物基礎構造設計規範");
        return list;
    }

    private static int CountDistinctRegulationArticles(string markdown, IReadOnlyList<CheckRow> checks)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Matches article or point references written with Arabic or Chinese numerals, optionally
        // as a range joined by a tilde, dash or the "to" character.
        var art = new System.Text.RegularExpressions.Regex(@"第\s*[0-9一二三四五六七八九十百]+(?:\s*[～~\-－至]\s*[0-9一二三四五六七八九十百]+)?\s*[條點]", System.Text.RegularExpressions.RegexOptions.Compiled);
        foreach (System.Text.RegularExpressions.Match m in art.Matches(markdown ?? ""))
            set.Add(m.Value.Replace(" ", ""));
        foreach (var c in checks)
        {
            var blob = $"{c.Group} {c.Item} {c.Detail}";
            foreach (System.Text.RegularExpressions.Match m in art.Matches(blob))
                set.Add(m.Value.Replace(" ", ""));
        }
        // The result has a floor: with 10 checks and 2 distinct articles it returns max(2, 6) = 6;
        // with no checks and no articles it returns 4.
        return Math.Max(set.Count, checks.Count > 0 ? Math.Min(checks.Count, 6) : 4);
    }

    private static string BuildWatermarkedSampleReportHtml(string projTitle, ReportPrintOptions opts, string markdown, int checkTotal, int checkPass)
    {
        // Every value inserted into the page goes through HTML encoding; only innerBody is
        // inserted as markup, because ConvertMarkdownToStyledHtml encodes its own text.
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var innerBody = ConvertMarkdownToStyledHtml(markdown);
        var wmBuilder = new StringBuilder();
        // Twenty-four copies of the watermark text fill the fixed, rotated flex layer, which
        // covers the viewport and ignores pointer input.
        for (var i = 0; i < 24; i++)
        {
            wmBuilder.AppendLine("    <div class=\"wm-item\">HyGeoWorks 試用評估樣張 ‧ 僅供內部採購呈核 ‧ 嚴禁正式送審簽證</div>");
        }
        // The page is an interpolated verbatim string, so each literal CSS brace must be doubled;
        // a single brace would be read as an interpolation hole. CRLF is turned into LF so the
        // output has the same line endings whatever the source file uses.
        return $@"<!DOCTYPE html>
<html lang=""zh-Hant-TW"">
<head>
<meta charset=""utf-8"" />
<meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
<title>{E(projTitle)} — HyGeoWorks 內部採購呈核計算摘要預覽</title>
<style>
  @page {{ size: A4 portrait; margin: 16mm 15mm 18mm 15mm; }}
  * {{ box-sizing: border-box; }}
  body {{
    margin: 0; padding: 0;
    font-family: ""Microsoft JhengHei UI"", ""Noto Sans TC"", ""Segoe UI"", sans-serif;
    color: #1f2933; background: #eef2f6; line-height: 1.62; font-size: 13.5px;
    user-select: none; -webkit-user-select: none;
  }}
  .eval-banner {{
    background: linear-gradient(90deg, #7f1d1d, #b45309);
    color: #fff; padding: 10px 20px; font-size: 13px; font-weight: 700;
    text-align: center; position: sticky; top: 0; z-index: 50;
    box-shadow: 0 2px 8px rgba(0,0,0,0.18);
  }}
  .sheet {{
    position: relative; max-width: 210mm; margin: 20px auto; background: #fff;
    padding: 20mm 18mm; box-shadow: 0 6px 24px rgba(15,30,50,0.12); overflow: hidden;
  }}
  .watermark-layer {{
    pointer-events: none; position: fixed; inset: -10%; z-index: 40;
    display: flex; flex-wrap: wrap; align-content: space-around; justify-content: space-around;
    opacity: 0.14; overflow: hidden;
  }}
  .wm-item {{
    transform: rotate(-28deg); font-size: 19px; font-weight: 800; color: #b91c1c;
    padding: 36px 22px; white-space: nowrap; user-select: none;
  }}
  .doc-meta {{
    border-bottom: 2px solid #1f4e79; padding-bottom: 10px; margin-bottom: 18px;
    display: flex; justify-content: space-between; align-items: flex-end; flex-wrap: wrap; gap: 8px;
  }}
  h1 {{ font-size: 21px; color: #163a5c; margin: 14px 0 8px; }}
  h2 {{ font-size: 16.5px; color: #1f4e79; border-left: 4px solid #2e86c1; padding-left: 9px; margin: 20px 0 8px; break-after: avoid; }}
  h3 {{ font-size: 14.5px; color: #24476b; margin: 14px 0 6px; break-after: avoid; }}
  blockquote {{ background: #fff7ed; border-left: 4px solid #ea580c; margin: 10px 0; padding: 10px 14px; color: #7c2d12; border-radius: 4px; }}
  p {{ margin: 5px 0 8px; }}
  ul {{ margin: 4px 0 10px 20px; padding: 0; }}
  li {{ margin: 3px 0; }}
  code {{ font-family: ""Cascadia Mono"", Consolas, monospace; background: #f3f6fa; padding: 1px 5px; border-radius: 3px; font-size: 12.5px; }}
  pre {{ background: #f6f8fb; border: 1px solid #dce4ec; border-radius: 5px; padding: 10px 12px; overflow-x: auto; font-size: 12px; break-inside: avoid; }}
  table {{ width: 100%; border-collapse: collapse; margin: 10px 0 14px; font-size: 12.5px; break-inside: avoid; }}
  th {{ background: #f0f5fa; color: #163a5c; font-weight: 700; text-align: left; padding: 6px 8px; border: 1px solid #cbd5e1; }}
  td {{ padding: 5px 8px; border: 1px solid #d8e1ea; vertical-align: top; }}
  tr:nth-child(even) td {{ background: #fafcfe; }}
  @media print {{
    body {{ background: #fff; }}
    .eval-banner {{ position: static; margin-bottom: 8px; -webkit-print-color-adjust: exact; print-color-adjust: exact; }}
    .sheet {{ margin: 0; padding: 0; box-shadow: none; max-width: none; }}
    .watermark-layer {{ -webkit-print-color-adjust: exact; print-color-adjust: exact; }}
  }}
</style>
</head>
<body oncopy=""return false;"" oncut=""return false;"" oncontextmenu=""return false;"">
  <div class=""eval-banner"">
    【HyGeoWorks 試用評估與採購呈核預覽聲明】本文件僅供主管核驗逐步代入驗算品質與辦理軟體採購呈核使用，嚴禁作為正式專業技師簽證或機關送審成果！
  </div>
  <div class=""watermark-layer"">
{wmBuilder}  </div>
  <div class=""sheet"">
    <div class=""doc-meta"">
      <div>
        <div style=""font-size:18px;font-weight:700;color:#163a5c;"">{E(opts.HeaderTitle)}</div>
        <div style=""font-size:12px;color:#52606d;"">案件地點：{E(string.IsNullOrWhiteSpace(opts.Location) ? "依專案設定" : opts.Location)}　｜　產出日期：{E(opts.ReportDate)}</div>
      </div>
      <div style=""font-size:12px;font-weight:600;color:#b45309;background:#fff7ed;border:1px solid #fed7aa;padding:4px 10px;border-radius:999px;"">
        本案自動檢核：{checkPass} / {checkTotal} 項符合 ‧ 試用評估浮水印預覽版（禁止送審）
      </div>
    </div>
    {innerBody}
  </div>
</body>
</html>".Replace("\r\n", "\n");
    }

    /// <summary>
    /// Converts a small markdown subset line by line: fenced code, pipe tables, three heading
    /// levels, bullet lists and paragraphs, with bold and inline code inside them.
    /// </summary>
    private static string ConvertMarkdownToStyledHtml(string md)
    {
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        string fmt(string raw)
        {
            // Text is encoded first and the bold and code tags are added afterwards; encoding
            // leaves asterisks and backticks alone, so both patterns still match.
            var x = System.Text.RegularExpressions.Regex.Replace(E(raw), @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            return System.Text.RegularExpressions.Regex.Replace(x, @"`([^`]+)`", "<code>$1</code>");
        }
        var sb = new StringBuilder();
        // Line endings are normalised so CRLF text splits into the same lines as LF text.
        var lines = (md ?? "").Replace("\r\n", "\n").Split('\n');
        var inCode = false;
        var inList = false;
        var tableBuffer = new List<string>();

        void FlushList()
        {
            if (!inList) return;
            sb.AppendLine("</ul>");
            inList = false;
        }

        void FlushTable()
        {
            // Buffered rows are written only when a non-table line, a fence or the end of input
            // arrives, so one run of consecutive pipe lines becomes one table.
            if (tableBuffer.Count == 0) return;
            sb.AppendLine("<table>");
            var headerDone = false;
            foreach (var tRaw in tableBuffer)
            {
                var cells = tRaw.Trim().Trim('|').Split('|').Select(x => x.Trim()).ToArray();
                // Separator rows made only of colons, dashes and spaces are dropped; a row of
                // empty cells does not match because the pattern needs at least one character.
                if (cells.All(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"^[:\-\s]+$"))) continue;
                // The first row that is kept becomes the header, whether or not a separator row
                // follows it.
                if (!headerDone)
                {
                    sb.Append("<thead><tr>");
                    foreach (var c in cells) sb.Append($"<th>{fmt(c)}</th>");
                    sb.AppendLine("</tr></thead><tbody>");
                    headerDone = true;
                }
                else
                {
                    sb.Append("<tr>");
                    foreach (var c in cells) sb.Append($"<td>{fmt(c)}</td>");
                    sb.AppendLine("</tr>");
                }
            }
            if (headerDone) sb.AppendLine("</tbody>");
            sb.AppendLine("</table>");
            tableBuffer.Clear();
        }

        foreach (var line in lines)
        {
            var t = line.TrimEnd();
            // Fences close any open list or table and then toggle code mode; opening writes no
            // newline, so the first code line starts right after the tag.
            if (t.StartsWith("```", StringComparison.Ordinal))
            {
                FlushList();
                FlushTable();
                if (!inCode) { sb.Append("<pre><code>"); inCode = true; }
                else { sb.AppendLine("</code></pre>"); inCode = false; }
                continue;
            }
            if (inCode)
            {
                // Code lines are encoded from the untrimmed line and get no bold or code
                // formatting.
                sb.AppendLine(E(line));
                continue;
            }
            // A row must both start and end with a pipe after trailing spaces are trimmed;
            // starting a table closes an open list.
            if (t.StartsWith('|') && t.EndsWith('|'))
            {
                FlushList();
                tableBuffer.Add(t);
                continue;
            }
            // Any other line ends a pending table before it is handled.
            FlushTable();

            // A blank line closes an open list, so list items separated by a blank line become two
            // lists.
            if (string.IsNullOrWhiteSpace(t))
            {
                FlushList();
                continue;
            }
            if (t.StartsWith("### ", StringComparison.Ordinal))
            {
                FlushList();
                sb.AppendLine($"<h3>{fmt(t[4..])}</h3>");
                continue;
            }
            if (t.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushList();
                sb.AppendLine($"<h2>{fmt(t[3..])}</h2>");
                continue;
            }
            if (t.StartsWith("# ", StringComparison.Ordinal))
            {
                FlushList();
                sb.AppendLine($"<h1>{fmt(t[2..])}</h1>");
                continue;
            }
            // Dash and asterisk bullets share one list; the marker and the space after it are cut
            // off.
            if (t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("* ", StringComparison.Ordinal))
            {
                if (!inList) { sb.AppendLine("<ul>"); inList = true; }
                sb.AppendLine($"<li>{fmt(t[2..])}</li>");
                continue;
            }
            // Any remaining text line closes an open list and becomes its own paragraph, so lines
            // are not joined.
            FlushList();
            sb.AppendLine($"<p>{fmt(t)}</p>");
        }
        // At end of input an open list, a buffered table and an unclosed code fence are all
        // closed, so the markup stays balanced.
        FlushList();
        FlushTable();
        if (inCode) sb.AppendLine("</code></pre>");
        return sb.ToString();
    }
}
