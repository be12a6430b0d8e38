/*
 * Supplies the user-facing text of the parameter operations panel, its model tree, lens banner,
 * context menus and slope condition palette, in Traditional Chinese, English and Japanese. Each
 * member builds all three variants and passes them to the private helper P, which hands them to
 * UiI18n.Pick to choose one. Because every member is an expression-bodied property or method,
 * nothing is cached: each access builds the strings and calls Pick again, so the text follows
 * whatever language is current at that moment. English text that contains a count goes through the
 * private helper En, which uses the singular noun only when the count is exactly 1. SoilName is
 * the one member that tests UiI18n.IsZh and IsEn directly, and it supplies Japanese soil names
 * from a key table.
 */
namespace HydroStudio;

/// <summary>
/// Shared trilingual (繁體中文 / English / 日本語) UI strings for the parameter
/// operations panel and its sub-dialogs.
/// </summary>
internal static class ParamOpsText
{
    /// <summary>繁中 / English / 日本語 pick.</summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>Pluralize an English noun.</summary>
    private static string En(int n, string one, string many) => n == 1 ? "1 " + one : $"{n} " + many;

    // ══════════════════ Parameter palette & menus ══════════════════

    // Palette row values
    public static string PaletteDefault(string defaultText) => P("預設 " + defaultText, "Default " + defaultText, "既定 " + defaultText);
    /// <summary>
    /// Shown for a parameter that has no value. PaletteDefault above instead puts the localized
    /// word for default before the caller's text, so a default text of "0.5" gives "Default 0.5" in
    /// English.
    /// </summary>
    public static string PaletteUnset => P("未填（預設）", "Not set (default)", "未入力（既定）");
    /// <summary>
    /// PaletteOn and PaletteOff keep the literal true or false in every language, so the boolean
    /// value stays visible next to the translated word.
    /// </summary>
    public static string PaletteOn => P("開啟 (true)", "On (true)", "オン (true)");
    public static string PaletteOff => P("關閉 (false)", "Off (false)", "オフ (false)");
    public static string PaletteDefaultChoice => P("預設", "Default", "既定");
    public static string PaletteBlank => P("（空白）", "(blank)", "（空白）");
    /// <summary>
    /// Handles the singular itself instead of calling En. A count of 1 gives "1 item", 3 gives "3
    /// items", and 0 gives "0 items", because only exactly 1 takes the first branch. Chinese and
    /// Japanese use the same counter word in both branches.
    /// </summary>
    public static string PaletteItems(int count) => count == 1 ? P("1 項", "1 item", "1 件") : P($"{count} 項", $"{count} items", $"{count} 件");
    public static string PaletteElement => P("元件", "Element", "要素");

    // Context menu items
    public static string MenuResetAll => P("還原全部參數", "Reset all parameters", "すべてのパラメータを元に戻す");
    public static string MenuSaveScenario => P("存為比較方案…", "Save as comparison scenario…", "比較ケースとして保存…");
    /// <summary>
    /// The emoji prefixes are part of the label and are the same in all three languages. Labels
    /// that open a dialog end with an ellipsis.
    /// </summary>
    public static string MenuChangeCompare => P("⚖️ 變更設計專案檔比對工具…", "⚖️ Design change comparison…", "⚖️ 設計変更プロジェクト比較ツール…");
    public static string MenuRaftPump => P("🏢 都會筏基分倉滯洪與抽排配算精靈…", "🏢 Urban raft-foundation detention & pump sizing wizard…", "🏢 都市型べた基礎分室貯留・ポンプ容量算定ウィザード…");
    public static string MenuMyTemplates => P("我的常用範本…", "My templates…", "マイテンプレート…");
    public static string MenuElementTables => P("📊 同類元件屬性總表與批次改值", "📊 Property table & batch edit for same-type elements", "📊 同種要素の属性一覧・一括変更");
    public static string MenuShowSliders => P("顯示數值拉桿", "Show value sliders", "数値スライダーを表示");
    /// <summary>
    /// MenuShowSlidersTip and MenuCompactTip are tooltips for the menu labels just before them. The
    /// 24 px figure is display text only, and nothing in this class uses it for sizing.
    /// </summary>
    public static string MenuShowSlidersTip => P("未開啟時，拉桿只在編輯該列時出現", "When off, a slider appears only while that row is being edited", "オフの場合、スライダーはその行の編集中のみ表示されます");
    public static string MenuCompact => P("緊湊模式（一屏更多參數）", "Compact mode (more parameters per screen)", "コンパクト表示（1 画面により多くのパラメータ）");
    public static string MenuCompactTip => P("列高約 24 px，提示列改於滑鼠停留時顯示", "Rows are about 24 px high; hint lines appear on mouse hover", "行の高さは約 24 px。ヒント行はマウスを重ねたときに表示します");
    public static string MenuExpandGroups => P("全部展開群組", "Expand all groups", "すべてのグループを展開");
    public static string MenuCollapseGroups => P("全部收合群組", "Collapse all groups", "すべてのグループを折りたたむ");

