/*
 * Holds the runtime messages of the engineering toolbox in Chinese, English and Japanese, grouped
 * into the shared interface, the parameter bridge, the window UI and element creation. Each member
 * builds all three variants, splicing in names, counts, paths and error text supplied by the
 * caller, and hands them to UiI18n.Pick through P. No member keeps state, and every getter and
 * method rebuilds its text on each call. Two members branch before picking: UndeterminedBasis on
 * an empty basis and ElementCreated on the placeholder count. The using directive serves only the
 * IEnumerable parameter of CreateNotes.
 */
using System.Collections.Generic;

namespace HydroStudio;

// 工程工具箱（ToolboxWindow／ToolboxSketch／ToolboxParameterBridge）執行期訊息之中日英三語字串。
internal static class ToolboxText
{
    /// <summary>
    /// The parameter order is Chinese, English, Japanese, matching the helper in the rebar text
    /// class. All three arguments are evaluated before the pick, so every variant is built even
    /// though only one is used.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ---------- 共用介面 ----------
    public static string UndoConfirmPlaceholders(int count) =>
        P($"確認並解除 {count} 項工具佔位標記", $"Confirm and clear {count} toolbox placeholder mark(s)", $"ツールの仮置き値マーク {count} 件を確認・解除");

    public static string CrumbRoot => P("工程速算工具箱", "Engineering Toolbox", "技術計算ツール");
    public static string HeaderHintDefault =>
        P("支援四則算式與單位後綴（如 45cm、2%）· 自動記憶輸入", "Supports expressions & unit suffixes · Auto-remembers inputs", "四則演算・単位換算対応 · 入力自動記憶");
    /// <summary>
    /// The basis is inserted verbatim. The Japanese label here is 基準, while WithBasis, QuickRefTip
    /// and BasisLine use 根拠.
    /// </summary>
    public static string HeaderBasisHint(string basis) =>
        P("依據：" + basis + " · 支援算式與單位換算", "Basis: " + basis + " · Expressions & unit conversion", "基準：" + basis + " · 数式・単位換算対応");
    public static string PromoteButton => P("↗ 轉入試作畫布", "↗ Promote to Scratchpad", "↗ 試作キャンバスへ展開");
    public static string PromoteButtonTip =>
        P("將本工具目前參數一鍵升維帶入免建案試作畫布（或直接建立專案元件），延續幾何與水理／大地檢核", "Carry this tool's current parameters into a no-project scratchpad (or create a project element directly) and continue with the geometry and hydraulic/geotechnical checks", "このツールの現在のパラメータを、プロジェクト不要の試作キャンバスへワンクリックで展開します（またはプロジェクト要素を直接作成）。形状と水理・地盤の照査を引き続き行えます");
    public static string PromoteButtonName => P("轉入試作畫布", "Promote to scratchpad", "試作キャンバスへ展開");
    public static string RaftWizardButton => P("🏢 筏基抽排精靈", "🏢 Raft Pump Wizard", "🏢 べた基礎排水ウィザード");
    public static string RaftWizardTip =>
        P("開啟「都會建築地下室筏基分倉滯洪 ＋ N+1 機械抽水機排放 ＋ LID 保水折抵」互動配算精靈", "Open the interactive sizing wizard for “urban basement raft-foundation compartment detention + N+1 mechanical pump discharge + LID retention credit”", "「都市建築地下のべた基礎区画貯留 ＋ N+1 機械ポンプ排水 ＋ LID 保水控除」の対話型配分計算ウィザードを開きます");
    public static string RaftWizardName => P("都會筏基分倉抽排精靈", "Urban raft-foundation detention & pumping wizard", "都市べた基礎区画貯留・排水ウィザード");
    public static string RebarHubButton => P("🔩 六大配筋工作台 ▾", "🔩 Rebar Workbench ▾", "🔩 配筋ワークベンチ ▾");
    public static string RebarHubTip =>
        P("快速切換六大新結構配筋模組（箱涵剛架、水池水密、扶壁擋土牆、群樁樁帽、圓樁 P-M、連續壁開挖、透過型梳子壩）與懸臂擋土牆", "Quickly switch between the six new structural rebar modules (box culvert frame, watertight tank, counterfort retaining wall, pile cap, circular pile P-M, diaphragm wall excavation, open-type slit dam) and the cantilever retaining wall", "6 つの新しい構造配筋モジュール（ボックスカルバート剛結枠、水密貯留槽、控え壁式擁壁、パイルキャップ、円形杭 P-M、地中連続壁掘削、透過型スリット砂防堰堤）と片持ち梁式擁壁をすばやく切り替えます");
    public static string RebarHubName => P("六大結構配筋即時試算工作台", "Structural rebar live-trial workbench (six modules)", "構造配筋リアルタイム試算ワークベンチ（6 モジュール）");
    /// <summary>
    /// Prefixes the title with a filled bullet and appends a "current" marker. The title itself is
    /// not localized here and is shown exactly as passed.
    /// </summary>
    public static string RebarQuickPillActive(string title) =>
        P("● " + title + "（目前使用中）", "● " + title + " (current)", "● " + title + "（使用中）");
    /// <summary>
    /// Unlike FixInputFirst, this variant names the scratchpad promotion as the blocked action. The
    /// error text follows the prefix unchanged.
    /// </summary>
    public static string FixInputBeforePromote(string error) =>
        P("請先修正工具箱欄位輸入錯誤後再轉入試作畫布：" + error, "Fix the toolbox input errors before promoting to the scratchpad: " + error, "試作キャンバスへ展開する前に、ツール箱の入力エラーを修正してください：" + error);

