
/*
 * Provides the localized labels, tooltips, summary lines and button texts for the parameter
 * sign-off and QC note window. Each member passes Chinese, English and Japanese variants through P
 * to UiI18n.Pick. Members that take parameters insert states, paths, names and counts into all
 * three variants before one is picked. Several members return fragments that begin with their own
 * separator, such as the Tip members after TipHead, SummaryQcGate, the indented Summary count
 * lines, RunCount and RunId. ValueShown is the only member with its own branching, and it
 * translates stored values through CoreText.Pick.
 */
namespace HydroStudio;

/// <summary>Display strings for the parameter sign-off record (English / Japanese localization).</summary>
internal static class SignoffText
{
    /// <summary>
    /// All three variants are evaluated before UiI18n.Pick is called, and every member keeps the
    /// argument order zh, en, ja.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string StateUnconfirmed => P("未確認", "Unconfirmed", "未確認");
    public static string StateChangedAfterLock => P("鎖定後已變更", "Changed after lock", "ロック後に変更あり");
    public static string StateChangedAfterConfirm => P("確認後已變更", "Changed after confirmation", "確認後に変更あり");
    public static string StateConfirmed => P("已確認", "Confirmed", "確認済み");
    public static string StateLocked => P("已鎖定", "Locked", "ロック済み");
    public static string FailedLegend => P("關聯檢核不符合", "Related check failing", "関連する照査が不適合");

    /// <summary>
    /// The state label comes first and the failing count after it; zh and ja join them with a
    /// full-width semicolon, English with "; ".
    /// </summary>
    public static string StateWithFailed(string state, int count)
        => P($"{state}；關聯檢核不符合 {count} 項", $"{state}; {count} related check(s) failing", $"{state}；関連する照査の不適合 {count} 件");

    /// <summary>
    /// Returns a fragment that opens with its own separator (a full-width semicolon in zh and ja,
    /// "; " in English), so it can follow a state label directly.
    /// </summary>
    public static string FromOrigin(string origin) => P("；來自" + origin, "; from " + origin, "；出典：" + origin);

    public static string RoleDesigner => P("設計", "Designer", "作成者");
    public static string RoleChecker => P("校核", "Checker", "照査者");
    public static string RoleApprover => P("核定", "Approver", "承認者");

    public static string QcClosed => P("已結案", "Closed", "完了");
    public static string QcReplied => P("已回覆", "Replied", "回答済み");
    public static string QcAwaiting => P("待回覆", "Awaiting reply", "回答待ち");

    /// <summary>
    /// zh and ja wrap the role in full-width parentheses with no space, while English adds a space
    /// and ASCII parentheses; for example, author "A" and role "Checker" give "A (Checker)".
    /// </summary>
    public static string AuthorWithRole(string author, string role)
        => P(author + "（" + role + "）", author + " (" + role + ")", author + "（" + role + "）");

    /// <summary>
    /// Unlike RoleDesigner, RoleChecker and RoleApprover, these item texts keep the lowercase token
    /// designer, checker or approver in every language, with the translated gloss after it.
    /// </summary>
    public static string RoleItemDesigner => P("designer 設計", "designer (design)", "designer（作成）");
    public static string RoleItemChecker => P("checker 校核", "checker (check)", "checker（照査）");
    public static string RoleItemApprover => P("approver 核定", "approver (approval)", "approver（承認）");

    public static string SectionSwc => P("水土保持", "Soil and water conservation", "水土保持");
    public static string SectionOutflow => P("出流管制", "Runoff control", "流出抑制");
    public static string SectionGeotech => P("大地", "Geotechnics", "地盤の項目");
    public static string SectionTerrain => P("地形", "Terrain", "地形");
    public static string SectionFlood2d => P("二維淹水", "2D flooding", "2 次元浸水");
    public static string SectionCarbon => P("工程碳排", "Construction carbon", "工事の CO2 排出");
    public static string SectionScenarios => P("方案比較", "Scenario comparison", "ケース比較");
    public static string SectionSweeps => P("敏感度分析", "Sensitivity analysis", "感度分析");
    public static string SectionOverrides => P("技師裁量覆寫", "Engineer's discretionary overrides", "技師裁量による上書き");
    public static string SectionVars => P("變數", "Variables", "変数");
    public static string SectionJurisdiction => P("規範體系", "Design code system", "設計基準の体系");
    public static string SectionEarthwork => P("土石方平衡", "Earthwork balance", "土量バランス");
    public static string SectionSiteWater => P("基地保水", "Site water retention", "敷地の保水");