    // Save preset
    public static string PresetNotAllowed => P("此項目無法存為範本", "This item cannot be saved as a template", "この項目はテンプレートとして保存できません");
    public static string PresetDialogTitle => P("存為我的常用範本", "Save as my template", "マイテンプレートとして保存");
    /// <summary>
    /// The kind argument is inserted unchanged inside the parentheses of each variant. The prompt
    /// warns that a template saved under an existing name replaces it.
    /// </summary>
    public static string PresetNamePrompt(string kind) =>
        P("範本名稱（" + kind + "；同名者覆蓋）：",
          "Template name (" + kind + "; a template with the same name is overwritten):",
          "テンプレート名（" + kind + "。同名のものは上書きされます）：");
    /// <summary>
    /// The Chinese variant is built by concatenation, while English and Japanese use interpolation.
    /// All three embed the name twice: once quoted, and once after the star marker the user will
    /// look for under the reference element list.
    /// </summary>
    public static string PresetSaved(string name) =>
        P("已存為範本「" + name + "」：新增同類元件時於「參考元件」選用 ⭐ " + name,
          $"Saved as template “{name}”: when adding an element of this type, choose ⭐ {name} under “Reference element”",
          $"テンプレート「{name}」として保存しました：同種の要素を追加するとき「参照要素」で ⭐ {name} を選択してください");
    /// <summary>
    /// The caller's error text is appended as-is after the localized prefix, so the error keeps
    /// whatever language it was produced in.
    /// </summary>
    public static string PresetSaveFailed(string error) => P("無法儲存範本：" + error, "Could not save the template: " + error, "テンプレートを保存できません：" + error);