    public static string FixInputFirst(string error) =>
        P("請先修正輸入錯誤：" + error, "Fix the input errors first: " + error, "先に入力エラーを修正してください：" + error);

    /// <summary>
    /// The title goes inside quotation marks and the count into the parameter total. Only the
    /// English wording says "parameters" regardless of the count, so a count of 1 reads "1
    /// parameters".
    /// </summary>
    public static string PromotedToScratchpad(string title, int count) =>
        P($"已將「{title}」參數轉入試作畫布（共 {count} 項參數）", $"Promoted “{title}” parameters to the scratchpad ({count} parameters)", $"「{title}」のパラメータを試作キャンバスに展開しました（{count} 項目）");

    /// <summary>
    /// Like PromotedToScratchpad, but it reports a prepared package of SI parameters rather than a
    /// completed promotion. The count therefore refers to the package.
    /// </summary>
    public static string PromotePayloadReady(string title, int count) =>
        P($"已備妥「{title}」升維參數封包（共 {count} 項 SI 參數）；開啟專案後可一鍵建立元件或於試作畫布展開。",
          $"The parameter package for “{title}” is ready ({count} SI parameters). Open a project to create an element in one click, or expand it on the scratchpad.",
          $"「{title}」の展開用パラメータ一式（SI パラメータ {count} 項目）を準備しました。プロジェクトを開くとワンクリックで要素を作成でき、試作キャンバスでも展開できます。");

    public static string ToolDefsLoadFailed(string error) =>
        P("工具定義載入失敗：" + error, "Failed to load the tool definitions: " + error, "ツール定義の読み込みに失敗しました：" + error);

    /// <summary>
    /// The newline keeps the basis on its own line below the text. An empty basis still produces
    /// the label line, with nothing after the label.
    /// </summary>
    public static string WithBasis(string text, string basis) =>
        P(text + "\n依據：" + basis, text + "\nBasis: " + basis, text + "\n根拠：" + basis);

    // ---------- ToolboxParameterBridge（工具對引擎的同名專案元件對應） ----------
    public static string UnknownTool(string name) =>
        P("未知工程工具：" + name, "Unknown engineering tool: " + name, "不明な技術計算ツールです：" + name);

    /// <summary>
    /// The Japanese variant uses interpolation while the others concatenate. The tool and key still
    /// appear in the same order in all three.
    /// </summary>
    public static string NoSuchField(string tool, string key) =>
        P("工具 " + tool + " 無欄位 " + key, "Tool " + tool + " has no field " + key, $"ツール {tool} に欄 {key} はありません");