    /// <summary>
    /// For example, label "Variables" and count 12 give "Variables (12)" in English; zh and ja use
    /// full-width parentheses with no space.
    /// </summary>
    public static string GroupHeading(string label, int count) => P($"{label}（{count}）", $"{label} ({count})", $"{label}（{count}）");

    /// <summary>Translates display values (design-basis strings such as a flow method name).
    /// Quoted text values are translated inside the quotes.</summary>
    public static string ValueShown(string value)
    {
        // In Chinese mode, and for null or empty values, the input is returned unchanged, so
        // CoreText.Pick is reached only for non-empty values in another language.
        if (UiI18n.IsZh || string.IsNullOrEmpty(value)) return value;
        // A value counts as quoted only if it has at least two characters and both ends are double
        // quotes; a lone quote character is passed whole.
        bool quoted = value.Length >= 2 && value[0] == '"' && value[^1] == '"';
        var inner = quoted ? value[1..^1] : value;
        // For example, a value written as "abc" inside double quotes sends abc to CoreText.Pick,
        // and the result is wrapped back in quotes; unquoted values are passed through whole.
        var shown = CoreText.Pick(inner);
        return quoted ? "\"" + shown + "\"" : shown;
    }

    /// <summary>
    /// TipHead is the only tooltip piece without a leading newline; TipBasis, TipOrigin,
    /// TipFailedHead and TipMore each begin with \n, so appending them to it adds one line per
    /// piece.
    /// </summary>
    public static string TipHead(string path, string value, string state)
        => P($"{path}\n值：{value}\n狀態：{state}", $"{path}\nValue: {value}\nStatus: {state}", $"{path}\n値：{value}\n状態：{state}");

    /// <summary>
    /// The confirmer and time are shown as "by (at)", with full-width parentheses in zh and ja.
    /// </summary>
    public static string TipBasis(string basis, string by, string at)
        => P($"\n依據：{basis}\n確認：{by}（{at}）", $"\nBasis: {basis}\nConfirmed by: {by} ({at})", $"\n根拠：{basis}\n確認：{by}（{at}）");

    public static string TipOrigin(string origin)
        => P("\n來源：" + origin + "（須複核佐證依據）", "\nSource: " + origin + " (the supporting basis must be reviewed)", "\n出典：" + origin + "（裏付けの根拠を要確認）");

    public static string TipFailedHead => P("\n關聯檢核不符合：", "\nRelated checks failing:", "\n関連する照査の不適合：");
    public static string TipMore(int count) => P($"\n（另 {count} 項）", $"\n({count} more)", $"\n（ほか {count} 件）");

    public static string UndoStep => P("參數簽證確認", "Parameter sign-off", "パラメータ確認");
    public static string WindowTitle => P("參數簽證確認與品管批註", "Parameter Sign-off & QC Notes", "パラメータ確認と品質指摘");
    public static string LibWarningLegend => P("自訂資料逾期或轄區不符（黃框）", "Custom data expired or jurisdiction mismatch (yellow border)", "カスタムデータの期限切れ・管轄不一致（黄枠）");
    public static string EnforceGate => P("啟用簽證確認閘門（未通過時計算書標示為試算草稿）", "Enable the sign-off gate (if not passed, the calculation report is marked as a trial draft)", "確認ゲートを有効にする（不合格の場合、計算書を試算ドラフトと表示）");

    /// <summary>Perspective filter checkbox: hides empty cells of modules not in the current perspective;
    /// cells for modules with data stay visible.</summary>
    public static string PerspectiveFilter(string perspective)
        => P("🎯 依當前標案視角過濾無關空模組（" + perspective + "；取消勾選顯示全部）",
             "🎯 Hide empty modules not used by the current perspective (" + perspective + "; uncheck to show all)",
             "🎯 現在の案件ビューで使わない空のモジュールを非表示（" + perspective + "。チェックを外すとすべて表示）");

    /// <summary>Perspective filter tooltip.</summary>
    public static string PerspectiveFilterTip
        => P("預設僅顯示當前標案視角啟用模組與本案已填資料模組之蜂巢格，隱藏空白無關模組；取消勾選即可查看全系統全部 305+ 格參數。",
             "By default only cells for modules enabled in the current perspective and modules with data in this project are shown, hiding empty unrelated modules; uncheck to see all 305+ parameter cells.",
             "既定では、現在の案件ビューで有効なモジュールと、このプロジェクトでデータを入力済みのモジュールのセルのみを表示し、空の無関係なモジュールを隠します。チェックを外すと全 305 以上のパラメータセルを表示します。");