    // Perspective switcher
    public static string PerspectiveRetainedNote(int count, string badge) =>
        P($"（另自動保護保留 {count} 個「{badge}」群組）",
          " (also kept visible: " + En(count, "group", "groups") + " with entered data)",
          $"（入力済みデータのあるグループ {count} 件も自動的に表示を維持）");
    /// <summary>
    /// retainedNote is concatenated straight after the title with no separator. For that reason the
    /// English PerspectiveRetainedNote starts with a space, while the Chinese and Japanese notes
    /// open with a full-width parenthesis.
    /// </summary>
    public static string PerspectiveSwitched(string title, string retainedNote) =>
        P("🎯 已切換標案情境視角：" + title + retainedNote,
          "🎯 Switched project perspective: " + title + retainedNote,
          "🎯 案件ビューを切り替えました：" + title + retainedNote);
    /// <summary>
    /// Only the English variant pluralizes the module count through En. A count of 1 gives "(1
    /// module enabled)" and 4 gives "(4 modules enabled)"; the other languages print the number
    /// directly.
    /// </summary>
    public static string CustomPerspectiveApplied(int modules) =>
        P($"🎯 已套用自訂標案視角（啟用 {modules} 個模組）",
          "🎯 Applied a custom project perspective (" + En(modules, "module", "modules") + " enabled)",
          $"🎯 カスタム案件ビューを適用しました（{modules} モジュールを有効化）");
    public static string PerspectiveMenuHeader =>
        P("🎯 標案情境視角切換器（非破壞式收合 · 含已填資料自動保留保護）",
          "🎯 Project perspective (non-destructive hiding · groups with entered data stay visible)",
          "🎯 案件ビューの切替（非破壊的な折りたたみ・入力済みデータは自動で表示を維持）");
    /// <summary>
    /// CustomPerspectiveActive is the label for a custom perspective that is in effect, and it
    /// carries the module count. CustomPerspectiveChoose below is the label without a count. Both
    /// keep the ⑦ marker.
    /// </summary>
    public static string CustomPerspectiveActive(int modules) =>
        P($"⑦ 自訂專屬視角組合…（目前啟用 {modules} 個模組）",
          "⑦ Custom perspective… (" + En(modules, "module", "modules") + " enabled)",
          $"⑦ カスタムビューの組合せ…（現在 {modules} モジュールを有効化）");
    public static string CustomPerspectiveChoose => P("⑦ 勾選自訂專屬視角組合…", "⑦ Choose a custom perspective…", "⑦ カスタムビューの組合せを選択…");
    /// <summary>
    /// As in PerspectiveRetainedNote, only the Chinese variant shows the badge text. The English
    /// and Japanese variants describe the retained groups in fixed words and ignore badge.
    /// </summary>
    public static string PerspectiveRetainedMenu(int count, string badge) =>
        P($"🛡 目前已自動保留 {count} 個非屬本視角但「{badge}」之群組",
          "🛡 Kept visible: " + En(count, "group", "groups") + " outside this perspective with entered data",
          $"🛡 このビューの対象外でも入力済みデータのあるグループ {count} 件を自動的に表示しています");
    /// <summary>
    /// In Chinese the caller's badge comes back unchanged, so the caller supplies the Chinese
    /// wording. In other languages the fixed text chosen through P is returned instead.
    /// </summary>
    public static string RetainedBadge(string zhBadge) => UiI18n.IsZh ? zhBadge : P("本案含已填資料", "Has entered data", "入力済みデータあり");

    // ══════════════════ Top search, lens banner, collapsible tree ══════════════════

    // Lens banner / same-type table
    public static string NoElementsForTable(string elementName) =>
        P("「" + elementName + "」目前尚無元件可於總表編輯。",
          "There are no “" + elementName + "” elements to edit in the table yet.",
          "「" + elementName + "」には一覧で編集できる要素がまだありません。");
    /// <summary>
    /// ShowAll and ShowAllTip label the lens banner's reset control. The tip says the control
    /// clears both single-element focus and multi-selection focus.
    /// </summary>
    public static string ShowAll => P("顯示全部", "Show all", "すべて表示");
    public static string ShowAllTip => P("取消單一元件或多選聚焦，恢復顯示全專案參數清單", "Clear the element or multi-selection focus and show the full project parameter list", "要素の選択・複数選択を解除し、プロジェクト全体のパラメータ一覧に戻します");
    public static string CompareButton => P("⚖️ 變更比對", "⚖️ Compare", "⚖️ 変更比較");
    /// <summary>
    /// The article number and the ±20% and +20% to -10% thresholds are display text only; no check
    /// in this class applies them.
    /// </summary>
    public static string CompareButtonTip => P("開啟「變更設計專案檔比對工具」：選取原核定版與變更設計版 .toml，依第 19 條自動檢核數量 ±20% 與斷面 +20%～-10%", "Open the design change comparison tool: choose the approved and the design-change .toml files to check quantities (±20%) and sections (+20% to -10%) under Article 19", "設計変更プロジェクト比較ツールを開きます：承認版と設計変更版の .toml を選び、第 19 条に基づき数量 ±20%、断面 +20%～-10% を自動照査します");

    // Collapsible element model tree
    public static string ExpandTreeTip => P("展開全部模型樹分類", "Expand all model tree categories", "モデルツリーの分類をすべて展開");
    public static string CollapseTreeTip => P("收合全部模型樹分類", "Collapse all model tree categories", "モデルツリーの分類をすべて折りたたむ");
    /// <summary>
    /// A true value for open gives the ▾ glyph for the expanded state, and false gives ▸ for the
    /// collapsed state. The rest of the label is the same in both states.
    /// </summary>
    public static string TreeToggle(bool open) => open ? P("▾ 🌲 元件模型樹", "▾ 🌲 Model tree", "▾ 🌲 要素モデルツリー") : P("▸ 🌲 元件模型樹", "▸ 🌲 Model tree", "▸ 🌲 要素モデルツリー");
    public static string TreeToggleTip => P("點擊收合／展開階層式專案元件模型樹；點擊節點可立即收斂下方為單一元件專屬屬性表單，雙擊聚焦至地圖或剖面", "Click to collapse / expand the project element model tree; click a node to narrow the list below to that element's properties, double-click to focus it on the map or section", "クリックで要素モデルツリーを折りたたみ／展開します。ノードをクリックすると下の一覧をその要素の属性に絞り込み、ダブルクリックで地図または断面に移動します");

