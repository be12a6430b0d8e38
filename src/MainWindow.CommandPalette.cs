/*
 * Builds the main window's command palette list and runs the parameter-panel actions that the
 * palette and the parameter menu call. BuildCommandPaletteEntries adds entries in a fixed order:
 * page navigation, project perspectives, general actions, toolbox tools, property tables, and
 * finally one entry for each parameter. Each entry carries a callback that runs only when it is
 * chosen. Parameter entries lead to JumpToParam, which clears selection, section and "only
 * set/changed" filters, expands the target's group, reapplies the filter and scrolls to the item.
 * The methods share _allParams (every parameter), the filtered _params collection,
 * ParamGroupState.Collapsed and _showSliders.
 */
using Microsoft.Win32;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace HydroStudio;

/// <summary>HydroStudio 主視窗：工具列 / 結果 / 編輯器 / 儀表板分頁 / 參數表單。</summary>
public partial class MainWindow : Window
{
    /// <summary>命令面板項目。</summary>
    internal List<CommandPaletteDialog.PaletteEntry> BuildCommandPaletteEntries()
    {
        // Labels come from UiI18n.Pick when this method runs, so the entries are in the language
        // active at that moment and must be rebuilt to follow a language change.
        var list = new List<CommandPaletteDialog.PaletteEntry>();
        // 頁面導航
        int? toolCount = ReferralBoardPanel.CoreToolCount();
        // With a count the title includes it, e.g. 12 gives "Engineering Toolbox (12 quick
        // calculators)". When CoreToolCount returns null the title has no number.
        string toolsTitle = toolCount is { } count
            ? UiI18n.Pick($"工程工具箱（{count} 項單項速算）", $"Engineering Toolbox ({count} quick calculators)", $"技術計算ツール箱（単項目計算 {count} 種）")
            : UiI18n.Pick("工程工具箱（單項速算）", "Engineering Toolbox (quick calculators)", "技術計算ツール箱（単項目計算）");
        // pageNames is indexed in step with pageKeys below, and position i is the page index
        // passed to ShowPage. Both arrays hold eleven items, so a page added to one must be added
        // to the other at the same position.
        string[] pageNames = { UiI18n.Pick("總覽（Overview）", "Overview", "概要"),
                               UiI18n.Pick("歷線與管網動態（Chart / HGL）", "Hydrographs & Network Dynamics (Chart / HGL)", "ハイドログラフ・管網動態（Chart / HGL）"),
                               UiI18n.Pick("GIS／二維淹水地圖（Map）", "GIS / 2D Flood Map (Map)", "GIS・2D 浸水マップ（Map）"),
                               UiI18n.Pick("2D 邊坡與結構剖面（Section）", "2D Slope & Structure Section (Section)", "2D 斜面・構造物断面（Section）"),
                               UiI18n.Pick("3D 地形與地層切塊（3D Scene）", "3D Terrain & Strata Block (3D Scene)", "3D 地形・地層ブロック（3D Scene）"),
                               UiI18n.Pick("法規檢核總表（Checks）", "Code Check Summary (Checks)", "基準照査一覧（Checks）"),
                               UiI18n.Pick("方案比較與敏感度（Scenarios）", "Scenario Comparison & Sensitivity (Scenarios)", "ケース比較・感度分析（Scenarios）"),
                               UiI18n.Pick("工程計算書（Report）", "Design Calculation Report (Report)", "設計計算書（Report）"),
                               UiI18n.Pick("TOML 專案檔編輯器（Editor）", "TOML Project File Editor (Editor)", "TOML プロジェクトファイル編集（Editor）"),
                               UiI18n.Pick("輸出交付檔案（Files）", "Deliverable Files (Files)", "成果品ファイル（Files）"),
                               toolsTitle };
        // Space-separated search keywords for each page. They are matched by position with
        // pageNames, and a shorter array would throw inside the loop.
        string[] pageKeys = { "overview dashboard kpi", "chart hydrograph hgl pipe", "map gis flood2d shapefile",
                              "section slope wall dam safety map", "3d terrain borehole slice", "checks ok ng regulation",
                              "scenarios sweep sensitivity", "report document pdf docx", "editor toml code",
                              "files export dxf svg", "tools calculator manning weir" };
        for (int i = 0; i < pageNames.Length; i++)
        {
            // The for-loop variable is shared by every iteration, so capturing i directly would
            // make every entry open page 11. The local copy gives each lambda its own index.
            int page = i;
            list.Add(new CommandPaletteDialog.PaletteEntry("視圖頁",
                UiI18n.Pick("切換至：" + pageNames[i], "Go to: " + pageNames[i], "移動：" + pageNames[i]),
                UiI18n.Pick($"左側導覽第 {i + 1} 頁", $"Page {i + 1} in the left navigation", $"左側ナビゲーションの {i + 1} ページ目"), pageKeys[i], () => ShowPage(page)));
        }
        // 標案聚焦視角（依工種自動過濾冗餘輸入介面）
        foreach (var preset in ProjectPerspectiveManager.Presets)
        {
            // The lambda captures only the preset's kind. Choosing the entry calls
            // SetProjectPerspective with that kind.
            ProjectPerspectiveKind k = preset.Kind;
            list.Add(new CommandPaletteDialog.PaletteEntry("標案視角",
                UiI18n.Pick("🎯 切換標案情境視角：" + preset.Title, "🎯 Switch project perspective: " + preset.Title, "🎯 案件ビューを切替：" + preset.Title),
                preset.Summary,
                "perspective view 標案 視角 情境 降噪 " + preset.Code + " " + preset.Title,
                () => SetProjectPerspective(k)));
        }
        // 審查答辯／業主簡報投影防洩密模式（財務遮罩、QA 隱藏、主題高對比化、版面字級放大）
        list.Add(new CommandPaletteDialog.PaletteEntry("動作",
            UiI18n.Pick("📽 切換「審查答辯／業主簡報投影防洩密模式」（Ctrl+Shift+P）",
                        "📽 Toggle review / client presentation masking mode (Ctrl+Shift+P)",
                        "📽 審査説明・発注者プレゼン用マスクモードを切替（Ctrl+Shift+P）"),
            UiI18n.Pick("一鍵遮罩單價、複價金額、總工程費、利潤費率與內部品管批註，並切換高對比白底與畫布字級放大",
                        "Masks unit prices, extended amounts, total construction cost, profit rates and internal QA notes, and switches to a high-contrast white canvas with enlarged text",
                        "単価・金額・総工事費・利益率・社内品質管理メモをマスクし、高コントラストの白背景と拡大文字に切り替えます"),
            "presentation shield mask 簡報 答辯 投影 防洩密 遮罩 隱藏單價 商業機密",
            () => SetPresentationMode(!IsPresentationMode)));
        // 動作
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("執行計算（F5）", "Run calculation (F5)", "計算実行（F5）"),
            UiI18n.Pick("以目前工作區與覆寫參數執行完整或快速計算", "Runs a full or fast calculation with the current workspace and parameter overrides", "現在の作業内容とパラメータ上書きで、通常計算または高速計算を実行します"), "run calculate f5 compute", () => OnRun(this, new RoutedEventArgs())));
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("儲存變更（Ctrl+S）", "Save changes (Ctrl+S)", "変更を保存（Ctrl+S）"),
            UiI18n.Pick("合併參數覆寫與結構變更並寫入專案檔", "Merges parameter overrides and structural edits and writes them to the project file", "パラメータの上書きと構成変更をまとめてプロジェクトファイルに書き込みます"), "save write ctrl+s", () => OnSave(this, new RoutedEventArgs())));
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("切換雙欄並排檢視（Split View）", "Toggle split view (two views side by side)", "2 画面並列表示を切替（Split View）"),
            UiI18n.Pick("同時並排顯示兩個視圖（如左剖面／地圖 ＋ 右計算書／歷線）", "Shows two views side by side (e.g. section / map on the left, report / hydrograph on the right)", "2 つのビューを並べて表示します（例：左に断面・地図、右に計算書・ハイドログラフ）"), "split view dual side by side 並排 雙欄", () => ToggleSplitViewFromPalette()));
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("拆出／歸位雙螢幕獨立浮動視窗", "Detach / dock the floating window for a second monitor", "別ウィンドウへの分離／結合（デュアルモニター）"),
            UiI18n.Pick("將視圖拆出至第二螢幕獨立視窗，改參數與重算即時同步", "Moves a view to a separate window on a second monitor; parameter edits and recalculation stay in sync", "ビューを 2 台目のモニター用の別ウィンドウに分離します。パラメータ変更と再計算は即時に同期されます"), "detach float dual monitor window 拆出 雙螢幕 獨立視窗", () => OnDetachViewToggle(this, new RoutedEventArgs())));
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("地圖管網算前拓樸防呆診斷", "Pre-run network topology check on the map", "計算前の管網トポロジー診断（地図）"),
            UiI18n.Pick("算前自動偵測排水管網逆坡、蓋頂高程倒置、孤立點、無出口子網與基地溢界", "Detects adverse pipe slopes, inverted rim elevations, isolated nodes, subnetworks without an outfall and overflow beyond the site boundary before running", "計算前に、管路の逆勾配、蓋高の逆転、孤立ノード、放流先のないサブネットワーク、敷地外への溢水を自動検出します"), "topology diagnostic reverse slope pipe 拓樸 逆坡 孤立 溢界", () =>
        {
            // Index 2 is the third pageNames item, the GIS / flood map page. The page is shown
            // before the diagnostics overlay is switched on with zoom-to-fit.
            ShowPage(2);
            SetMapDiagnosticsActive(true, zoomFit: true);
        }));
        // 展示單位：國際公制 / 重力公制 / 美制 一鍵換算所有參數與工具箱
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("切換顯示單位制（國際公制／重力公制／美制）",
                                                                          "Switch display units (SI / gravitational metric / US customary)",
                                                                          "表示単位系を切替（SI／重力単位系／ヤード・ポンド法）"),
            UiI18n.Pick("動態換算所有參數與工具箱輸入框之數值與單位膠囊（1 kgf = 9.80665 N；美制依 NIST SP 811）",
                        "Converts the values and unit labels of all parameters and toolbox inputs (1 kgf = 9.80665 N; US customary per NIST SP 811)",
                        "すべてのパラメータとツール箱入力の値・単位表示を換算します（1 kgf = 9.80665 N、ヤード・ポンド法は NIST SP 811 準拠）"),
            "unit si us metric imperial ft kip cfs 單位 公制 美制",
            () => SetDisplayUnitSystem(UiUnits.CurrentSystem switch { "SI" => "TW", "TW" => "US", _ => "SI" })));

        // 語言切換
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("切換介面語系（繁體中文／English／日本語）", "Switch interface language (Traditional Chinese / English / Japanese)", "表示言語を切替（繁体字中国語／英語／日本語）"),
            UiI18n.Pick("循環切換前端介面與工程參數語系", "Cycles the interface and parameter labels through the three languages", "画面表示とパラメータ名の言語を順に切り替えます"), "language locale zh en ja 語系 英文 日文",
            () => SetUiLanguage(UiI18n.IsZh ? "en" : UiI18n.IsEn ? "ja" : "zh-TW")));
        // 主題
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("切換深色／淺色介面主題", "Switch dark / light theme", "ダーク／ライトテーマを切替"),
            UiI18n.Pick("深色護眼介面，繪圖區保持工程白底報告樣式", "Dark theme for eye comfort; drawing areas keep the white engineering-report style", "目に優しいダークテーマ。図面領域は白背景の計算書スタイルを維持します"), "theme dark light 深色 淺色 主題", () => OnThemeToggle(this, new RoutedEventArgs())));
        // Wraps the routed-event handler in a lambda that passes this window and a fresh
        // RoutedEventArgs, the same way the run, save and theme entries do.
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("存為比較方案（[[scenarios]]）", "Save as comparison scenario ([[scenarios]])", "比較ケースとして保存（[[scenarios]]）"),
            UiI18n.Pick("將目前未儲存之參數覆寫轉為一個比較方案", "Turns the current unsaved parameter overrides into a comparison scenario", "未保存のパラメータ上書きを 1 つの比較ケースにまとめます"), "scenario compare 方案", () => OnSaveAsScenario(this, new RoutedEventArgs())));
        // OpenChangeCompareDialog takes no event arguments, so it is passed as the callback
        // directly. The wizard entry below does the same.
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("⚖️ 變更設計專案檔比對工具（第 19 條容許界線檢核）", "⚖️ Design change comparison (Article 19 tolerance check)", "⚖️ 設計変更プロジェクト比較（第 19 条の許容範囲照査）"),
            UiI18n.Pick("選取原核定版與變更設計版 .toml，自動檢核單項數量 ±20% 與斷面量體 +20%～-10% 並匯出含公式 Excel / Markdown",
                        "Select the approved and revised .toml files to check item quantities against ±20% and section / volume changes against +20% to −10%, then export Excel with formulas or Markdown",
                        "承認版と変更版の .toml を選択し、数量 ±20%、断面・容量 +20%～−10% の許容範囲を自動照査して、数式付き Excel／Markdown に出力します"),
            "change compare diff 變更設計 原核定 比對 第19條 028", OpenChangeCompareDialog));
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("🏢 都會筏基分倉滯洪與抽水機配算精靈", "🏢 Urban raft-foundation detention & pump sizing wizard", "🏢 都市型べた基礎分室貯留・ポンプ容量算定ウィザード"),
            UiI18n.Pick("多倉連通大梁淨高、N+1 抽水機階梯啟閉、LID 保水折抵與 2～100 年水理配算並一鍵產生專案 TOML",
                        "Sizes multi-cell connections and beam clear heights, N+1 staged pump on/off levels, LID retention credits and 2- to 100-year hydraulics, and generates the project TOML in one step",
                        "多室連通部・地中梁の内法高さ、N+1 台ポンプの段階起動停止、LID 保水控除、2～100 年確率の水理計算を行い、プロジェクト TOML を一括生成します"),
            "raft pump wizard basement 筏基 分倉 抽水機 抽排 危老 都更 滯洪槽",
            OpenRaftPumpWizard));
        // Setting IsChecked to (IsChecked != true) turns both unchecked and null into checked, and
        // checked into unchecked. Nothing happens if the ShowAdvanced control is absent.
        list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("展開／收斂未啟用進階選填參數", "Show / hide unused advanced optional parameters", "未使用の詳細オプション項目を表示／非表示"),
            UiI18n.Pick("切換右側面板是否顯示未設定之 FEM／Newmark／非圓弧等進階子表", "Toggles whether the side panel lists unset advanced sub-tables such as FEM, Newmark and non-circular slip", "右側パネルに未設定の FEM・Newmark・非円弧すべりなどの詳細サブテーブルを表示するか切り替えます"), "advanced optional 進階 選填 收斂",
            () => { if (ShowAdvanced != null) ShowAdvanced.IsChecked = ShowAdvanced.IsChecked != true; }));
        // 工程工具箱（單項速算）
        EnsureToolsPage();
        // EnsureToolsPage runs first so that _tools can be filled. If it is still null, the
        // palette gets no tool entries.
        if (_tools != null)
        {
            foreach (var t in _tools)
            {
                // The tool name is copied so the lambda can show the tools page and select that
                // tool by name.
                string name = t.Name;
                // Outside Chinese, the keywords also include the raw tool title alongside name,
                // category and basis.
                list.Add(new CommandPaletteDialog.PaletteEntry("工程工具", ToolCatalogText.Category(t.Category) + " › " + ToolCatalogText.Title(t.Name, t.Title), ToolCatalogText.Summary(t.Name, t.Summary),
                    UiI18n.IsZh ? $"{t.Name} {t.Category} {t.Basis}" : $"{t.Name} {t.Category} {t.Title} {t.Basis}", () => { ShowPage(ToolsPage); SelectTool(name); }));
            }
        }
        // 屬性總表
        foreach (var p in _allParams.Where(p => p.CanOpenTable))
        {
            // Each parameter whose CanOpenTable is true adds one table entry. The entry's array
            // path appears in the subtitle, the keywords and the OpenElementTable call.
            string arr = p.ArrayPath;
            list.Add(new CommandPaletteDialog.PaletteEntry("動作", UiI18n.Pick("📊 屬性總表與批次改值：" + p.Group + " › " + p.Label, "📊 Property table & batch edit: " + p.DisplayGroup + " › " + p.DisplayLabel, "📊 属性一覧・一括変更：" + p.DisplayGroup + " › " + p.DisplayLabel),
                UiI18n.Pick("橫向試算表攤平編輯、多選批次改值與 Excel 互通（" + arr + "）", "Spreadsheet-style editing, multi-select batch changes and Excel exchange (" + arr + ")", "表形式での編集、複数選択による一括変更、Excel 連携（" + arr + "）"),
                "table batch bulk 總表 批次 " + arr + " " + p.ElementName, () => OpenElementTable(arr)));
        }
        // The sign-off status map is parsed once here and reused to resolve every parameter's
        // badge in the loop below.
        var signoffStatuses = ParamAliasCatalog.ParseSignoffStatusMap(TryGetSignoffStatusJsonSafe());
        foreach (var p in _allParams)
        {
            // The lambdas below capture this local, so each entry jumps to or edits its own
            // parameter.
            var item = p;
            // Action-kind parameters get a single action entry that calls OnItemAction with their
            // tag. The continue skips value display and inline editing for them.
            if (item.Kind == ParamKind.Action)
            {
                list.Add(new CommandPaletteDialog.PaletteEntry("動作", $"{item.DisplayGroup} › {item.DisplayLabel}（{item.ActionLabel}）", item.Note,
                    UiI18n.IsZh ? item.Path : $"{item.Path} {item.Group} {item.Label}", () => OnItemAction(item, item.ActionTag)));
                continue;
            }

            // Inline editing is offered for Number, Bool and Choice, and for Text only when it is
            // single-line. Multi-line text and other kinds can only be jumped to.
            bool supportsInlineEdit = item.Kind is ParamKind.Number or ParamKind.Bool or ParamKind.Choice
                || (item.Kind == ParamKind.Text && item.SingleLine);

            // In presentation mode, parameters that IsSensitiveBusinessOrQcParam flags get an
            // empty search subtitle and have inline editing turned off.
            bool avoidBusinessOrQc = IsPresentationMode && IsSensitiveBusinessOrQcParam(item);

            // Raw value text used for searching. A Number with no value gives "", Bool gives
            // "true" or "false", and Choice uses the selected Value, then its Label, then "".
            string searchSubtitle = avoidBusinessOrQc ? "" : (item.Kind switch
            {
                ParamKind.Number => item.HasNumber ? UiUnits.FormatDisplayNumber(item.Number!.Value, item.Unit, item.IsInteger) : "",
                ParamKind.Bool => item.BoolValue ? "true" : "false",
                ParamKind.Choice => item.Selected?.Value ?? item.Selected?.Label ?? "",
                ParamKind.Text => item.Text,
                _ => ""
            });

            // Display text for the current value, produced separately from the searchable subtitle
            // above.
            string currentValShow = FormatParamCurrentValueForPalette(item);

            // The second argument is true for Number, Bool, Choice, Text and Integer kinds. Unlike
            // the inline-edit check, this set includes Integer and all Text.
            var signoffBadge = ParamAliasCatalog.ResolveSignoffBadge(item.Path,
                item.Kind is ParamKind.Number or ParamKind.Bool or ParamKind.Choice or ParamKind.Text or ParamKind.Integer, signoffStatuses);
            // Search keys and the alias hint both come from the path, group and label, so one
            // entry can be found through several names.
            string searchKeys = ParamAliasCatalog.BuildExtendedKeywords(item.Path, item.Group, item.Label);
            string aliasBadgeHint = ParamAliasCatalog.GetAliasBadgeHint(item.Path, item.Label);

            // The enable flag combines inline-edit support with the presentation-mode check. The
            // commit callback is built whenever the kind supports inline edit, and it passes the
            // resolved sign-off badge to CommitParamInlineEdit.
            list.Add(new CommandPaletteDialog.PaletteEntry("參數", item.DisplayGroup + " › " + item.DisplayLabel, UiI18n.Pick("模組路徑：" + item.Path, "Module path: " + item.Path, "モジュールパス：" + item.Path),
                searchKeys, () => JumpToParam(item), item.Path, currentValShow, signoffBadge, aliasBadgeHint, supportsInlineEdit && !avoidBusinessOrQc, searchSubtitle,
                supportsInlineEdit ? new Func<string, (bool ok, string message)>(raw => CommitParamInlineEdit(item, raw, signoffBadge)) : null));
        }
        // Entries come back in the order they were added.
        return list;
    }

    /// <summary>命令面板：滾到該參數所在的視圖，展開群組、改參數模式即清篩選，
    /// 長列表／大量數值行找不到目標時改用篩選路徑精確定位一次。</summary>
    internal void JumpToParam(ParamItem target)
    {
        // Every state that could hide the target is cleared before filtering: the inspector is
        // opened, the selection, section key and "only set" / "only changed" toggles are reset.
        if (InspectorToggle != null && InspectorToggle.IsChecked != true) InspectorToggle.IsChecked = true;
        if (_selPrefix != null) ClearSelection();
        if (!string.IsNullOrEmpty(_section)) _section = "";
        if (OnlySet != null) OnlySet.IsChecked = false;
        if (OnlyChanged != null) OnlyChanged.IsChecked = false;
        // 跨分組搜尋發現被「進階選填」隱藏的子表→ 自動展開該子表
        if (ShowAdvanced != null && IsOptionalAdvancedSubtable(target.Path, out _)) ShowAdvanced.IsChecked = true;

        // 若目標參數被當前「專案視角標案降噪」隱藏，臨時強制顯示它
        if (!ProjectPerspectiveManager.ShouldShowPath(target.Path))
        {
            // When the current perspective's ShouldShowPath rejects the target, its path is stored
            // here before ApplyFilter is called.
            _temporarilyRevealedPath = target.Path;
        }
        // Only a group that is currently collapsed is removed and triggers a refresh of the
        // _params default view.
        if (ParamGroupState.Collapsed.Contains(target.Group))
        {
            ParamGroupState.Collapsed.Remove(target.Group);
            CollectionViewSource.GetDefaultView(_params).Refresh();
        }
        // The filter is reapplied and the view refreshed again so that the cleared toggles and the
        // expanded group take effect.
        ApplyFilter();
        CollectionViewSource.GetDefaultView(_params).Refresh();
        // If the target is still not in _params, its full path is typed into the filter box as a
        // last, exact lookup.
        if (!_params.Contains(target) && ParamFilter != null) ParamFilter.Text = target.Path; // 被篩選掉 → 精確定位
        // A layout pass runs before ScrollIntoView so scrolling works against the refreshed list.
        // Both calls do nothing when ParamList is null.
        ParamList?.UpdateLayout();
        ParamList?.ScrollIntoView(target);
        // The target row is briefly highlighted once it is in view.
        FlashParams(new[] { target });
    }

    /// <summary>
    /// Read-only views of the slider flag and the current section key.
    /// </summary>
    internal bool ShowSliders => _showSliders;
    internal string ParamSectionKey => _section;

    void OnParamGroupToggle(object sender, RoutedEventArgs e)
    {
        // Only a ToggleButton whose Tag is a group name is handled. A checked button means
        // expanded, so checking removes the group from Collapsed and unchecking adds it.
        if (sender is not ToggleButton tb || tb.Tag is not string group) return;
        if (tb.IsChecked == true) ParamGroupState.Collapsed.Remove(group);
        else ParamGroupState.Collapsed.Add(group);
    }

    void OnParamMenu(object sender, RoutedEventArgs e)
    {
        // Local helper that creates a menu item with a header and a click handler.
        MenuItem Item(string header, RoutedEventHandler click)
        {
            var mi = new MenuItem { Header = header };
            mi.Click += click;
            return mi;
        }
        // A new menu is built on each click, anchored below ParamMenuButton, and opened by setting
        // IsOpen at the end.
        var menu = new ContextMenu { PlacementTarget = ParamMenuButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Item(ParamOpsText.MenuResetAll, OnResetParams));
        menu.Items.Add(Item(ParamOpsText.MenuSaveScenario, OnSaveAsScenario));
        menu.Items.Add(Item(ParamOpsText.MenuChangeCompare, (_, _) => OpenChangeCompareDialog()));
        menu.Items.Add(Item(ParamOpsText.MenuRaftPump, (_, _) => OpenRaftPumpWizard()));
        menu.Items.Add(Item(ParamOpsText.MenuMyTemplates, (_, _) => new PresetManagerDialog { Owner = this }.ShowDialog()));
        // The property-table submenu is added only when at least one parameter can open a table.
        var tables = _allParams.Where(p => p.CanOpenTable).ToList();
        if (tables.Count > 0)
        {
            var tableMenu = new MenuItem { Header = ParamOpsText.MenuElementTables };
            foreach (var tp in tables)
            {
                // The array path is copied for each item so every submenu entry opens its own
                // table.
                string ap = tp.ArrayPath;
                tableMenu.Items.Add(Item(tp.DisplayGroup + " › " + tp.DisplayLabel, (_, _) => OpenElementTable(ap)));
            }
            menu.Items.Add(tableMenu);
        }
        menu.Items.Add(new Separator());
        // The checkable items start from the current state, and their clicks flip that state
        // through the setters rather than reading the item's own IsChecked.
        var sliders = new MenuItem { Header = ParamOpsText.MenuShowSliders, IsCheckable = true, IsChecked = _showSliders, ToolTip = ParamOpsText.MenuShowSlidersTip };
        sliders.Click += (_, _) => SetShowSliders(!_showSliders);
        menu.Items.Add(sliders);
        var dense = new MenuItem { Header = ParamOpsText.MenuCompact, IsCheckable = true, IsChecked = ParamItem.Dense, ToolTip = ParamOpsText.MenuCompactTip };
        dense.Click += (_, _) => SetDense(!ParamItem.Dense);
        menu.Items.Add(dense);
        menu.Items.Add(Item(ParamOpsText.MenuExpandGroups, (_, _) => SetAllGroups(true)));
        menu.Items.Add(Item(ParamOpsText.MenuCollapseGroups, (_, _) => SetAllGroups(false)));
        menu.IsOpen = true;
    }

    /// <summary>保存目前欄位（JSON 物件節點）為使用者範本。</summary>
    internal bool SaveAsPreset(ParamItem p, string? name)
    {
        // The path needs a dot after index 0, and the node at that path must be a JSON object. A
        // path with no dot, a leading dot or a non-object value shows a warning and returns false.
        int dot = p.Path.LastIndexOf('.');
        if (dot <= 0 || NodeAt(WorkingJson(), p.Path) is not System.Text.Json.Nodes.JsonObject node)
        {
            SetStatus(ParamOpsText.PresetNotAllowed, Theme.Warning);
            return false;
        }
        // The preset is stored under the parent path. For "a.b.c" the key is "a.b", while the
        // saved node is the object at "a.b.c".
        string json = p.Path[..dot];
        // With no name given, the user is prompted. The dialog suggests the display label and uses
        // the last dotted segment of the kind for the prompt wording.
        if (name == null)
        {
            var ki = UserPresets.KindOf(json).Split('.');
            var dlg = new InputDialog(ParamOpsText.PresetDialogTitle,
                ParamOpsText.PresetNamePrompt(ParamBuilder.KeyLabelText(ki[ki.Length - 1])),
                p.DisplayLabel) { Owner = this };
            // Cancelling, or entering only whitespace, returns false without a status message. Any
            // other input is trimmed before use.
            if (dlg.ShowDialog() != true || dlg.Value.Trim().Length == 0) return false;
            name = dlg.Value.Trim();
        }
        try
        {
            UserPresets.Add(json, name, node);
            SetStatus(ParamOpsText.PresetSaved(name), Theme.Success);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            SetStatus(ParamOpsText.PresetSaveFailed(ex.Message), Theme.Danger);
            return false;
        }
    }

    internal void SetShowSliders(bool on)
    {
        // The flag is stored and pushed to every parameter in _allParams, including ones currently
        // filtered out.
        _showSliders = on;
        foreach (var p in _allParams) p.ShowSlider = on;
    }

    /// <summary>緊湊模式：切換群組標頭間距並通知所有參數列重新排版。</summary>
    internal void SetDense(bool on)
    {
        ParamItem.Dense = on;
        // The app-wide GroupHeadPad resource is replaced. Dense mode uses 4 for top and bottom
        // padding instead of 7, and each parameter is then told to re-lay out.
        Application.Current.Resources["GroupHeadPad"] = on ? new Thickness(8, 4, 10, 4) : new Thickness(8, 7, 10, 7);
        foreach (var p in _allParams) p.NotifyDensity();
    }
}