    public static string BasisLabel => P("依據（文號、鑽孔、圖號、條文）", "Basis (doc. no., borehole, drawing, article)", "根拠（文書番号、ボーリング、図面番号、条文）");
    public static string ConfirmerLabel => P("確認人", "Confirmed by", "確認者");
    public static string ReasonLabel => P("變更事由（已鎖定者改值時必填）", "Reason for change (required for locked values)", "変更理由（ロック済みの値を変更する場合は必須）");
    public static string ColPath => P("參數路徑", "Parameter path", "パラメータのパス");
    public static string ColValue => P("現值", "Current value", "現在値");
    public static string ColStatus => P("狀態", "Status", "状態");
    public static string ColBasis => P("依據", "Basis", "根拠");
    public static string ColConfirmer => P("確認人", "Confirmed by", "確認者");
    public static string ColConfirmedAt => P("確認時間", "Confirmed at", "確認日時");
    public static string HoneycombTab => P("參數確認蜂巢圖", "Parameter Sign-off Honeycomb", "パラメータ確認ハニカム図");
    public static string QcTargetLabel => P("對象（參數路徑、圖號）", "Target (parameter path, drawing no.)", "対象（パラメータのパス、図面番号）");
    public static string QcRoleLabel => P("角色", "Role", "役割");
    public static string QcTextLabel => P("批註／回覆內容", "Note / reply", "指摘／回答の内容");
    public static string ColQcId => P("編號", "No.", "番号");
    public static string ColQcTarget => P("對象", "Target", "対象");
    public static string ColQcAuthor => P("批註人（角色）", "Author (role)", "指摘者（役割）");
    public static string ColQcText => P("批註內容", "Note", "指摘内容");
    public static string ColQcReply => P("回覆", "Reply", "回答");
    public static string ColQcStatus => P("狀態", "Status", "状態");
    public static string QcTab => P("品管批註", "QC Notes", "品質指摘");

    // Statistics line: split into two parts (perspective-enabled modules and whole-project full system).
    public static string SummaryPerspective(int shown, int total, int unconfirmed, int stale, int confirmed, int locked, int hidden)
        => P($"當前視角啟用模組參數 {shown} / 全案 {total} 項（未確認 {unconfirmed}、確認後已變更 {stale}、已確認 {confirmed}、已鎖定 {locked}；另有 {hidden} 項屬其他模組，取消勾選可檢視全部）",
             $"Parameters in modules of the current perspective: {shown} of {total} in the project ({unconfirmed} unconfirmed, {stale} changed after confirmation, {confirmed} confirmed, {locked} locked; {hidden} more belong to other modules, uncheck to see all)",
             $"現在のビューで有効なモジュールのパラメータ {shown} / 全体 {total} 件（未確認 {unconfirmed}、確認後に変更 {stale}、確認済み {confirmed}、ロック済み {locked}。ほかに他モジュールの {hidden} 件があり、チェックを外すとすべて表示）");

    /// <summary>
    /// Counts are shown as received; nothing here makes the four state counts sum to total.
    /// </summary>
    public static string SummaryAll(int total, int unconfirmed, int stale, int confirmed, int locked)
        => P($"列管參數 {total} 項：未確認 {unconfirmed}、確認後已變更 {stale}、已確認 {confirmed}、已鎖定 {locked}",
             $"Tracked parameters: {total} ({unconfirmed} unconfirmed, {stale} changed after confirmation, {confirmed} confirmed, {locked} locked)",
             $"管理対象のパラメータ {total} 件：未確認 {unconfirmed}、確認後に変更 {stale}、確認済み {confirmed}、ロック済み {locked}");

    /// <summary>
    /// Starts with a semicolon and ends with a full stop, so it reads as a continuation clause
    /// after a summary line; gate is inserted verbatim.
    /// </summary>
    public static string SummaryQcGate(int open, string gate)
        => P($"；未結案品管批註 {open} 筆。閘門：{gate}。", $"; {open} open QC note(s). Gate: {gate}.", $"；未完了の品質指摘 {open} 件。ゲート：{gate}。");

    /// <summary>
    /// The English variants are lowercase, which suits a mid-sentence slot such as the one after
    /// "Gate:" in SummaryQcGate.
    /// </summary>
    public static string GateOff => P("未啟用", "off", "無効");
    public static string GateDraft => P("未通過（計算書將標示為試算草稿）", "not passed (the calculation report will be marked as a trial draft)", "不合格（計算書を試算ドラフトと表示します）");
    public static string GatePassed => P("通過", "passed", "合格");