    /// <summary>
    /// The list of available markets is fixed text in all three variants. If the set of supported
    /// codes changes, all three strings must be edited here.
    /// </summary>
    public static string UnsupportedMarket(string code) =>
        P("不支援之計算市場「" + code + "」（可用：tw、en、us、ja）", "Unsupported calculation market “" + code + "” (available: tw, en, us, ja)", "未対応の計算市場「" + code + "」です（使用可能：tw、en、us、ja）");

    // ---------- ToolboxWindow UI 文案 ----------
    public static string InputTipDefault =>
        P("支援四則算式（如 32.5 - 1.8）、坡比（如 1:1.5、5%）與單位換算（如 1.8tf/m3、2.5kgf/cm2、36mm/hr）",
          "Supports arithmetic (e.g. 32.5 - 1.8), slope ratios (e.g. 1:1.5, 5%) and unit conversion (e.g. 1.8tf/m3, 2.5kgf/cm2, 36mm/hr)",
          "四則演算（例：32.5 - 1.8）、勾配比（例：1:1.5、5%）、単位換算（例：1.8tf/m3、2.5kgf/cm2、36mm/hr）に対応");

    /// <summary>
    /// The help text comes first, then a newline and the note on supported input. An empty help
    /// string leaves the output starting with that newline.
    /// </summary>
    public static string InputTipWithHelp(string help) =>
        P(help + "\n（支援算式、坡比 1:1.5 與單位換算如 tf/m³、kgf/cm²、cm/s、m/day）",
          help + "\n(Supports expressions, slope ratios such as 1:1.5 and unit conversion such as tf/m³, kgf/cm², cm/s, m/day)",
          help + "\n（数式、勾配比 1:1.5、tf/m³・kgf/cm²・cm/s・m/day などの単位換算に対応）");

    /// <summary>
    /// The title and citation go on separate lines. The citation sits under the basis label, the
    /// same layout as WithBasis.
    /// </summary>
    public static string QuickRefTip(string title, string citation) =>
        P("規範／手冊速查帶入：" + title + "\n依據：" + citation, "Quick reference from codes/manuals: " + title + "\nBasis: " + citation, "基準・便覧の早見表から反映：" + title + "\n根拠：" + citation);
    /// <summary>
    /// The count is the number of fields the group apply will fill. QuickRefSingleOnly offers the
    /// single-field alternative, showing the field and its value.
    /// </summary>
    public static string QuickRefGroupApply(int count) =>
        P($"⚡ 一鍵整組帶入本工具土壤參數（共 {count} 欄）", $"⚡ Apply the whole soil parameter set to this tool ({count} fields)", $"⚡ このツールの土質パラメータを一括反映（{count} 欄）");
    public static string QuickRefSingleOnly(string field, string value) =>
        P($"僅帶入此欄（{field} = {value}）", $"Apply to this field only ({field} = {value})", $"この欄のみ反映（{field} = {value}）");
    /// <summary>
    /// QuickRefGroupApplied and QuickRefApplied differ only in the whole-set wording. Both attach
    /// the citation after a dash.
    /// </summary>
    public static string QuickRefGroupApplied(string label, string citation) =>
        P("工具箱已整組帶入「" + label + "」— 依據：" + citation, "Applied the full “" + label + "” set to the toolbox — basis: " + citation, "ツール箱に「" + label + "」を一括反映しました — 根拠：" + citation);
    public static string QuickRefApplied(string label, string citation) =>
        P("工具箱已帶入「" + label + "」— 依據：" + citation, "Applied “" + label + "” to the toolbox — basis: " + citation, "ツール箱に「" + label + "」を反映しました — 根拠：" + citation);

    public static string CopyFormulaTip =>
        P("複製標題、計算式、結果、檢核與依據（純文字），可貼入 Word 或 Excel",
          "Copy the title, formulas, results, checks and basis as plain text for pasting into Word or Excel",
          "タイトル・計算式・結果・照査・根拠をテキストでコピーします（Word や Excel に貼り付け可）");

