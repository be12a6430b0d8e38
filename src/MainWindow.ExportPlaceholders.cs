/*
 * Exports the filtered calculation report to PDF and the run's 3D scene to a standalone HTML file,
 * and blocks licensed PDF export until the user has confirmed every unconfirmed placeholder or
 * assumed value in the project. The placeholder scan reads the project TOML twice. A line-by-line
 * text pass records section paths, key line numbers and tagged placeholder comments. A pass over
 * the parsed JSON tree flags default rainfall, unnamed stations, default lining roughness and
 * unconfirmed unsaturated-soil curves, and both passes feed one de-duplicating list keyed by
 * dotted path. Confirmed keys are kept per project generation, so opening another project discards
 * them. From the gate dialog, the user can jump to the matching parameter in the inspector or to
 * the source line in the editor.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow : Window
{
    #region 審核友善匯出 (PDF / 3D HTML)
    /// <summary>審核友善 PDF：優先 Microsoft Print to PDF，使用 A4 直式報告頁與正體中文檔名。</summary>
    private void OnExportReportPdf(object sender, RoutedEventArgs e)
    {
        // The markdown is the report as currently filtered; a blank result means there is nothing
        // to lay out, so the method warns and stops before touching any printer.
        var mdText = GetCurrentFilteredReportMarkdown();
        if (string.IsNullOrWhiteSpace(mdText))
        {
            SetStatus(ReportPreviewText.NothingForPdf, Theme.Warning);
            return;
        }

        // Having results without export rights ends here with the upgrade prompt. With no results
        // yet, execution falls through to the trial path below and still prints a stripped report.
        if (_results.HasValue && !Exportable)
        {
            PromptExportEntitlementUpgrade();
            return;
        }
        // Trial or non-exportable sessions print without signature sections and never meet the
        // placeholder gate; only licensed, exportable sessions are gated, and a false answer from
        // the gate cancels the export.
        if (!Licensed || !Exportable)
        {
            mdText = StripSignatureSectionsForTrial(mdText);
        }
        else
        {
            // F4：外送前必查佔位門（僅授權版）
            if (!EnsurePlaceholdersConfirmedBeforeExport(ExportText.ActionPdfExport))
                return;
        }

        try
        {
            // The dialog is only shown when no PDF queue is found; otherwise it serves purely as
            // the carrier for queue, ticket and printable area.
            var pdfDialog = new PrintDialog();
            PrintQueue? pdfQueue = null;
            // Enumerating local queues can throw; the empty catch leaves pdfQueue null, so the
            // user is asked to choose a printer instead.
            try
            {
                using var pdfServer = new LocalPrintServer();
                pdfQueue = pdfServer.GetPrintQueues().FirstOrDefault(q => q.Name.Contains("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
            }
            catch { }

            if (pdfQueue != null)
            {
                // With the PDF queue selected the dialog is never shown, and the A4/portrait
                // ticket change sits in its own try so a queue that rejects it still prints with
                // its defaults.
                pdfDialog.PrintQueue = pdfQueue;
                try
                {
                    // 預設 A4 報告頁，直式
                    pdfDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                    pdfDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
                }
                catch { }
            }
            else if (pdfDialog.ShowDialog() != true)
            {
                // The user cancelled the printer choice, so nothing is printed and no status is
                // set.
                return;
            }

            // 頁面實際可印區；列印機回報可印面積過小時退回 A4 基準，避免版面被壓窄
            var pageSize = new Size(
                pdfDialog.PrintableAreaWidth > 300 ? pdfDialog.PrintableAreaWidth : 793.7,
                pdfDialog.PrintableAreaHeight > 400 ? pdfDialog.PrintableAreaHeight : 1122.5);
            // The fallback sizes 793.7 × 1122.5 are A4 in WPF's 1/96-inch units; for example, a
            // printer reporting a printable width of 0 gets 793.7. The same options drive both the
            // markdown layout and the paginator, so page size and content width stay in step.
            var printOptions = BuildCurrentPrintOptions(pageSize);
            var fixedDoc = new ReportDocumentPaginator(
                MarkdownView.BuildForPrint(mdText, printOptions),
                printOptions);

            // The job name is the sanitized project name plus a fixed suffix; a blank project name
            // uses a fixed default instead.
            var desiredPrintName = string.IsNullOrWhiteSpace(printOptions.ProjectName)
                ? "DalleRen_計算書"
                : SanitizeFilePart(printOptions.ProjectName) + "_計算書";

            pdfDialog.PrintDocument(fixedDoc, desiredPrintName);
            // The status reports the page count the paginator produced and whether the signature
            // block was part of the options.
            SetStatus(ReportPreviewText.PdfExported(fixedDoc.PageCount, printOptions.IncludeSignatureBlock), Theme.Success);
        }
        catch (Exception ex)
        {
            // Every exception from queue setup, layout or printing ends here and is shown as a
            // muted "cancelled" status rather than a danger-coloured failure.
            SetStatus(ReportPreviewText.PdfCancelled(OsErrorText.Describe(ex)), Theme.Muted);
        }
    }

    /// <summary>將專案名稱中不合法的檔名字元替換為底線（保留正體中文等多國字元）。</summary>
    private static string SanitizeFilePart(string raw)
    {
        // Each character that the platform rejects in file names becomes an underscore, and the
        // result is then trimmed. For example, "A/B:C" gives "A_B_C", while an input of only
        // spaces falls back to the fixed default.
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(raw.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return cleaned.Length == 0 ? "DalleRen" : cleaned;
    }

    /// <summary>取得當前專案 TOML 全文（考慮未套用之 Inspector 參數調整）。</summary>
    private string GetEffectiveProjectToml()
    {
        // Pending inspector edits in _ops are applied to a copy of the editor text. If TryEdit
        // reports failure, the unedited text is returned, so the scan still runs on what the
        // editor holds.
        var toml = Editor?.Text ?? "";
        if (string.IsNullOrWhiteSpace(toml)) return "";
        if (_ops.Count > 0 && TryEdit(toml, OpsArray(_ops), out var edited, out _))
            return edited;
        return toml;
    }

    // ───── 審查經驗底線：未確認佔位攔截門（F1～F4，機制化防範 D01/D02/D16） ─────

    /// <summary>掃描當前專案內之未確認假設／佔位 (Heuristic Placeholder)，回傳清單（已確認者自動略過）。</summary>
    /// <summary>Keys the user confirmed in the gate, valid for the project generation they were
    /// confirmed in.</summary>
    private readonly HashSet<string> _confirmedPlaceholderKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// The value -1 makes the first scan take the reset branch and adopt the current _projectGen,
    /// unless _projectGen is itself -1.
    /// </summary>
    private int _confirmedPlaceholderGen = -1;

    /// <summary>
    /// The generation check runs first, so confirmations from a previous project can never hide
    /// items in this one. The scan then works on the effective TOML, including unapplied edits, and
    /// drops every item whose Key was confirmed at the gate.
    /// </summary>
    public List<UnconfirmedPlaceholderItem> ScanUnconfirmedPlaceholders()
    {
        if (_confirmedPlaceholderGen != _projectGen)
        {
            // 專案替換（開啟新工作檔）→ 前次審核確認一律失效
            _confirmedPlaceholderKeys.Clear();
            _confirmedPlaceholderGen = _projectGen;
        }
        var toml = GetEffectiveProjectToml();
        if (string.IsNullOrWhiteSpace(toml)) return new List<UnconfirmedPlaceholderItem>();
        JsonNode? working = null;
        // If WorkingJson throws, null is passed on and the collector parses the TOML itself or
        // falls back to plain string matching.
        try { working = WorkingJson(); } catch { }
        return CollectAllUnconfirmedPlaceholders(toml, working)
            .Where(it => !_confirmedPlaceholderKeys.Contains(it.Key))
            .ToList();
    }

    /// <summary>同時比對核心解析之 TOML→JSON 巢狀樹與 TOML 原始文本，找出佔位註記、合成／估值數值、未註明測站之雨量參數、預設襯砌糙率 (Manning n=0.013/0.014/0.015) 與未確認之不飽和土壤曲線。</summary>
    public static List<UnconfirmedPlaceholderItem> CollectAllUnconfirmedPlaceholders(string tomlText, JsonNode? workingJson = null)
    {
        var items = new List<UnconfirmedPlaceholderItem>();
        // The set is case-insensitive on the path, so only the first finding for a path is kept.
        // Text-level tags are added before the JSON checks, so a tagged field keeps its tag's
        // category and reason.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(tomlText)) return items;

        // ── 文本層級 (TOML Text Scanner) ──
        var lines = tomlText.Replace("\r\n", "\n").Split('\n');
        // currentSectionPrefix follows the last header, sectionLineCounts numbers repeated
        // [[name]] headers, and fieldLineHints maps section paths, full key paths and bare keys to
        // the first line on which they appear.
        string currentSectionPrefix = "";
        var sectionLineCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var fieldLineHints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < lines.Length; i++)
        {
            int lineNum = i + 1;
            string rawLine = lines[i];

            var sectMatch = ExportTomlSectionHeaderRegex.Match(rawLine);
            if (sectMatch.Success)
            {
                // For array-of-tables headers the index is the number of earlier headers with the
                // same name. For example, the second [[channels]] gives "channels.1", which is the
                // same path the JSON recursion builds for that array element.
                if (sectMatch.Groups[2].Success)
                {
                    // [[array_of_tables]]
                    string baseName = sectMatch.Groups[2].Value.Trim();
                    sectionLineCounts.TryGetValue(baseName, out int idx);
                    currentSectionPrefix = $"{baseName}.{idx}";
                    sectionLineCounts[baseName] = idx + 1;
                }
                else
                {
                    // [table]
                    currentSectionPrefix = sectMatch.Groups[3].Value.Trim();
                }
                // TryAdd keeps the first occurrence, so a repeated plain [table] header keeps
                // pointing at its first line.
                fieldLineHints.TryAdd(currentSectionPrefix, lineNum);
                continue;
            }

            int eqIdx = rawLine.IndexOf('=');
            // A key line needs '=' after position 0 and must not be a comment. A key containing a
            // space after trimming is skipped and gets no hint.
            if (eqIdx > 0 && !rawLine.TrimStart().StartsWith('#'))
            {
                string key = rawLine.Substring(0, eqIdx).Trim();
                if (key.Length > 0 && !key.Contains(' '))
                {
                    string fullPath = string.IsNullOrEmpty(currentSectionPrefix) ? key : currentSectionPrefix + "." + key;
                    fieldLineHints.TryAdd(fullPath, lineNum);
                    // The bare key is stored as well, on a first-come basis, so a leaf name used
                    // in several sections resolves to its earliest line.
                    fieldLineHints.TryAdd(key, lineNum); // alias fallback
                }
            }

            // Header lines have already continued above, so only key, value and comment lines
            // reach the placeholder-tag check.
            var phMatch = ExportPlaceholderCommentRegex.Match(rawLine);
            if (phMatch.Success)
            {
                string reasonRaw = phMatch.Groups[1].Value.Trim();
                var structured = ExportPlaceholderStructuredRegex.Match(reasonRaw);
                if (structured.Success)
                {
                    string rawPath = structured.Groups["path"].Value.Trim();
                    // A tag path without a dot is qualified by the current section; a dotted path
                    // is taken as written. For example, "manning_n" under the second [[channels]]
                    // becomes "channels.1.manning_n".
                    string fieldPath = (!rawPath.Contains('.') && !string.IsNullOrEmpty(currentSectionPrefix))
                        ? currentSectionPrefix + "." + rawPath
                        : rawPath;

                    // The stored value loses one pair of surrounding TOML quotes, so it compares
                    // like the unquoted JSON text.
                    string storedVal = StripTomlQuotes(structured.Groups["val"].Value.Trim());
                    string reason = structured.Groups["reason"].Success
                        ? structured.Groups["reason"].Value.Trim()
                        : PlaceholderGateText.ReasonDefault;

                    // At this point workingJson is only the caller's tree, because the TOML is
                    // parsed further down, so with a null argument no tag is ever skipped. A tag
                    // is dropped only when the path resolves and the values differ: a tagged 0.013
                    // against a parsed 0.02 is skipped, while 0.0130 is kept.
                    bool skipDueToWorkingResolve = false;
                    if (workingJson != null &&
                        TryResolveJsonScalar(workingJson, fieldPath, out string? nativeVal) &&
                        !ValuesEquivalent(storedVal, nativeVal!))
                    {
                        // 核心解析值已與佔位註記之值不同（例如使用者已手動改寫數值），不視作未確認佔位
                        skipDueToWorkingResolve = true;
                    }

                    if (!skipDueToWorkingResolve)
                    {
                        AddUnique(PlaceholderGateText.CatPlaceholderTag, fieldPath, storedVal, reason, lineNum);
                    }
                }
                else
                {
                    string effectiveTable = string.IsNullOrEmpty(currentSectionPrefix) ? "project" : currentSectionPrefix;
                    AddUnique(PlaceholderGateText.CatPlaceholderTag, $"{effectiveTable}#L{lineNum}", PlaceholderGateText.ValSyntheticSection, reasonRaw, lineNum, "合成佔位區段");
                }
            }
        }

        if (workingJson is null)
        {
            try
            {
                // The native core converts the TOML to JSON when no tree was supplied; a throw or
                // a null result leaves workingJson null and selects the string fallback below.
                var jsonRaw = Native.TomlToJson(tomlText, out _);
                if (jsonRaw is not null)
                    workingJson = JsonNode.Parse(jsonRaw)!;
            }
            catch { }
        }

        if (workingJson is not null)
        {
            // The same AddUnique closure is shared, so seenPaths de-duplicates across the text and
            // JSON passes; the line lookup uses the hints gathered above.
            ScanJsonNodeRecursive(workingJson, "", AddUnique, line => FindLineForPath(line));
        }

        // 保底純字串掃描（無法取得解析後 JSON 時）
        if (workingJson is null)
        {
            // This runs only when no JSON tree exists. The fallback records bare paths and takes
            // line numbers directly from the loop index.
            for (int i = 0; i < lines.Length; i++)
            {
                string l = lines[i].Trim();
                if (l.StartsWith('#')) continue;

                // \b rejects 25000 while accepting 2500, 2500.0 and 2500.00.
                if (Regex.IsMatch(l, @"annual_rainfall_mm\s*=\s*2500(?:\.0+)?\b"))
                    AddUnique(PlaceholderGateText.CatRainfall, "annual_rainfall_mm", "2500.0 mm", PlaceholderGateText.RiskRainfall2500Text, i + 1);
                if (l.Contains("試用合成非真實測站", StringComparison.Ordinal))
                    AddUnique(PlaceholderGateText.CatRainfall, "rainfall.station", PlaceholderGateText.ValTrialStation, PlaceholderGateText.RiskTrialStationText, i + 1, "【試用合成非真實測站】");
            }
        }

        return items;

        // The path serves as both Key and FieldPath; when present, the context note is appended to
        // the reason after one space.
        void AddUnique(string cat, string path, string val, string reason, int? lineNumber = null, string? contextNote = null)
        {
            if (!seenPaths.Add(path)) return;
            items.Add(new UnconfirmedPlaceholderItem(path, cat, path, val, contextNote is null ? reason : reason + " " + contextNote, lineNumber));
        }

        // The four strategies are tried in order: exact full path, bare leaf key, indexed section
        // match, then an estimated offset from the first segment's line. A null result leaves the
        // item without a line.
        int? FindLineForPath(string dottedPath)
        {
            if (string.IsNullOrWhiteSpace(dottedPath)) return null;

            // 1. Exact dotted full path match (currently like [channels.0] + manning_n)
            if (fieldLineHints.TryGetValue(dottedPath, out int matchedLine))
                return matchedLine;

            // 2. Leaf field alias match (e.g. search "manning_n" globally)
            var segments = dottedPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
            // Any bracket suffix is cut from the leaf, so "x[0]" looks up "x"; because bare keys
            // were stored as aliases, any leaf written anywhere in the text matches at this step.
            string leafKey = (segments.LastOrDefault() ?? dottedPath).Split('[')[0].Trim();
            if (fieldLineHints.TryGetValue(leafKey, out matchedLine))
                return matchedLine;

            // 3. Smart vector/array index matched against [[array_of_tables]] order (e.g. "channels.0.manning_n" overlaps with 0 microchannel sections)
            if (segments.Length >= 2)
            {
                // This applies only when the second-to-last segment is a number. For example,
                // "channels.1.lining" looks for a hint key whose first segment is "channels",
                // whose second is 1 and whose third is "lining".
                string parent = segments[^2].Split('[')[0].Trim();
                string firstSeg = segments[0].Split('[')[0].Trim();

                if (int.TryParse(parent, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idxOfParent))
                {
                    foreach (var kvp in fieldLineHints)
                    {
                        if (kvp.Key.StartsWith(firstSeg + ".", StringComparison.OrdinalIgnoreCase))
                        {
                            var kSegs = kvp.Key.Split('.', StringSplitOptions.RemoveEmptyEntries);
                            if (kSegs.Length >= 2 && kSegs[0].Split('[')[0].Trim().Equals(firstSeg, StringComparison.OrdinalIgnoreCase) &&
                                int.TryParse(kSegs[1].Split('[')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int kIdx) && kIdx == idxOfParent)
                            {
                                bool leafMatches = leafKey.Length == 0 ||
                                                   (kSegs.Length >= 3 && kSegs[2].Split('[')[0].Trim().Equals(leafKey, StringComparison.OrdinalIgnoreCase));
                                if (leafMatches) return kvp.Value;
                            }
                        }
                    }
                }

                // 4. Absolute line proximity countering indentations
                if (fieldLineHints.TryGetValue(segments[0], out int firstSegLine))
                {
                    int rel = 0;
                    if (segments[1].Equals("0", StringComparison.Ordinal)) rel = 1;
                    else if (!segments[1].Equals("0", StringComparison.Ordinal) && segments[1].All(char.IsDigit)) rel = 2;

                    if (rel > 0) return firstSegLine + rel;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The tree is walked depth-first, building dotted paths with array indices as plain numeric
    /// segments so they match the text-pass hints. Each object's own properties are checked before
    /// its structural checks and before its children, so parent findings claim paths first.
    /// </summary>
    private static void ScanJsonNodeRecursive(JsonNode node, string prefix, Action<string, string, string, string, int?, string?> addUnique, Func<string, int?> findLine)
    {
        if (node is JsonObject obj)
        {
            foreach (var kvp in obj)
            {
                string key = kvp.Key;
                string currentPath = string.IsNullOrEmpty(prefix) ? key : prefix + "." + key;

                // 1. Check annual_rainfall_mm = 2500.0
                if (key.Equals("annual_rainfall_mm", StringComparison.OrdinalIgnoreCase) &&
                    TryGetDouble(kvp.Value, out double rVal) && Math.Abs(rVal - 2500.0) < 0.001)
                {
                    // Any numeric annual_rainfall_mm within 0.001 of 2500 is flagged, whichever
                    // object holds it.
                    addUnique(PlaceholderGateText.CatRainfall, currentPath, "2500.0 mm", PlaceholderGateText.RiskRainfall2500Json, findLine(currentPath), null);
                }

                // 2. Check "試用合成非真實測站" / "合成" strings
                if (kvp.Value is JsonValue strVal && strVal.TryGetValue<string>(out string? sVal) && !string.IsNullOrWhiteSpace(sVal))
                {
                    // Any string value containing the trial-station marker is flagged under its
                    // own path.
                    if (sVal.Contains("試用合成非真實測站", StringComparison.Ordinal) ||
                        sVal.Contains("合成非真實測站", StringComparison.Ordinal))
                    {
                        addUnique(PlaceholderGateText.CatRainfall, currentPath, sVal, PlaceholderGateText.RiskTrialStationJson, findLine(currentPath), null);
                    }
                }
            }

            // 3. Section-aware structural checks
            string parentTable = prefix.Split('.').LastOrDefault() ?? "";

            // A. hydrology / rainfall structure check
            if ((parentTable == "hydrology" || parentTable == "rainfall" || parentTable == "idf") &&
                obj.ContainsKey("a") && obj.ContainsKey("b") && obj.ContainsKey("c") &&
                string.IsNullOrWhiteSpace(GetFirstString(obj, "station", "station_id", "station_name", "station_code", "name")) &&
                !obj.ContainsKey("confirmed"))
            {
                // The parent table is the last prefix segment, so an array element such as "idf.0"
                // has parent "0" and is not matched here. The check needs a, b and c, no non-blank
                // station-like string, and no "confirmed" key at all, since presence alone exempts
                // the object. The finding goes to "<prefix>.station", located by the prefix.
                string stationPath = prefix + ".station";
                addUnique(PlaceholderGateText.CatRainfall, stationPath, PlaceholderGateText.ValNoStation, PlaceholderGateText.RiskNoStation, findLine(prefix), "（未註明雨量站名／代碼）");
            }

            // B. Channel/Ditch roughness (n = 0.013 / 0.014 / 0.015)
            if ((prefix.Contains("channels.", StringComparison.OrdinalIgnoreCase) || prefix.Contains("ditches.", StringComparison.OrdinalIgnoreCase)) &&
                (TryGetDouble(obj["manning_n"], out double nVal) || TryGetDouble(obj["n"], out nVal)) &&
                (Math.Abs(nVal - 0.013) < 0.0001 || Math.Abs(nVal - 0.014) < 0.0001 || Math.Abs(nVal - 0.015) < 0.0001))
            {
                // The prefix must contain "channels." or "ditches.", so only elements such as
                // "channels.0" qualify. n must be within 1e-4 of 0.013, 0.014 or 0.015, and it is
                // then flagged only if a present "lining" and "lining_note" are both blank, or if
                // the name carries one of the template markers, and no confirmation flag is true.
                bool needsLining = obj.ContainsKey("lining") && string.IsNullOrWhiteSpace(GetFirstString(obj, "lining", "lining_note"));
                string chName = GetFirstString(obj, "name", "id", "label");
                bool isToolboxTemplate = chName.Contains("速算", StringComparison.Ordinal) || chName.Contains("預設", StringComparison.Ordinal) || chName.Contains("工具箱", StringComparison.Ordinal);
                if ((needsLining || isToolboxTemplate) && !IsConfirmedFlagTrue(obj))
                {
                    // When both keys exist, manning_n is preferred for the reported path, even if
                    // the n value came from it.
                    string keyName = obj.ContainsKey("manning_n") ? "manning_n" : "n";
                    string chPath = prefix + "." + keyName;
                    addUnique(PlaceholderGateText.CatChannelLining, chPath, PlaceholderGateText.ValManningNoLining(nVal), PlaceholderGateText.RiskManningLining, findLine(chPath), $"n = {nVal:0.000}（未填襯砌依據）");
                }
            }

            // C. Unsaturated soil hydraulics (Texture preset/manual curve unconfirmed)
            if (parentTable is "unsat" or "unsat_curve" or "van_genuchten" or "swcc" ||
                obj.ContainsKey("unsat_curve") || obj.ContainsKey("vg_alpha") ||
                (prefix.Contains("seep", StringComparison.OrdinalIgnoreCase) &&
                    (obj.ContainsKey("alpha") || obj.ContainsKey("texture") || obj.ContainsKey("preset"))) ||
                (prefix.Contains("infiltration", StringComparison.OrdinalIgnoreCase) &&
                    (obj.ContainsKey("vg_n") || obj.ContainsKey("texture") || obj.ContainsKey("unsat_preset"))))
            {
                // An object-valued unsat_curve is skipped here, because the recursion visits that
                // object with parent "unsat_curve" and checks it there.
                if (!IsConfirmedFlagTrue(obj) && obj["unsat_curve"] is not JsonObject)
                {
                    // The reported model is the first non-blank of these keys; when all are blank,
                    // the default curve label and a note are used instead.
                    string model = GetFirstString(obj, "unsat_curve", "texture", "preset", "soil_texture", "model");
                    string? contextNote = null;

                    if (string.IsNullOrWhiteSpace(model))
                    {
                        model = PlaceholderGateText.ValDefaultUnsatCurve;
                        contextNote = "預設經驗質地曲線 (UnsatCurve)";
                    }

                    string satPath = obj.ContainsKey("unsat_curve") ? prefix + ".unsat_curve" : prefix;
                    addUnique(PlaceholderGateText.CatUnsaturated, satPath, model, PlaceholderGateText.RiskUnsat, findLine(satPath), contextNote);
                }
            }

            // Recurse into child
            foreach (var child in obj)
            {
                // Null children have nothing to scan; recursion runs after the checks above so
                // that this object's findings come first.
                if (child.Value is null) continue;
                string childPath = string.IsNullOrEmpty(prefix) ? child.Key : prefix + "." + child.Key;
                ScanJsonNodeRecursive(child.Value, childPath, addUnique, findLine);
            }
        }
        else if (node is JsonArray arr)
        {
            for (int index = 0; index < arr.Count; index++)
            {
                if (arr[index] is null) continue;

                // Indices become plain segments, for example "channels.0", which is the same form
                // the text pass gives [[channels]] sections.
                string idxStr = $"{index}";
                string childPath = string.IsNullOrEmpty(prefix) ? idxStr : $"{prefix}.{idxStr}";
                ScanJsonNodeRecursive(arr[index]!, childPath, addUnique, findLine);
            }
        }
    }

    /// <summary>
    /// Only a JSON boolean true on one of these four keys counts; a string "true" or the number 1
    /// does not.
    /// </summary>
    private static bool IsConfirmedFlagTrue(JsonObject obj)
    {
        foreach (string k in new[] { "confirmed", "lab_confirmed", "test_confirmed", "unsat_confirmed" })
        {
            if (obj[k] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A number is accepted if it reads as double, int or long. Strings, objects, arrays and null
    /// return false with val 0, so a quoted "0.013" never matches.
    /// </summary>
    private static bool TryGetDouble(JsonNode? node, out double val)
    {
        val = 0.0;
        if (node is not JsonValue jv) return false;
        if (jv.TryGetValue<double>(out val)) return true;
        if (jv.TryGetValue<int>(out var iVal)) { val = iVal; return true; }
        if (jv.TryGetValue<long>(out var lVal)) { val = lVal; return true; }
        return false;
    }

    /// <summary>
    /// Returns the first key whose value is a non-blank string, trimmed; non-string values are
    /// passed over, and "" means none was found.
    /// </summary>
    private static string GetFirstString(JsonObject obj, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (obj[k] is JsonValue v && v.TryGetValue<string>(out string? s) && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }
        return "";
    }

    /// <summary>依據 Dotted Key (e.g. "channels.0.manning_n") 解析 JSON 核心輸出値。</summary>
    private static bool TryResolveJsonScalar(JsonNode root, string dottedPath, out string textValue)
    {
        // Object segments are property names, and array segments must parse as in-range indices.
        // Any missing, null or non-container step fails, and the final node must be a scalar:
        // string as is, double in invariant form, bool as "true"/"false", otherwise raw JSON with
        // quotes trimmed.
        textValue = "";
        JsonNode? current = root;
        var segments = dottedPath.Split('.', StringSplitOptions.RemoveEmptyEntries);

        foreach (var seg in segments)
        {
            if (current is JsonObject obj)
            {
                if (!obj.TryGetPropertyValue(seg, out current) || current is null) return false;
            }
            else if (current is JsonArray arr)
            {
                if (int.TryParse(seg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx) && idx >= 0 && idx < arr.Count)
                {
                    current = arr[idx];
                    if (current is null) return false;
                }
                else return false;
            }
            else return false;
        }

        if (current is JsonValue jv)
        {
            if (jv.TryGetValue<string>(out string? sVal)) textValue = sVal;
            else if (jv.TryGetValue<double>(out double dVal)) textValue = dVal.ToString(CultureInfo.InvariantCulture);
            else if (jv.TryGetValue<bool>(out bool bVal)) textValue = bVal ? "true" : "false";
            else textValue = jv.ToJsonString().Trim('"');
            return true;
        }
        return false;
    }

    /// <summary>
    /// Values are compared as numbers within 1e-6 when both parse, otherwise as text ignoring case
    /// after quote stripping. For example, "0.0130" equals "0.013", and "'abc'" equals "ABC".
    /// </summary>
    private static bool ValuesEquivalent(string a, string b)
    {
        string sa = StripTomlQuotes(a.Trim());
        string sb = StripTomlQuotes(b.Trim());
        if (double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out double da) &&
            double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out double db))
        {
            return Math.Abs(da - db) <= 1e-6;
        }
        return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
    }

    private static string StripTomlQuotes(string raw)
    {
        // Only one matching outer pair is removed; mixed quotes or a single-character value are
        // returned unchanged.
        if (raw.Length >= 2 && ((raw[0] == '"' && raw[^1] == '"') || (raw[0] == '\'' && raw[^1] == '\'')))
            return raw[1..^1];
        return raw;
    }

    /// <summary>建立未確認佔位攔截門對話框（應置於匯出或鎖檔前攔截）。</summary>
    internal PlaceholderSignOffGateDialog CreatePlaceholderGateDialog(
        IReadOnlyList<UnconfirmedPlaceholderItem> items,
        string? exportActionLabel = null)
    {
        // The dialog gets this window as owner and the jump handler as its callback; a null label
        // falls back to the signed-report action text.
        return new PlaceholderSignOffGateDialog(
            items,
            exportActionLabel ?? ExportText.ActionSignedReportExport,
            JumpToPlaceholderField) { Owner = this };
    }

    /// <summary>
    /// 匯出／鎖檔前攔截門：掃描未確認佔位，有缺則彈窗要求逐項確認或返回修正。
    /// 僅「已授權」才會走到此（時序越權偵測須先於此執行）。回傳 true = 可繼續匯出。
    /// </summary>
    internal Func<PlaceholderSignOffGateDialog, bool?>? PlaceholderGateTestAnswer { get; set; }

    /// <summary>
    /// No items means the export continues at once. In unattended test mode without an answerer the
    /// gate passes; with an answerer set, it replaces ShowDialog, so tests can confirm or refuse.
    /// </summary>
    internal bool EnsurePlaceholdersConfirmedBeforeExport(string exportActionLabel)
    {
        var items = ScanUnconfirmedPlaceholders();
        if (items.Count == 0) return true;
        if (IsUnattendedTestMode && PlaceholderGateTestAnswer is null)
            return true;   // 未設測試回答器 → 不阻斷（供無人值守測試走匯出路徑）

        var dialog = CreatePlaceholderGateDialog(items, exportActionLabel);
        var result = PlaceholderGateTestAnswer is not null
            ? PlaceholderGateTestAnswer(dialog)
            : dialog.ShowDialog();
        if (result == true)
        {
            // 確認後視為本次審查已逐項知悉（同一專案勿反覆阻斷）
            _confirmedPlaceholderGen = _projectGen;
            foreach (var it in items) _confirmedPlaceholderKeys.Add(it.Key);
            SetStatus(ExportText.PlaceholdersConfirmed(items.Count, exportActionLabel), Theme.Success);
            return true;
        }

        // A non-null JumpedTarget means the user left via a jump, whose own status is kept rather
        // than overwritten.
        if (dialog.JumpedTarget == null)
        {
            SetStatus(ExportText.PlaceholdersPaused(exportActionLabel, items.Count), Theme.Warning);
        }
        return false;
    }

    internal void JumpToPlaceholderField(UnconfirmedPlaceholderItem item)
    {
        // The "#L…" suffix of unstructured tags is removed so only the table path is matched.
        // Matching is tried in order: exact path, then a parameter under that path, then a
        // parameter that is an ancestor of it, all ignoring case.
        string cleanPath = item.FieldPath.Split('#')[0].Trim();
        
        // 1. 精確匹配欄位路徑 (FieldPath)
        var target = _allParams.FirstOrDefault(p => string.Equals(p.Path, cleanPath, StringComparison.OrdinalIgnoreCase))
                     // 2. 尾部匹配 (例如工具箱中的參數路徑尾隨匯入前綴 "manning_n" -> in ParamItem "channels.0.manning_n")
                     ?? _allParams.FirstOrDefault(p => p.Path.StartsWith(cleanPath + ".", StringComparison.OrdinalIgnoreCase))
                     // 3. 反向前綴匹配 (例如 [toolbox.input] manning_n -> p.Path="toolbox.input.manning_n")
                     ?? _allParams.FirstOrDefault(p => cleanPath.StartsWith(p.Path + ".", StringComparison.OrdinalIgnoreCase));

        // This needs the filter box; the view is reset to the inspector with all filters,
        // selection and section cleared, so the target can show up in the list.
        if (target != null && ParamFilter != null)
        {
            // 切換到簡易參數檢視並選取/過濾
            if (InspectorToggle != null && InspectorToggle.IsChecked != true) InspectorToggle.IsChecked = true;
            if (OnlySet != null) OnlySet.IsChecked = false;
            if (OnlyChanged != null) OnlyChanged.IsChecked = false;
            if (_selPrefix != null) ClearSelection();
            SetParamSection("");

            ParamFilter.Text = target.Path;
            // If the full path filters the list to nothing, the filter is retried with just the
            // last path segment.
            if (_params.Count == 0)
            {
                ParamFilter.Text = target.Path.Split('.').LastOrDefault() ?? "";
            }
            ParamList?.ScrollIntoView(target);
            if (ParamList != null) ParamList.SelectedItem = target;
            
            SetStatus(ExportText.JumpedToParam(target.Label, target.Path), Theme.Warning);
            return;
        }

        // ── D02 對策：若無法在簡易參數面板中定位（例如合成佔位數據區段），自動切換至原始碼，並將捲軸與游標同步至該行 ──
        ShowPage(8);
        if (Editor != null && !string.IsNullOrEmpty(Editor.Text))
        {
            var text = Editor.Text;
            int targetLineNum = Math.Max(1, item.LineNumber ?? 1);

            int currentLine = 1;
            int lineStartPos = 0;
            for (int i = 0; i < text.Length && currentLine < targetLineNum; i++)
            {
                if (text[i] == '\n')
                {
                    currentLine++;
                    lineStartPos = i + 1;
                }
            }

            int lineEndPos = text.IndexOf('\n', lineStartPos);
            if (lineEndPos < 0) lineEndPos = text.Length;
            int lineLength = Math.Max(0, lineEndPos - lineStartPos);
            // A trailing '\r' from CRLF text is left out of the selection.
            if (lineLength > 0 && text[lineStartPos + lineLength - 1] == '\r') lineLength--;

            Editor.Focus();
            Editor.Select(lineStartPos, lineLength);
            try
            {
                Editor.ScrollToLine(Math.Max(0, targetLineNum - 2));
            }
            catch { }
        }

        SetStatus(ExportText.JumpedToLine(item.LineNumber ?? 1, item.FieldPath), Theme.Warning);
    }

    /// <summary>匯出互動式 3D 網路報告 HTML。</summary>
    internal void OnExportInteractive3dHtml(object sender, RoutedEventArgs e)
    {
        // Export needs either a run envelope or editor text, and then a run whose scene holds at
        // least one node.
        if (_envelope is null && string.IsNullOrWhiteSpace(Editor?.Text))
        {
            SetStatus(ExportText.Html3dNeedProject, Theme.Warning);
            return;
        }
        if (!EnvelopeHasSceneNodes())
        {
            SetStatus(ExportText.Html3dNeedRun, Theme.Warning);
            return;
        }

        var projTitle = GetCurrentProjectDisplayTitle(forUi: false);
        var dlg = new SaveFileDialog
        {
            Title = ExportText.Html3dDialogTitle,
            Filter = ExportText.Html3dFilter,
            DefaultExt = ".html",
            FileName = SanitizeFilePart(projTitle) + "_3D互動展示.html",
        };
        if (UiFileDialogs.Show(dlg, this) != true) return;
        try
        {
            ExportInteractive3dHtmlToFile(dlg.FileName);
            // The size is shown in whole KiB and is never below 1, so a very small file still
            // reports 1.
            var len = Math.Max(1L, new System.IO.FileInfo(dlg.FileName).Length / 1024);
            // A note is appended only when the ortho drape exists and forbids embedding.
            var planNote = Scene.OrthoDrape is { EmbeddingInExportPermitted: false } ? Engine3dText.NlscNotEmbedded : null;
            SetStatus(ExportText.Html3dExported(dlg.FileName, len) + (planNote != null ? " | " + planNote : ""), Theme.Success);
            // 匯出完成後以預設程式開啟（無人值守測試模式略過）
            if (!IsUnattendedTestMode)
            {
                // Opening the file with its default handler is best effort; a failure is ignored
                // because the file is already written.
                try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
            }
        }
        catch (Exception ex)
        {
            SetStatus(ExportText.Html3dFailed(OsErrorText.Describe(ex)), Theme.Danger);
        }
    }

    /// <summary>審核摘要匯出統計：(總項,OK,NG,未判)。</summary>
    internal static (int Total, int Pass, int Fail, int Undetermined) ExportCheckTallies(IEnumerable<string> verdicts)
    {
        // Only "OK", "NG" and "—" are counted, and other verdicts are left out of the total; for
        // example, OK, NG, — and "" give (3, 1, 1, 1).
        int pass = 0, fail = 0, undet = 0;
        foreach (var v in verdicts)
        {
            if (v == "OK") pass++;
            else if (v == "NG") fail++;
            else if (v == "—") undet++;
        }
        return (pass + fail + undet, pass, fail, undet);
    }

    private bool EnvelopeHasSceneNodes()
    {
        // Returns true only when the envelope root is an object whose "scene" object has a
        // non-empty "nodes" array.
        if (_envelope?.RootElement is { ValueKind: JsonValueKind.Object } root
            && root.TryGetProperty("scene", out var s)
            && s.ValueKind == JsonValueKind.Object
            && s.TryGetProperty("nodes", out var nodes)
            && nodes.ValueKind == JsonValueKind.Array)
        {
            return nodes.GetArrayLength() > 0;
        }
        return false;
    }

    /// <summary>將互動式計算書 HTML 以指定繁中檔名（UTF-8）寫入；供測試與匯出路徑共用。</summary>
    public void ExportInteractive3dHtmlToFile(string filePath)
    {
        // The HTML has no printer, so a fixed A4 size is used only to build the options from which
        // the project metadata is read.
        var visualOptions = BuildCurrentPrintOptions(new Size(793.7, 1122.5));
        var regulationBadges = CollectActiveRegulationBadges();
        var tally = ExportCheckTallies(_checks.Select(c => c.Verdict));
        var embedCtx = new InteractiveHtml3dExporter.ExportMetadata
        {
            ProjectName = !string.IsNullOrWhiteSpace(visualOptions.ProjectName)
                ? visualOptions.ProjectName!
                : GetCurrentProjectDisplayTitle(forUi: false),
            Location = visualOptions.Location,
            Engineer = !string.IsNullOrWhiteSpace(visualOptions.Engineer) ? visualOptions.Engineer! : visualOptions.Designer,
            ExportDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            IsLicensed = Licensed && Exportable,
            TotalChecks = tally.Total,
            PassedChecks = tally.Pass,
            FailedChecks = tally.Fail,
            UndeterminedChecks = tally.Undetermined,
            ToolCount = ReferralBoardPanel.CoreToolCount(),
            RegulationBadges = regulationBadges,
            HudLanguage = UiI18n.CurrentLanguage,
            OrthoDrape = Scene.OrthoDrape,
            ExternalBimMeshes = Scene.ImportedBimModels.SelectMany(b => b.TacticalMeshes).ToList(),
            ProjectToml = Editor?.Text,
        };
        // A WorkingJson failure passes null to the exporter instead of stopping the export.
        JsonNode? workingJson = null;
        try { workingJson = WorkingJson(); } catch { }
        InteractiveHtml3dExporter.ExportToFile(filePath, _envelope?.RootElement, workingJson, embedCtx);
    }
    #endregion
}