    public static string SummaryOrphans(int count)
        => P($"\u3000另有 {count} 筆紀錄所指參數已不存在。", $"  {count} record(s) refer to parameters that no longer exist.", $"\u3000ほかに、指すパラメータが存在しない記録が {count} 件あります。");

    public static string SummaryFailed(int count)
        => P($"\u3000關聯檢核不符合之參數 {count} 項（緋紅；依最近一次計算結果）。", $"  {count} parameter(s) with failing related checks (crimson; based on the latest calculation).", $"\u3000関連する照査が不適合のパラメータ {count} 件（濃い赤。最新の計算結果による）。");

    public static string SummaryLibWarnings(int count)
        => P($"\u3000自訂資料逾期或轄區不符之參數 {count} 項（黃框）。", $"  {count} parameter(s) with expired custom data or jurisdiction mismatch (yellow border).", $"\u3000カスタムデータの期限切れ・管轄不一致のパラメータ {count} 件（黄枠）。");

    /// <summary>
    /// RunCount and RunId use full-width parentheses in zh and ja, but in English they add a
    /// leading space before ASCII parentheses; for example, count 3 gives " (3)".
    /// </summary>
    public static string RunCount(int count) => P($"（{count} 項）", $" ({count})", $"（{count} 件）");
    public static string RunId(string id) => P("（" + id + "）", " (" + id + ")", "（" + id + "）");
    public static string NextPendingButton => P("下一個待確認", "Next pending", "次の未確認");
    public static string NoPending => P("已無待確認參數", "No parameters left to confirm", "未確認のパラメータはありません");
    public static string ConfirmSelectedButton => P("確認所選", "Confirm selected", "選択を確認");
    public static string SelectParamsFirst => P("請先選取參數", "Select parameters first", "先にパラメータを選択してください");
    public static string ConfirmedSelected => P("已確認所選參數", "Confirmed the selected parameters", "選択したパラメータを確認しました");
    public static string ConfirmAllButton => P("確認全部待確認", "Confirm all pending", "未確認をすべて確認");

    /// <summary>
    /// The same wording is used for any count, with "(s)" covering the English plural.
    /// </summary>
    public static string ConfirmAllPrompt(int count)
        => P($"將以同一依據確認 {count} 項參數。請確定每一項均已核對實測資料或規範依據。", $"{count} parameter(s) will be confirmed with the same basis. Make sure each one has been checked against measured data or the code basis.", $"{count} 件のパラメータを同じ根拠で確認します。それぞれ実測データまたは基準の根拠と照合済みであることを確かめてください。");

    public static string ConfirmAllCaption => P("確認全部待確認", "Confirm All Pending", "未確認をすべて確認");
    public static string ConfirmedAll => P("已確認全部待確認參數", "Confirmed all pending parameters", "未確認のパラメータをすべて確認しました");
    public static string LockSelectedButton => P("鎖定所選（校核）", "Lock selected (checker)", "選択をロック（照査）");
    public static string LockedSelected => P("已鎖定所選參數", "Locked the selected parameters", "選択したパラメータをロックしました");
    public static string GoToParamButton => P("前往參數", "Go to parameter", "パラメータへ移動");
    public static string PruneButton => P("清除失效紀錄", "Remove stale records", "無効な記録を削除");
    public static string Pruned => P("已清除所指參數不存在之紀錄", "Removed records whose parameters no longer exist", "パラメータが存在しない記録を削除しました");
    public static string GateEnabled => P("已啟用閘門", "Gate enabled", "ゲートを有効にしました");
    public static string GateDisabled => P("已停用閘門", "Gate disabled", "ゲートを無効にしました");
    public static string AddNoteButton => P("新增批註", "Add note", "指摘を追加");
    public static string NoteAdded => P("已新增品管批註", "QC note added", "品質指摘を追加しました");
    public static string ReplyButton => P("回覆所選", "Reply to selected", "選択に回答");
    public static string Replied => P("已回覆", "Replied", "回答しました");
    public static string SelectNoteFirst => P("請先選取批註", "Select a note first", "先に指摘を選択してください");
    public static string CloseNoteButton => P("結案所選（校核或核定）", "Close selected (checker or approver)", "選択を完了（照査者または承認者）");
    public static string NoteClosed => P("已結案", "Closed", "完了しました");
}