    // Filter box / splitter / node hover
    public static string TreeFilterTip => P("快速篩選元件名稱、代號或工程類型（如 D-2、邊坡、人孔、擋土牆）", "Filter elements by name, ID or type (e.g. D-2, slope, manhole, retaining wall)", "要素の名称・記号・種類で絞り込みます（例：D-2、斜面、マンホール、擁壁）");
    /// <summary>
    /// The English placeholder shortens the click and double-click hints that TreeFilterTip and
    /// TreeToggleTip spell out in full.
    /// </summary>
    public static string TreeFilterPlaceholder => P("篩選模型樹元件（單擊看屬性 · 雙擊定位視圖）", "Filter model tree (click: props · dbl-click: locate)", "ツリー絞り込み（クリック：属性／ダブル：位置）");
    public static string TreeFilterClearTip => P("清除模型樹篩選", "Clear the model tree filter", "モデルツリーの絞り込みを解除");
    public static string SplitterTip => P("上下拖曳調整「元件模型樹」與「屬性表單」高度比例", "Drag up or down to resize the model tree and the property form", "上下にドラッグしてモデルツリーと属性フォームの高さを調整");
    public static string TreeFocusTip => P("定位並聚焦至地圖或剖面視圖", "Locate and focus on the map or section view", "地図または断面ビューで位置を表示");
    public static string TreeAddTip => P("新增一個同類工程元件", "Add an element of the same type", "同種の要素を追加");
    public static string TreeTableTip => P("開啟同類元件橫向屬性總表（批次編輯）", "Open the property table for this element type (batch edit)", "同種要素の属性一覧を開く（一括編集）");
    public static string TreeCopyTip => P("複製此元件", "Duplicate this element", "この要素を複製");
    public static string TreeDeleteTip => P("刪除此元件（可 Ctrl+Z 復原）", "Delete this element (Ctrl+Z to undo)", "この要素を削除（Ctrl+Z で元に戻せます）");
    /// <summary>
    /// TreeBadgeElements and TreeBadgeParams follow the same pattern as PaletteItems: the singular
    /// branch is used only when count is exactly 1. So 1 gives "1 element" and 12 gives "12
    /// elements".
    /// </summary>
    public static string TreeBadgeElements(int count) => count == 1 ? P("1 元件", "1 element", "1 要素") : P($"{count} 元件", $"{count} elements", $"{count} 要素");
    public static string TreeBadgeParams(int count) => count == 1 ? P("1 參數", "1 parameter", "1 パラメータ") : P($"{count} 參數", $"{count} parameters", $"{count} パラメータ");