    public static string ResetTip =>
        P("清除本工具上次輸入記憶並還原預設參數", "Clear this tool's remembered inputs and restore the default parameters", "このツールの前回入力の記憶を消去し、初期値に戻します");

    public static string CopySketchTip =>
        P("以 300 DPI 白底複製此工具幾何斷面圖至剪貼簿，可直接貼入 Word",
          "Copy this tool's section sketch to the clipboard at 300 DPI on a white background, ready to paste into Word",
          "このツールの断面図を白背景・300 DPI でクリップボードにコピーします（Word にそのまま貼り付け可）");

    /// <summary>
    /// Both copy confirmations are constants, and neither takes a resolution parameter. The 300 and
    /// 96 DPI figures live only in this text.
    /// </summary>
    public static string SketchCopied300 =>
        P("已複製 300 DPI 工程工具幾何斷面圖至剪貼簿", "Copied the tool section sketch (300 DPI) to the clipboard", "ツールの断面図（300 DPI）をクリップボードにコピーしました");
    public static string SketchCopiedTrial =>
        P("已複製 96 DPI 試用評估浮水印預覽圖至剪貼簿；啟用涵蓋本工具領域之正式授權後可輸出 300 DPI 純白底無浮水印報告圖。",
          "Copied a 96 DPI preview with the trial-edition watermark to the clipboard. Activate a full license covering this tool's discipline to export 300 DPI report figures on a white background without the watermark.",
          "評価版の透かし入り 96 DPI プレビュー画像をクリップボードにコピーしました。このツールの分野を含む正式ライセンスを有効にすると、透かしなし・白背景の 300 DPI 報告用図を出力できます。");
    /// <summary>
    /// SketchCopyFailed, EngineError and ClipboardFailed all append the caller's error text
    /// unchanged after a localized prefix.
    /// </summary>
    public static string SketchCopyFailed(string error) =>
        P("無法複製圖面：" + error, "Could not copy the sketch: " + error, "図面をコピーできません：" + error);

    public static string EngineError(string error) =>
        P("計算核心錯誤：" + error, "Calculation engine error: " + error, "計算エンジンのエラー：" + error);

    /// <summary>
    /// Four apply tooltips cover four cases: no project open, create or overwrite, overwrite only,
    /// and no matching element. They are separate members, so the caller chooses which one to show.
    /// </summary>
    public static string ApplyTipNoProject =>
        P("需先開啟專案（或點擊右上角「↗ 轉入試作畫布」免開專案升維試作）", "Open a project first (or click “↗ Promote to Scratchpad” at the top right to try it without a project)", "先にプロジェクトを開いてください（または右上の「↗ 試作キャンバスへ展開」でプロジェクトなしに試算できます）");
    /// <summary>
    /// The element kind is inserted into the sentence in each language. The kind itself is not
    /// translated, so the caller must already supply it in the display language.
    /// </summary>
    public static string ApplyTipCreate(string kind) =>
        P("可一鍵建立為「新" + kind + "元件」或覆寫既有同名參數（皆支援 Ctrl+Z 復原）", "Create a new " + kind + " element in one click, or overwrite existing parameters of the same name (both undoable with Ctrl+Z)", "ワンクリックで「新しい" + kind + "要素」を作成するか、同名の既存パラメータを上書きします（いずれも Ctrl+Z で元に戻せます）");
    public static string ApplyTipOverwrite =>
        P("將結果寫入目前專案之同名參數（可復原）", "Write the results to parameters of the same name in the current project (undoable)", "結果を現在のプロジェクトの同名パラメータに書き込みます（元に戻せます）");
    public static string ApplyTipNone =>
        P("本工具無對應之專案元件或參數", "This tool has no matching project element or parameter", "このツールに対応するプロジェクト要素・パラメータはありません");

