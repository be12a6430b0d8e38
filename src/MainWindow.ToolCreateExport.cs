/*
 * Turns the active tool's computed result into a new element in the working project JSON.
 * CreateProjectElementFromTool checks the tool output, picks the element name and the target
 * array, and builds a list of "set"/"append" ops chosen by tool name. Along the way it gathers
 * placeholder marks and user notes. It then writes the placeholder comments into the editor text
 * and trial-applies the existing `_ops` plus the new ops. Only if that trial succeeds does it
 * commit everything as one undoable batch. AppendCoreElementOps hands element generation to the
 * core export and rebases the placeholder paths the core reports; BuildLiningJson maps a lining
 * setting to the engine's object form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HydroStudio;

public partial class MainWindow
{
    // ---------- 工具輸出 → 工程元素（真正「計算並建立」） ----------

    internal bool CreateProjectElementFromTool(string? customName, out string createdPath)
    {
        // Starts empty so every failing return leaves it empty; it is set to the new element path
        // only after the trial edit succeeds.
        createdPath = "";
        if (_tool == null) return false;
        // Output is computed on demand; if the computation fails or records `_toolError`, the next
        // check stops creation before any op is built.
        if (_toolOutputDto == null) ToolCompute();
        if (_toolOutputDto == null || _toolError != null)
        {
            SetStatus(ToolboxText.VerifyBeforeCreate, Theme.Warning);
            return false;
        }
        // 只驗證一次交付基準。
        if (!PreflightOverseasToolProjectExport()) return false;

        // Gives the user-facing display name and the dotted path of the array that will receive
        // the element.
        if (!CanCreateProjectElement(_tool.Name, out string displayName, out string targetSection))
        {
            SetStatus(ToolboxText.CreateNotSupported, Theme.Warning);
            return false;
        }
        // 未指定名稱時自動命名。
        string elemName = string.IsNullOrWhiteSpace(customName)
            ? SuggestToolElementName(displayName, targetSection)
            : customName.Trim();
        // Input values keyed by input name; the reader wraps them, and the rainfall block also
        // checks them directly for "p".
        var siMap = CollectCurrentSiInputs(out _, out _);
        // Typed reads over the inputs (number, optional number, choice, flag) and the outputs.
        var reader = new ToolOutputReader { siMap = siMap, dto = _toolOutputDto };
        Func<string, double, double> ero = reader.Num;
        Func<string, double?> erp = reader.Opt;
        Func<string, string, string> erq = reader.Text;
        Func<string, bool> ers = reader.Flag;
        Func<string, double?> ert = reader.Value;
        // Snapshot taken before any op is queued; every existence check and index below reads this
        // snapshot, not the result of the new ops.
        JsonNode oldRoot = WorkingJson();
        var ops = new List<JsonObject>();
        // 占位條目的語言 = 當前工程書語言（_toolProjLang），每次建立前明確設定。
        _toolProjLang = RefNames.ContentLanguage(WorkingJson());
        var placeholders = new List<PlaceholderMark>();
        var notes = new List<string>();

        // 新元素位於目標陣列末端。
        int currentCount = (NodeAt(oldRoot, targetSection) as JsonArray)?.Count ?? 0;
        // With 3 elements already in the target array the new path is "<section>.3"; a missing
        // array counts as 0, giving "<section>.0".
        string targetElemPath = $"{targetSection}.{currentCount}";

        // 作用中 swc 區段必須有降雨量：可由工具值推導年雨量時沿用，
        // 推導不到時退回 2500 mm 並留占位。
        if (targetSection.StartsWith("swc.", StringComparison.Ordinal) && NodeAt(oldRoot, "swc.rainfall") == null)
        {
            // Only these two tools may supply the rainfall value from their "p" input.
            bool detentionRain = _tool.Name is "swc_detention" or "rain_fs";
            bool rainFromTool = detentionRain && siMap.ContainsKey("p");
            double annualRain = rainFromTool ? ero("p", 2500.0) : 2500.0;
            ops.Add(new JsonObject
            {
                ["op"] = "set", ["path"] = "swc.rainfall.annual_rainfall_mm", ["value"] = annualRain
            });
            // Marked when the value is the fallback, and also when the tool value equals 2500
            // within 1e-6, since that cannot be told apart from the fallback.
            if (!rainFromTool || Math.Abs(annualRain - 2500.0) < 1e-6)
            {
                placeholders.Add(new PlaceholderMark("swc.rainfall.annual_rainfall_mm",
                    annualRain.ToString("0.0", CultureInfo.InvariantCulture),
                    PT(
                        "水保區段必填預設年平均降雨量，簽證前請依基地鄰近雨量站歷年紀錄核實修改",
                        "Default mean annual rainfall required by the [swc] section; verify and revise it against the long-term records of the rain gauge nearest the site before sign-off",
                        "水土保持区分に必須の既定年平均降水量。署名前に近傍雨量観測所の過年度記録により確認・修正すること")));
            }
        }
        else if (_tool.Name == "swc_detention" || (_tool.Name == "rain_fs"
            && erq("pattern", "constant") == "idf"))
        {
            // 工程既有年雨量與工具值不同（或工程未填）時附註。
            double? cur = NodeAt(oldRoot, "swc.rainfall.annual_rainfall_mm") is JsonValue curNode
                && curNode.TryGetValue<double>(out var cv) ? cv : null;
            // Reached when swc.rainfall already exists or the target is not an swc section; the
            // project value is left as is, and only a note is added when it is missing or differs
            // by more than 1e-9.
            double qv = ero("p", 2500.0);
            if (!cur.HasValue || Math.Abs(cur.Value - qv) > 1e-9)
                notes.Add(ToolboxText.RainfallCondition(
                    cur?.ToString("0.#", CultureInfo.InvariantCulture) ?? "—",
                    qv.ToString("0.#", CultureInfo.InvariantCulture)));
        }

        // Each case queues ops and may add placeholders or notes; nothing is applied until the
        // trial edit after the switch.
        switch (_tool.Name)
        {
            case "wall":
                {
                    // Built locally from tool values and appended at the end of the target array.
                    var wallEl = BuildWallElementJson(elemName, ero, erp, erq, ers);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = wallEl
                    });
                    break;
                }

            case "drop":
            case "bearing":
            case "outlet_riprap":
            case "sewer_profile":
            case "drop_scour":
            case "water_tank":
            case "slope_bishop":
            case "pile_section":
            case "bridge_scour":
            case "box_culvert":
            case "counterfort":
            case "road_design":
            case "pavement_sn":
            case "pile_cap":
            case "slit_dam":
            case "wall_beam":
            case "tempworks":
                // These tools let the core engine build the element. On failure the message goes
                // to both status displays and nothing is applied.
                if (!AppendCoreElementOps(elemName, targetSection, targetElemPath,
                        ops, placeholders, notes, out string? errPlease))
                {
                    string failMsg = ToolboxText.CreateFailed(displayName, errPlease);
                    SetStatus(failMsg, Theme.Danger);
                    if (_toolStatus != null) { _toolStatus.Text = failMsg; _toolStatus.Foreground = Theme.Danger; }
                    return false;
                }
                break;

            // The three Manning tools share one ditch builder, which receives the tool name to
            // tell them apart.
            case "manning_depth" or "manning_flow" or "manning_size":
                {
                    var ditchEl = BuildDitchElementJson(_tool.Name!, elemName, targetElemPath, ero, erp, erq, ers, ert, placeholders);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = ditchEl
                    });
                    break;
                }

            case "steep_ditch":
                {
                    // Like the ditch builder, it gets the new element path so its placeholder
                    // marks point inside the new element.
                    var steepEl = BuildSteepDitchElementJson(elemName, targetElemPath, ero, erp, erq, ers, ert, placeholders);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = steepEl
                    });
                    break;
                }

            case "culvert":
                {
                    var culvertEl = BuildCulvertElementJson(elemName, ero, erp, erq);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = culvertEl
                    });
                    break;
                }

            case "check_dam":
                {
                    var damEl = BuildCheckDamElementJson(elemName, targetElemPath, ero, ers, ert, placeholders);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = damEl
                    });
                    break;
                }

            case "rain_fs":
                {
                    var rainEl = BuildRainFsSlopeElementJson(elemName, targetElemPath, ero, erq, placeholders);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = rainEl
                    });
                    break;
                }

            case "swc_detention":
                {
                    var sedEl = BuildCatchmentElementJson(elemName, targetElemPath, ero, erp, erq, placeholders);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = sedEl
                    });
                    break;
                }

            case "orifice_size":
                // Helper queues its own ops using the snapshot; the note shows input "h" (default
                // 1.5) to at most three decimals.
                AppendOrificeOutletOps(oldRoot, elemName, targetElemPath, ero, erq, ert, ops, placeholders);
                notes.Add(ToolboxText.OutletCondition(
                    ero("h", 1.5).ToString("0.###", CultureInfo.InvariantCulture)));
                break;

            case "inlet":
                // The note shows input "q" (default 0.05) to at most four decimals.
                AppendInletNodeOps(oldRoot, elemName, targetElemPath, ero, erq, ops, placeholders);
                notes.Add(ToolboxText.InletCondition(
                    ero("q", 0.05).ToString("0.####", CultureInfo.InvariantCulture)));
                break;

            case "earthwork_balance":
                // These helpers inspect the snapshot and queue their own ops instead of returning
                // one element.
                AppendEarthworkBalanceOps(oldRoot, elemName, targetElemPath, ero, erp, erq, ops, placeholders);
                break;
            case "site_water":
                AppendSiteWaterOps(oldRoot, elemName, targetElemPath, ero, erp, erq, ops, placeholders);
                break;
            case "liquefaction":
                AppendLiquefactionOps(oldRoot, elemName, targetElemPath, ero, erq, ops, placeholders);
                break;
            case "pile_lateral":
                AppendPileLateralOps(oldRoot, elemName, targetElemPath, ero, erq, ops, placeholders);
                break;
            case "excavation_base":
                {
                    var excEl = BuildExcavationBaseElementJson(elemName, targetElemPath,
                        ero, erp, erq, ers, placeholders);
                    ops.Add(new JsonObject
                    {
                        ["op"] = "append", ["path"] = targetSection, ["value"] = excEl
                    });
                    break;
                }

            // ---------- 核發申請（declaration）與現地保全 ----------
            case "outflow_screening":
            case "swc_simple_declaration":
            case "trench_sloping_osha":
                // Screening and declaration tools go through the core screening export; a failure
                // aborts with no edits applied.
                if (!AppendCoreScreeningExportOps(elemName, ops, out string? errScreenDoc))
                {
                    string failMsg = ToolboxText.CreateFailed(displayName, errScreenDoc);
                    SetStatus(failMsg, Theme.Danger);
                    if (_toolStatus != null)
                    { _toolStatus.Text = failMsg; _toolStatus.Foreground = Theme.Danger; }
                    return false;
                }
                // 簡易水保申報另附臨時沉砂設施（依開挖／未開挖分區）。
                if (_tool.Name == "swc_simple_declaration")
                {
                    var zones = new JsonArray();
                    // A zone is added only when its area is above 0. Only the excavated zone
                    // carries impervious area; a missing "am" input is written as 0.
                    double exA = ero("excavated_ha", 0);
                    double unA = ero("unexcavated_ha", 0);
                    if (exA > 0) zones.Add(new JsonObject
                    {
                        ["name"] = "excavated", ["area_ha"] = exA,
                        ["impervious_ha"] = ero("impervious_ha", 0), ["am_t_per_ha_yr"] = erp("am_excavated") ?? 0,
                        ["excavated"] = true
                    });
                    if (unA > 0) zones.Add(new JsonObject
                    {
                        ["name"] = "unexcavated", ["area_ha"] = unA,
                        ["impervious_ha"] = 0.0, ["am_t_per_ha_yr"] = erp("am_unexcavated") ?? 0,
                        ["excavated"] = false
                    });
                    // With both areas at 0 no sediment facility and no rainfall default are
                    // queued.
                    if (zones.Count > 0)
                    {
                        // 自動配名用的鍵集合直接沿用這一次快照（與插入同時點）。
                        var sedArr = NodeAt(oldRoot, "swc.sediment") as JsonArray ?? new JsonArray();
                        // 從現有數量後第一個未用的編號起編。
                        var used = new HashSet<string>(sedArr.Select(x => (x as JsonObject)?["name"]?.ToString() ?? ""));
                        // Example: existing names TS1 and TS3 give a count of 2, so numbering
                        // starts at TS3; that name is taken, so the new entry is TS4.
                        int tn = sedArr.Count + 1;
                        while (used.Contains($"TS{tn}")) tn++;
                        var zNode = new JsonObject { ["name"] = $"TS{tn}", ["facility"] = "temporary", ["zones"] = zones };
                        double? provided = erp("provided_m3");
                        // Optional capacity and depth are written only when the tool supplied
                        // them.
                        if (provided is double pv) zNode["provided_capacity_m3"] = pv;
                        double? basinD = erp("basin_depth_m");
                        if (basinD is double bd) zNode["basin_depth_m"] = bd;
                        // 水保區段未填年雨量時以 2500 mm 預設並留占位。
                        if (NodeAt(oldRoot, "swc.rainfall") == null)
                        {
                            ops.Add(new JsonObject
                            {
                                ["op"] = "set", ["path"] = "swc.rainfall.annual_rainfall_mm", ["value"] = 2500.0
                            });
                            placeholders.Add(new PlaceholderMark("swc.rainfall.annual_rainfall_mm",
                                "2500.0",
                                PT(
                                    "水保區段必填預設年平均降雨量，簽證前請依基地鄰近雨量站歷年紀錄核實修改",
                                    "Default mean annual rainfall required by the [swc] section; verify and revise it against the long-term records of the rain gauge nearest the site before sign-off",
                                    "水土保持区分に必須の既定年平均降水量。署名前に近傍雨量観測所の過年度記録により確認・修正すること")));
                        }
                        ops.Add(new JsonObject
                        {
                            ["op"] = "append", ["path"] = "swc.sediment", ["value"] = zNode
                        });
                    }
                }
                break;

            case "units":
                // The output DTO itself is passed, since this helper builds from computed outputs.
                AppendUnitConversionOps(oldRoot, elemName, _toolOutputDto, ero, erq, ops);
                break;

            // Tools that passed CanCreateProjectElement but have no case here stop with a warning
            // and leave the project untouched.
            default:
                SetStatus(ToolboxText.NoCreateRule(_tool.Name), Theme.Warning);
                return false;
        }

        // 把占位註記加入編輯文字，先以既有編輯加上本次編輯試套用。
        string autosave = BuildEditorTextWithPlaceholders(Editor.Text ?? "", WorkingText(), placeholders);
        // Trial-applies the full op history plus the new ops to the new text. No state changes
        // yet, so a failure leaves the editor and `_ops` as they were.
        if (!TryEdit(autosave, OpsArray(_ops.Concat(ops)), out _, out string? err))
        {
            string failMsg = ToolboxText.CreateFailed(displayName, err);
            SetStatus(failMsg, Theme.Danger);
            if (_toolStatus != null) { _toolStatus.Text = failMsg; _toolStatus.Foreground = Theme.Danger; }
            return false;
        }

        createdPath = targetElemPath;
        // Text change, op append, parameter rebuild and edit record form one undo step; the GUID
        // gives each creation a distinct record key.
        using (BatchEdit(ToolboxText.UndoAddElement(displayName, elemName)))
        {
            // Assigned only on a real change, so an unchanged editor gets no extra text edit.
            if (!string.Equals(Editor.Text, autosave, StringComparison.Ordinal)) Editor.Text = autosave;
            _ops.AddRange(ops);
            RebuildParams(null);
            RecordEdit(ToolboxText.UndoAddElement(displayName, elemName), "tool-create:" + Guid.NewGuid().ToString("N"));
        }
        UpdateChangedText();
        MarkInputsChanged();

        // The message reports how many placeholders were added; any notes switch the status colour
        // from success to warning.
        string msg = ToolboxText.ElementCreated(displayName, elemName, createdPath, placeholders.Count);
        if (notes.Count > 0)
        {
            msg += ToolboxText.CreateNotes(notes);
        }
        var sevColor = notes.Count > 0 ? Theme.Warning : Theme.Success;
        SetStatus(msg, sevColor);
        if (_toolStatus != null)
        {
            _toolStatus.Text = msg;
            _toolStatus.Foreground = sevColor;
        }
        return true;
    }

    /// <summary>核心主導工具的建立路徑：交引擎產生元素，成功則以指定名稱附加至陣列末端，
    /// 並轉換引擎回報的占位條目與未帶過的項目（由呼叫端累積）。</summary>
    private bool AppendCoreElementOps(
        string elemName,
        string arrayPath,
        string targetElemPath,
        List<JsonObject> ops,
        List<PlaceholderMark> placeholders,
        List<string> notes,
        out string? err)
    {
        // Starts empty so callers can format a failure message even when no export error text
        // exists.
        err = "";
        if (_tool == null) return false;
        // The payload is built from the active tool's inputs; a null payload or an error message
        // stops before any export call.
        var payload = BuildActiveToolExportPayload(out var payloadErr, out _);
        if (payload == null || payloadErr != null) { err = payloadErr ?? ""; return false; }
        var exportToolName = _tool.Name;
        string? exportErr = "";
        // One core export call in the given content language; a failure leaves its message in exportErr.
        bool Export(string lang, out JsonObject? output, Dictionary<string, object> payloadJson, string exportToolName)
        {
            // exportErr is captured by this local function and shared by both calls; the ref lets
            // RunToolExport store its failure message there.
            output = RunToolExport(exportToolName, payloadJson, lang, ref exportErr);
            return output != null;
        }
        string currentLang = UiI18n.CurrentLanguage;
        // 元素內容跟隨工程書語言；呈現給使用者的錯誤與未帶過項目跟隨介面語言。
        var exportPayload = payload;
        // The export in the project language is authoritative: its element, section and
        // placeholders are what get written.
        var dResult = Export(_toolProjLang, out var toolOut,
                payloadJson: exportPayload,
                exportToolName: exportToolName)
            ? toolOut!
            : null;
        JsonObject? presented;
        if (dResult == null) { err = exportErr ?? ""; return false; }
        // Same language: the second export is skipped. If the UI-language export fails, the
        // user-facing text falls back to the project-language result.
        if (string.Equals(currentLang, _toolProjLang, StringComparison.Ordinal))
            presented = dResult;
        else if (Export(currentLang, out var presentedOut,
                payloadJson: exportPayload,
                exportToolName: exportToolName))
            presented = presentedOut!;
        else presented = dResult;
        var p = presented;
        // The "ok" flag must be true; the error text prefers the UI-language output.
        if (dResult["ok"]?.GetValue<bool>() != true)
        {
            err = p["error"]?.ToString() ?? dResult["error"]?.ToString() ?? "";
            return false;
        }
        string coreArrayPath = dResult["target_section"]?.ToString() ?? "";
        // The core must name the same array the element is about to be appended to, or creation
        // fails.
        if (!string.Equals(coreArrayPath, arrayPath, StringComparison.Ordinal))
        {
            err = ToolboxText.CoreSectionMismatch(arrayPath, coreArrayPath);
            return false;
        }
        if (dResult["element_json"] is not JsonObject elemObj)
        {
            err = ToolboxText.CoreElementMissing;
            return false;
        }
        // A JsonNode can have only one parent, so the element is cloned before it is placed in a
        // new op object.
        var newElem = (JsonObject)elemObj.DeepClone();

        // The core's name is replaced with the chosen or suggested element name.
        newElem["name"] = elemName;
        ops.Add(new JsonObject
        {
            ["op"] = "append", ["path"] = arrayPath, ["value"] = newElem
        });

        if (dResult["placeholders"] is JsonArray phArr)
            foreach (var pObj in phArr.OfType<JsonObject>())
            {
                string oldPath = pObj["field_path"]?.ToString() ?? "";
                // Rainfall placeholders from the core are dropped; rainfall defaults are handled
                // by the caller's own swc.rainfall logic.
                if (oldPath.StartsWith("swc.rainfall", StringComparison.Ordinal)) continue;
                // The core reports paths relative to element [0] of the array, in bracket form;
                // paths outside that element are ignored.
                string elemPath = $"{arrayPath}[0]";
                if (!oldPath.StartsWith(elemPath, StringComparison.Ordinal)) continue;
                // Example: array "a.b", new path "a.b.4", core path "a.b[0].layers[1].depth"
                // becomes "a.b.4.layers.1.depth".
                string newPath = targetElemPath +
                    Regex.Replace(oldPath[elemPath.Length..], @"\[(\d+)\]", ".$1");
                placeholders.Add(new PlaceholderMark(newPath,
                    pObj["synthesized_value"]?.ToString() ?? "",
                    pObj["reason"]?.ToString() ?? ""));
            }

        // 未帶過的項目作為附註。
        if (p["omitted"] is JsonArray omittedArr)
            foreach (var n in omittedArr)
            {
                // Omitted items come from the UI-language output, so the notes match the interface
                // language.
                var note = n?.ToString();
                if (!string.IsNullOrEmpty(note)) notes.Add(ToolboxText.NotCarried(note));
            }
        return true;
    }

    /// <summary>編輯框實際建立內容：在編輯器文字末尾加上尚未標記的占位註記
    /// （已標記的路徑由 effectiveWorkingText 判定）。</summary>
    private static string BuildEditorTextWithPlaceholders(
        string rawEditorText, string effectiveWorkingText, List<PlaceholderMark> marks)
    {
        // With no marks the text comes back unchanged.
        if (marks.Count == 0) return rawEditorText;
        // Case-insensitive set; Add below also drops repeats within the new marks.
        var alreadyMarked = new HashSet<string>(
            CollectUnconfirmedPlaceholders(effectiveWorkingText).Select(p => p.Path),
            StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (var m in marks)
        {
            var path = m.Path.Trim();
            // Blank paths are skipped, as are paths already marked in the working text or earlier
            // in this list.
            if (path.Length == 0 || !alreadyMarked.Add(path)) continue;
            var safeValue = CleanPlaceholderValue(m.Value);
            // 註記用語跟隨工程書語言。
            bool eno = _toolProjLang == "en";
            // English reasons are flattened to one line and their parentheses become brackets,
            // because the line wraps the reason in ASCII parentheses; other languages use
            // CleanPlaceholderReason and full-width parentheses.
            var reason = eno
                ? m.Reason.Replace("\r", " ", StringComparison.Ordinal)
                        .Replace("\n", " ", StringComparison.Ordinal)
                        .Replace("(", "[", StringComparison.Ordinal)
                        .Replace(")", "]", StringComparison.Ordinal).Trim()
                : CleanPlaceholderReason(m.Reason);
            // Example line: "# @placeholder: swc.rainfall.annual_rainfall_mm = 2500.0 (reason)".
            lines.Add(eno
                ? $"# @placeholder: {path} = {safeValue} ({reason})"
                : $"# @placeholder: {path} = {safeValue}（{reason}）");
        }
        if (lines.Count == 0) return rawEditorText;

        // New lines use CRLF if the editor text contains any CRLF, otherwise LF.
        var newline = rawEditorText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var sb = new StringBuilder(rawEditorText);
        // The first placeholder goes on its own line; empty text gets no leading newline.
        if (sb.Length > 0 && sb[^1] != '\n') sb.Append(newline);
        foreach (var line in lines)
        {
            sb.Append(line);
            sb.Append(newline);
        }
        return sb.ToString();
    }

    /// <summary>襯砌設定轉為 engine 格式：{reinforced_concrete, concrete, material(name)}，沒有 "none"。</summary>
    private static JsonObject BuildLiningJson(string rawLining, out bool synthesized)
    {
        // The setting is trimmed before matching, and matching is case-sensitive.
        var lining = rawLining.Trim();
        switch (lining)
        {
            case "reinforced_concrete":
                synthesized = false;
                return new JsonObject { ["type"] = "reinforced_concrete" };
            case "concrete":
                synthesized = false;
                return new JsonObject { ["type"] = "concrete" };
            case "" or "none" or "custom":
                // engine 沒有「無襯砌」選項，以素混凝土襯砌計算。
                synthesized = true;
                return new JsonObject { ["type"] = "concrete" };
            default:
                synthesized = false;
                // Any other text is used as a material name, e.g. " gabion " gives {type:
                // material, name: gabion}.
                return new JsonObject { ["type"] = "material", ["name"] = lining };
        }
    }
}