    // Lens (reveal) banner
    public static string TreeSelectSource => P("模型樹選取", "Model tree", "モデルツリーで選択");
    /// <summary>
    /// These label how an element came to be focused in the lens banner: picked in the model tree,
    /// or selected after being duplicated.
    /// </summary>
    public static string CopySelectSource => P("複製選取", "Duplicated", "複製して選択");
    public static string ShowAllParams => P("⬅ 顯示全部專案參數", "⬅ Show all parameters", "⬅ すべてのパラメータを表示");
    public static string ShowAllParamsTip => P("退出單一元件專屬屬性表單，恢復顯示全專案所有參數（Esc）", "Leave the element property form and show all project parameters (Esc)", "要素の属性フォームを閉じ、プロジェクトの全パラメータを表示します（Esc）");
    public static string FieldFilterTip => P("在此元件（或已選集合）屬性內快速篩選欄位名稱，不會清除目前元件選取狀態！", "Filter field names within this element (or selection) without clearing the current selection!", "この要素（または選択中の集合）の属性内で項目名を絞り込みます。現在の選択は解除されません！");
    public static string FieldFilterPlaceholder => P("在此元件屬性內搜尋欄位…", "Search fields in this element…", "この要素の項目を検索…");
    /// <summary>
    /// In English the count is pluralized through En, so 2 gives "(2 elements selected)". Chinese
    /// and Japanese print the bare number.
    /// </summary>
    public static string MultiSelectTitle(int count) => P($"⬚ 多物件批次檢視（已選取 {count} 項元件）", "⬚ Multi-selection (" + En(count, "element", "elements") + " selected)", $"⬚ 複数選択の一括表示（{count} 要素を選択中）");
    public static string BatchTableButton => P("📊 批次表格編輯", "📊 Batch table edit", "📊 一覧で一括編集");
    public static string BatchTableTip => P("開啟同類元件橫向屬性總表並自動預選已框選項目，支援批次設值／加減／乘倍率", "Open the property table for this element type with the selected items preselected; set, add or multiply values in batch", "同種要素の属性一覧を開き、選択中の項目を自動選択します。一括で値の設定・加減・乗算ができます");
    /// <summary>
    /// The count appears in parentheses in all three languages and is not pluralized, so the
    /// wording is the same for 1 and for many.
    /// </summary>
    public static string BatchDeleteButton(int count) => P($"🗑 批次刪除 ({count})", $"🗑 Delete selected ({count})", $"🗑 一括削除 ({count})");
    public static string BatchDeleteTip => P("一次刪除目前已選取之所有陣列元件（單一復原步驟，支援 Ctrl+Z）", "Delete all selected elements at once (one undo step, Ctrl+Z)", "選択中の要素をまとめて削除します（Ctrl+Z 1 回で元に戻せます）");
    /// <summary>
    /// Only the English variant pluralizes fields, through En. prefix is shown unchanged after the
    /// path label in every language.
    /// </summary>
    public static string ElementFormSubtitle(int fields, string prefix) => P($"專屬屬性表單（共 {fields} 欄位）· 路徑：{prefix}", "Element property form (" + En(fields, "field", "fields") + ") · Path: " + prefix, $"要素の属性フォーム（{fields} 項目）· パス：{prefix}");
    public static string LocateButton => P("🎯 視圖定位", "🎯 Locate", "🎯 表示位置へ");
    public static string LocateTip => P("將地圖縮放至此元件，或切換至對應邊坡／結構剖面視圖", "Zoom the map to this element, or switch to its slope / structure section view", "地図をこの要素へズームするか、対応する斜面・構造物の断面ビューに切り替えます");
    public static string AddButton => P("＋ 新增", "＋ Add", "＋ 追加");
    /// <summary>
    /// elementName is appended in Chinese and English but placed before the verb in Japanese,
    /// following each language's word order.
    /// </summary>
    public static string AddElementTip(string elementName) => P("新增" + elementName, "Add " + elementName, elementName + "を追加");
    public static string TableButton => P("📊 同類總表", "📊 Table", "📊 同種一覧");
    public static string TableTip => P("開啟同類元件橫向屬性總表", "Open the property table for this element type", "同種要素の属性一覧を開く");
    public static string CopyButton => P("📋 複製", "📋 Duplicate", "📋 複製");
    public static string ReverseButton => P("⇄ 反轉方向", "⇄ Reverse", "⇄ 向きを反転");
    public static string ReverseTip => P("對調管段起訖節點並反轉路徑折點順序（支援 Ctrl+Z）", "Swap the start and end nodes and reverse the vertex order (Ctrl+Z to undo)", "始点・終点ノードを入れ替え、折れ点の順序を反転します（Ctrl+Z で元に戻せます）");
    public static string DeleteButton => P("🗑 刪除", "🗑 Delete", "🗑 削除");
    public static string DeleteTip => P("刪除此元件（支援 Ctrl+Z）", "Delete this element (Ctrl+Z to undo)", "この要素を削除（Ctrl+Z で元に戻せます）");