    /// <summary>
    /// Each read returns a new five-element array in column order: item, computed, required,
    /// verdict, basis. Callers that index by position depend on this order. Because the array is
    /// new each time, changing it does not affect later reads.
    /// </summary>
    public static string[] CheckTableHeaders => new[]
    {
        P("項目", "Item", "項目"), P("計算值", "Computed", "計算値"), P("規定", "Required", "規定値"),
        P("判定", "Verdict", "判定"), P("依據", "Basis", "根拠"),
    };
    /// <summary>
    /// Each verdict starts with its own symbol: check for pass, cross for fail, diamond for not
    /// judged. These distinguish rows even without colour.
    /// </summary>
    public static string VerdictPass => P("✓ 符合", "✓ Pass", "✓ 適合");
    public static string VerdictFail => P("✗ 不符合", "✗ Fail", "✗ 不適合");
    public static string VerdictUndetermined => P("◇ 未判定", "◇ Not judged", "◇ 未判定");
    /// <summary>
    /// A null or empty basis selects the reason-only form. Otherwise the reason is followed by a
    /// separator (a full-width bar in Chinese and Japanese, " | " in English) and then the basis.
    /// Example: the reason "no data" with an empty basis gives "Not judged: no data". The same
    /// reason with basis "code X" gives "Not judged: no data | code X".
    /// </summary>
    public static string UndeterminedBasis(string reason, string basis) =>
        string.IsNullOrEmpty(basis)
            ? P("未判定原因：" + reason, "Not judged: " + reason, "未判定の理由：" + reason)
            : P("未判定原因：" + reason + "｜" + basis, "Not judged: " + reason + " | " + basis, "未判定の理由：" + reason + "｜" + basis);
    /// <summary>
    /// The arguments are ordered passed, not judged, failed. This differs from the order in which
    /// the verdict properties are declared (pass, fail, not judged), so two of them are easy to
    /// swap. Example: VerdictSummary(3, 1, 0) reads "3 passed, 1 not judged, 0 failed".
    /// </summary>
    public static string VerdictSummary(int p, int u, int f) =>
        P($"{p} 項合格、{u} 項未判定、{f} 項不合格", $"{p} passed, {u} not judged, {f} failed", $"適合 {p} 項目・未判定 {u} 項目・不適合 {f} 項目");
    public static string BasisLine(string basis) =>
        P("依據：" + basis, "Basis: " + basis, "根拠：" + basis);

    public static string FormulaCopied =>
        P("已複製計算式（純文字）", "Copied the calculation as plain text", "計算式をテキストでコピーしました");
    public static string ClipboardFailed(string error) =>
        P("無法存取剪貼簿：" + error, "Cannot access the clipboard: " + error, "クリップボードにアクセスできません：" + error);

    /// <summary>
    /// Takes kind, name and path in that order. The path is the project location the new element
    /// will be written to, and it is shown inside the parentheses.
    /// </summary>
    public static string CreateAsNew(string kind, string name, string path) =>
        P($"➕ 建立為新{kind}「{name}」（寫入 {path}，可復原）",
          $"➕ Create new {kind} “{name}” (writes to {path}; undoable)",
          $"➕ 新しい{kind}「{name}」として作成（{path} に書き込み、元に戻せます）");
    public static string CreateAsNewTip =>
        P("依目前工具箱輸入與計算結果新增至專案結構（合成預設值自動寫入 # @placeholder: 標記，支援 Ctrl+Z 單步復原）",
          "Add to the project structure from the current toolbox inputs and results (synthesized defaults are marked with # @placeholder: comments; undo in one step with Ctrl+Z)",
          "現在のツール箱の入力と計算結果からプロジェクト構造に追加します（合成した既定値には # @placeholder: マークを自動付与、Ctrl+Z で一括取消可）");
    public static string CreateWithCustomName(string kind) =>
        P("➕ 自訂名稱建立新" + kind + "…", "➕ Create new " + kind + " with a custom name…", "➕ 名前を指定して新しい" + kind + "を作成…");
    public static string CreateDialogTitle(string kind) =>
        P("建立新" + kind, "New " + kind, "新しい" + kind + "を作成");
    public static string CreateDialogPrompt(string kind, string path) =>
        P($"請輸入新{kind}名稱（寫入 {path}）：",
          $"Enter a name for the new {kind} (written to {path}):",
          $"新しい{kind}の名前を入力してください（{path} に書き込み）：");