    // Tree context menu
    public static string FocusedNoGeometry(string label) =>
        P("已聚焦「" + label + "」屬性表單（此項目無平面座標或剖面圖）",
          "Showing the “" + label + "” property form (this item has no plan coordinates or section view)",
          "「" + label + "」の属性フォームを表示しました（この項目には平面座標・断面図がありません）");
    public static string CtxShowForm => P("✏️ 檢視此項目專屬屬性表單", "✏️ Show this item's property form", "✏️ この項目の属性フォームを表示");
    public static string CtxFocus => P("🎯 將地圖或剖面視圖聚焦至此項目", "🎯 Focus the map or section view on this item", "🎯 地図または断面ビューでこの項目を表示");
    /// <summary>
    /// CtxAdd and CtxTable embed the caller's element name. CtxAdd places it after the verb in
    /// Chinese and English and before the verb in Japanese, and both labels end with an ellipsis.
    /// </summary>
    public static string CtxAdd(string elementName) => P("＋ 新增" + elementName + "…", "＋ Add " + elementName + "…", "＋ " + elementName + "を追加…");
    public static string CtxTable(string elementName) => P("📊 開啟「" + elementName + "」屬性總表批次編輯…", "📊 Open the “" + elementName + "” property table for batch editing…", "📊 「" + elementName + "」の属性一覧を開いて一括編集…");
    public static string CtxCopy => P("📋 複製此元件", "📋 Duplicate this element", "📋 この要素を複製");
    public static string CtxRename => P("🏷️ 重新命名（同步更新引用）…", "🏷️ Rename (updates references)…", "🏷️ 名前を変更（参照も更新）…");
    public static string CtxReverse => P("⇄ 反轉管段／折線方向", "⇄ Reverse pipe / polyline direction", "⇄ 管路・折れ線の向きを反転");
    public static string CtxSavePreset => P("⭐ 存為我的常用範本…", "⭐ Save as my template…", "⭐ マイテンプレートとして保存…");
    public static string CtxDelete => P("🗑 刪除此元件", "🗑 Delete this element", "🗑 この要素を削除");

    // Urban raft-foundation detention workshop
    public static string RaftDraftUndo => P("建立都會筏基分倉配算草稿", "Create urban raft-foundation detention draft", "都市型べた基礎分室貯留の算定ドラフトを作成");
    /// <summary>
    /// RaftDraftUndo and RaftInsertUndo are worded as names for undo steps. RaftDraftCreated,
    /// RaftAppendedAsComments and RaftAppended are status messages for three ways the snippet is
    /// delivered: inserted into the editor, appended as comments, or appended as live content.
    /// </summary>
    public static string RaftDraftCreated => P("✓ 已帶入筏基分倉面積表與抽水機控制曲線（同時已複製至剪貼簿），可於編輯器檢視微調。", "✓ Inserted the raft compartment area table and pump control curve (also copied to the clipboard); review and adjust them in the editor.", "✓ べた基礎分室の面積表とポンプ制御曲線を挿入しました（クリップボードにもコピー済み）。エディタで確認・調整できます。");
    public static string RaftInsertUndo => P("帶入都會筏基分倉與抽排配算設定", "Insert urban raft-foundation detention & pumping settings", "都市型べた基礎分室貯留・排水ポンプ設定を挿入");
    public static string RaftAppendedAsComments => P("✓ 筏基分倉配算片段已複製至剪貼簿，並以註解附加於專案檔尾端供對照替換。", "✓ The raft compartment snippet was copied to the clipboard and appended as comments at the end of the project file for comparison and replacement.", "✓ べた基礎分室の算定スニペットをクリップボードにコピーし、比較・置換用にコメントとしてプロジェクトファイル末尾に追加しました。");
    public static string RaftAppended => P("✓ 已將筏基分倉面積表與抽排曲線帶入目前專案檔尾端（支援 Ctrl+Z 復原，並已複製至剪貼簿）。", "✓ Added the raft compartment area table and pumping curve to the end of the current project file (Ctrl+Z to undo; also copied to the clipboard).", "✓ べた基礎分室の面積表と排水曲線を現在のプロジェクトファイル末尾に追加しました（Ctrl+Z で元に戻せます。クリップボードにもコピー済み）。");

    // ══════════════════ Slope condition palette (filter + SWCC builder) ══════════════════

    public static string SwccToggle => P("💧 非飽和曲線", "💧 Unsaturated curves", "💧 不飽和曲線");
    /// <summary>
    /// SwccToggle and its tip label the switch for the θ(ψ)/kr(ψ) chart. The twelve textures
    /// mentioned are the same set whose keys SoilName maps to Japanese names.
    /// </summary>
    public static string SwccToggleTip => P("展開／收合 12 種標準 USDA 土壤質地「含水量 θ(ψ) 與相對透水度 kr(ψ)」雙軸曲線即時小圖", "Show / hide the live dual-axis chart of water content θ(ψ) and relative permeability kr(ψ) for the 12 standard USDA soil textures", "USDA 標準土性 12 種の「体積含水率 θ(ψ)・比透水係数 kr(ψ)」2 軸曲線の小グラフを表示／非表示");
    public static string SlopeFilterExpandTip => P("展開過濾設定", "Expand the filter settings", "除外設定を展開");
    public static string SlopeFilterCollapseTip => P("收合／展開過濾設定", "Collapse or expand the filter settings", "除外設定の折りたたみ／展開");
    public static string SlopeFilterTitle => P("🛡️ 淺層薄皮破壞過濾（即時剖面過濾帶）", "🛡️ Shallow skin-failure filter (live section band)", "🛡️ 表層すべり除外フィルタ（断面にリアルタイム表示）");
    public static string MinDepthLabel => P("最小滑動深度 Dmin", "Min. depth Dmin", "最小すべり深 Dmin");
    /// <summary>
    /// The 0.0 to 5.0 m range is display text only; nothing in this class clamps the slider value.
    /// </summary>
    public static string MinDepthTip => P("拖動拉桿即時於左側剖面圖繪出半透明琥珀色「淺層薄皮破壞過濾帶」（0.0 ～ 5.0 m），排除無凝聚力貼坡假極值", "Drag to draw the translucent amber shallow-failure filter band (0.0–5.0 m) on the section view, excluding spurious minima from cohesionless surface slips", "スライダーを動かすと左の断面図に半透明の琥珀色で「表層すべり除外帯」（0.0 ～ 5.0 m）を表示し、粘着力のない表層すべりによる見かけの最小値を除外します");
    public static string MinVolumeLabel => P("最小滑動體積 Vmin", "Min. volume Vmin", "最小すべり土量 Vmin");
    /// <summary>
    /// The unit is per unit width, m³/m, and is written the same way in every language.
    /// </summary>
    public static string MinVolumeTip => P("設定單位寬度最小滑動土體積過濾門檻（m³/m），與最小深度共同標示於剖面過濾帶", "Minimum sliding volume per unit width (m³/m) used as a filter threshold; shown on the section band together with the minimum depth", "単位幅あたりの最小すべり土量の除外しきい値（m³/m）です。最小深さとともに断面の除外帯に表示します");
    public static string SlopeNumber(int n) => P($"邊坡 #{n}", $"Slope #{n}", $"斜面 #{n}");
    public static string SwccApplyButton => P("寫入參數", "Apply to parameters", "パラメータに書込み");
    public static string SwccApplyTip => P("將目前所選標準土壤質地之飽和透水係數 Ks 與 van Genuchten 參數（θs、θr、α、n）一鍵寫入此邊坡滲流／入滲設定", "Write the saturated hydraulic conductivity Ks and van Genuchten parameters (θs, θr, α, n) of the selected standard texture into this slope's seepage / infiltration settings", "選択中の標準土性の飽和透水係数 Ks と van Genuchten パラメータ（θs、θr、α、n）を、この斜面の浸透流・浸透設定に書き込みます");
    public static string SwccTitle => P("💧 非飽和土壤水分與透水曲線", "💧 Unsaturated soil water & permeability curves", "💧 不飽和土の水分特性・透水曲線");
    public static string SwccComboTip => P("選取 USDA 12 種標準土壤質地（Carsel & Parrish 1988）即時預覽含水量 θ(ψ) 與相對透水係數 kr(ψ) 雙軸曲線", "Choose one of the 12 standard USDA soil textures (Carsel & Parrish 1988) to preview the water content θ(ψ) and relative permeability kr(ψ) curves", "USDA 標準土性 12 種（Carsel & Parrish 1988）から選び、体積含水率 θ(ψ) と比透水係数 kr(ψ) の 2 軸曲線をプレビューします");
    /// <summary>
    /// SwccCustomItem labels the combo entry for user-entered parameters. GardnerModel,
    /// GardnerCustom and VgCustom label the Gardner and van Genuchten alternatives. The model names
    /// stay untranslated in every language.
    /// </summary>
    public static string SwccCustomItem => P("自訂 van Genuchten / Gardner 參數", "Custom van Genuchten / Gardner parameters", "van Genuchten / Gardner パラメータを指定");
    public static string GardnerModel => P("Gardner 指數模式", "Gardner exponential model", "Gardner 指数モデル");
    public static string GardnerCustom => P("Gardner 自訂", "Gardner (custom)", "Gardner（指定値）");
    public static string VgCustom => P("自訂 vG 參數", "Custom vG parameters", "vG パラメータ（指定値）");
    /// <summary>
    /// Names the undo step. texture is quoted with 「」 in Chinese and Japanese and with typographic
    /// quotes in English.
    /// </summary>
    public static string ApplyTextureUndo(string texture) => P("套用標準土壤質地「" + texture + "」參數", "Apply standard soil texture “" + texture + "” parameters", "標準土性「" + texture + "」のパラメータを適用");
    /// <summary>
    /// All three variants use interpolation. Only the English field count is pluralized through En,
    /// so 1 gives "1 field updated" and 5 gives "5 fields updated". slopeNo is shown after # in
    /// every language.
    /// </summary>
    public static string TextureApplied(string texture, int slopeNo, int fields) =>
        P($"已將「{texture}」非飽和參數套用至邊坡 #{slopeNo}（共更新 {fields} 欄，按 F5 重算）",
          $"Applied the “{texture}” unsaturated parameters to slope #{slopeNo} ({En(fields, "field", "fields")} updated; press F5 to recalculate)",
          $"「{texture}」の不飽和パラメータを斜面 #{slopeNo} に適用しました（{fields} 項目を更新。F5 で再計算）");
    /// <summary>
    /// Message for a slope that has no seepage_fem layer list to write into. It confirms that the
    /// chosen texture's curves are still previewed, and it keeps the literal key seepage_fem in
    /// every language.
    /// </summary>
    public static string TextureNoLayers(string texture) =>
        P("目前專案邊坡尚未展開 seepage_fem 土層清單；已於小圖即時預覽「" + texture + "」曲線。",
          "This project's slope has no seepage_fem layer list yet; the “" + texture + "” curves are previewed in the chart.",
          "このプロジェクトの斜面には seepage_fem の土層リストがまだありません。小グラフで「" + texture + "」の曲線をプレビューしています。");