    // 覆寫專案既有參數（確認與單行）
    public static string OverwriteHeader =>
        P("✎ 覆寫目前專案既有欄位：", "✎ Overwrite existing fields in the current project:", "✎ 現在のプロジェクトの既存欄を上書き：");
    /// <summary>
    /// The leading two spaces indent these lines under OverwriteHeader. OverwriteMissing reports a
    /// key with no matching project parameter.
    /// </summary>
    public static string OverwriteMissing(string label, string key) =>
        P($"  {label}：目前專案無「{key}」參數", $"  {label}: the current project has no “{key}” parameter", $"  {label}：現在のプロジェクトに「{key}」パラメータはありません");
    public static string ValueNotSet => P("未填", "not set", "未入力");
    /// <summary>
    /// Shows the current value first and the new value second. The label and path are inserted as
    /// given.
    /// </summary>
    public static string OverwriteItem(string label, string path, string current, string value) =>
        P($"  {label} → {path}（目前 {current}，改為 {value}）",
          $"  {label} → {path} (now {current}, change to {value})",
          $"  {label} → {path}（現在 {current}、{value} に変更）");

    // CreateAsNew（ToolboxParameterBridge）執行期訊息
    public static string VerifyBeforeCreate =>
        P("請先確認工具箱計算無誤後再建立專案元件", "Make sure the toolbox calculation has no errors before creating a project element", "ツール箱の計算にエラーがないことを確認してからプロジェクト要素を作成してください");
    public static string CreateNotSupported =>
        P("本工具不支援直接建立專案元件", "This tool cannot create a project element directly", "このツールはプロジェクト要素を直接作成できません");
    /// <summary>
    /// Each variant calls string.Join separately, so the notes sequence is enumerated three times
    /// and should be a reusable collection. A null sequence makes string.Join throw
    /// ArgumentNullException. Each result begins with its own separator so it can be appended
    /// directly after another message. An empty sequence still yields the "Notes:" label.
    /// </summary>
    public static string CreateNotes(IEnumerable<string> notes) =>
        P("；附註：" + string.Join("；", notes), " Notes: " + string.Join("; ", notes), "；注記：" + string.Join("；", notes));
    public static string NotCarried(string item) =>
        P("未帶入專案：" + item, "Not carried into the project: " + item, "プロジェクトに取り込まない項目：" + item);
    /// <summary>
    /// Q arrives as an already formatted string, and the m³/s unit is fixed in the text. The
    /// message says the tool's single flow is not written to the project, while the inlet geometry
    /// is.
    /// </summary>
    public static string InletCondition(string q) =>
        P("計算條件：專案以二維淹水模擬之街溝流量計算本進水口之截流（工具之單一流量 Q = " + q + $" m³/s 不寫入專案）；進水口型式、尺寸、阻塞率與街溝斷面已帶入",
          "Calculation conditions differ: the project computes the interception of this inlet from the gutter flow of the 2D flood simulation (the tool's single flow Q = " + q + " m³/s is not written to the project); the inlet type, dimensions, clogging factor and gutter section are carried over",
          "計算条件の違い：プロジェクトではこの雨水ますの捕捉量を二次元氾濫シミュレーションの街渠流量で計算します（ツールの単一流量 Q = " + q + " m³/s はプロジェクトに書き込みません）。ますの形式・寸法・目詰まり率・街渠断面は取り込み済みです");
    /// <summary>
    /// Mirrors InletCondition for outlets. The single design head h is passed as formatted text in
    /// metres.
    /// </summary>
    public static string OutletCondition(string h) =>
        P("計算條件：專案以滯洪池水位演算計算本出水工各時刻之出流量（工具以單一設計水頭 h = " + h + $" m 求尺寸）；出水工尺寸與流量係數已帶入",
          "Calculation conditions differ: the project computes the discharge of this outlet at each time step by pond stage routing (the tool sized it for a single design head h = " + h + " m); the outlet dimensions and discharge coefficient are carried over",
          "計算条件の違い：プロジェクトではこの放流施設の各時刻の流出量を調整池の水位計算で求めます（ツールは単一の設計水頭 h = " + h + " m で寸法を決定）。放流施設の寸法と流量係数は取り込み済みです");
    /// <summary>
    /// The project's rainfall value comes before the tool's input. Swapping the two arguments would
    /// label each value as the other's.
    /// </summary>
    public static string RainfallCondition(string project, string tool) =>
        P($"計算條件：專案採既有 [swc.rainfall] 之年平均降雨量 {project} mm 計算降雨強度（工具輸入 {tool} mm 不寫入專案），結果與工具不同屬預期",
          $"Calculation conditions differ: the project computes rainfall intensity from the mean annual rainfall {project} mm of its existing [swc.rainfall] (the tool input {tool} mm is not written to the project), so results differing from the tool are expected",
          $"計算条件の違い：プロジェクトでは既存の [swc.rainfall] の年平均降水量 {project} mm で降雨強度を計算します（ツールの入力 {tool} mm はプロジェクトに書き込みません）。ツールと結果が異なるのは想定どおりです");
    public static string CoreElementMissing =>
        P("計算核心未回傳專案元件", "The calculation core returned no project element", "計算コアがプロジェクト要素を返しませんでした");
    /// <summary>
    /// The parameters are (expected, got). The Chinese and Japanese sentences mention got first,
    /// but the argument order is the same in every language.
    /// </summary>
    public static string CoreSectionMismatch(string expected, string got) =>
        P($"核心匯出之區段 {got} 與本工具之專案區段 {expected} 不符",
          "The core exported section " + got + " does not match this tool's project section " + expected,
          $"コアが出力した区分 {got} はこのツールのプロジェクト区分 {expected} と一致しません");
    public static string NoCreateRule(string tool) =>
        P("工具「" + tool + "」尚未定義元件建立規則", "No element creation rule is defined for tool “" + tool + "”", "ツール「" + tool + "」の要素作成ルールは未定義です");
    public static string CreateFailed(string kind, string error) =>
        P("無法建立" + kind + "元件：" + error, "Could not create the " + kind + " element: " + error, kind + "要素を作成できません：" + error);
    public static string UndoAddElement(string kind, string name) =>
        P("工具箱新增" + kind + "：" + name, "Toolbox: add " + kind + " " + name, "ツール箱で" + kind + "を追加：" + name);
    /// <summary>
    /// Any placeholder count of zero or less selects the short form, so a negative count is treated
    /// like zero. Example: 0 gives the plain confirmation, while 2 adds "2 synthesized
    /// placeholder(s) to verify before certification".
    /// </summary>
    public static string ElementCreated(string kind, string name, string path, int placeholders) =>
        placeholders <= 0
            ? P($"已由工具箱建立新{kind}「{name}」（{path}；可按 Ctrl+Z 單步復原、F5 重算）",
                $"Created new {kind} “{name}” from the toolbox ({path}; Ctrl+Z to undo, F5 to recalculate)",
                $"ツール箱から新しい{kind}「{name}」を作成しました（{path}；Ctrl+Z で一括取消、F5 で再計算）")
            : P($"已由工具箱建立新{kind}「{name}」（{path}，含 {placeholders} 項合成佔位標記待簽證前核實；可按 Ctrl+Z 單步復原、F5 重算）",
                $"Created new {kind} “{name}” from the toolbox ({path}; {placeholders} synthesized placeholder(s) to verify before certification; Ctrl+Z to undo, F5 to recalculate)",
                $"ツール箱から新しい{kind}「{name}」を作成しました（{path}、技師認証前に確認が必要な仮置き値 {placeholders} 件；Ctrl+Z で一括取消、F5 で再計算）");
    /// <summary>
    /// The Japanese variant is built by concatenation and the others by interpolation. All three
    /// show the path, an equals sign and the value.
    /// </summary>
    public static string ValueApplied(string path, string value) =>
        P($"已帶入 {path} = {value}（尚未存檔，可復原）", $"Applied {path} = {value} (not saved yet; undoable)", path + " = " + value + $" を反映しました（未保存、元に戻せます）");
}