    /// <summary>USDA 12 種標準土壤質地名稱（繁中為常用名；日文另附英文參考名）。</summary>
    public static string SoilName(UsdaSoilTexture t)
    {
        // Chinese returns the texture's own ComboLabel and English returns its DisplayEn, so this
        // method supplies names only for Japanese. IsZh is tested first, so Chinese wins if both
        // flags are true.
        if (UiI18n.IsZh) return t.ComboLabel;
        if (UiI18n.IsEn) return t.DisplayEn;
        // Keys must match exactly, underscores included. Any key outside these twelve falls back
        // to DisplayEn.
        string jaName = t.Key switch
        {
            "sand" => "砂土",
            "loamy_sand" => "壌質砂土",
            "sandy_loam" => "砂壌土",
            "loam" => "壌土",
            "silt_loam" => "シルト質壌土",
            "silt" => "シルト",
            "sandy_clay_loam" => "砂質埴壌土",
            "clay_loam" => "埴壌土",
            "silty_clay_loam" => "シルト質埴壌土",
            "sandy_clay" => "砂質埴土",
            "silty_clay" => "シルト質埴土",
            "clay" => "埴土",
            _ => t.DisplayEn,
        };
        // The English name is always appended in parentheses after the Japanese name. For example,
        // key "silt_loam" gives "シルト質壌土 (" followed by DisplayEn and ")".
        return jaName + " (" + t.DisplayEn + ")";
    }
}
