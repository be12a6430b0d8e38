/*
 * Supplies every user-facing text of the 3D viewport: button labels, tooltips, step prompts, info
 * cards, file-dialog texts, element-tree titles and regulation citations. Each member passes
 * Chinese, English and Japanese variants through P to UiI18n.Pick. Members are expression-bodied
 * properties or methods rather than stored fields, so each read picks again for the language
 * current at that moment, and a caller that caches a result will not follow a language switch.
 * Group codes "01"–"07" key both the tree titles and their clauses. The regulation-name constants
 * stay Chinese in every language.
 */
namespace HydroStudio;

// ═══════════════════════════════════════════════════════════════════════════
//  3D 視埠 UI 文案集中化
//
//  各文案由 UiI18n.Pick(zh 權威, en, ja) 依當前語言取用。法規名稱於英文、日文
//  版本中保留中文原名，正文敘述則譯為各語言。
// ═══════════════════════════════════════════════════════════════════════════
internal static class SceneViewText
{
    // ── 法規名稱常數（繁體中文原名）────────────────────────────────────
    internal const string RegSwc    = "水土保持技術規範";
    /// <summary>
    /// These constants bypass P, so they read the same in every UI language. This matches
    /// FolderClause, whose English and Japanese texts quote the same Chinese names in parentheses
    /// or brackets.
    /// </summary>
    internal const string RegOutflow= "出流管制計畫書與規劃書檢核基準";
    internal const string RegFoundation = "建築物基礎構造設計規範";
    internal const string RegAnchor = "大地工程地錨設計施工準則";
    internal const string RegCivil  = "民法";
    internal const string RegHillside = "山坡地建築管理辦法";
    internal const string RegBuildingTech = "建築技術規則";
    /// <summary>
    /// Holds the full Chinese name of one chapter of RegBuildingTech. FolderClause case "07" uses
    /// this combined name in Chinese and Japanese, while its English text splits it into the code
    /// name plus a chapter phrase.
    /// </summary>
    internal const string RegBuildingDesignChapter = "建築技術規則建築設計施工編";

    // 每次呼叫皆依當前語言重新選取
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    /// <summary>
    /// The list of formats here matches the extensions in HotSwapDialogFilter, so a format added to
    /// one text should also be added to the other.
    /// </summary>
    public static string EmptyScene => P("（尚無 3D 場景：專案需含 [scene] 區段，或直接將外部 .glb/.gltf/.obj/.stl/.dxf 建築模型拖入視埠，或拖入 .ifc 建築資訊模型）",
        "(No 3D scene yet: the project needs a [scene] section, or drag an external .glb/.gltf/.obj/.stl/.dxf building model or an .ifc building information model into the viewport)",
        "（3D シーンがありません：プロジェクトに [scene] セクションが必要です。または外部の .glb/.gltf/.obj/.stl/.dxf 建物モデルまたは .ifc 建物情報モデルをビューポートにドラッグしてください）");

    /// <summary>
    /// The "[01-07]" range matches the seven codes that FolderTitle and FolderClause handle
    /// explicitly.
    /// </summary>
    public static string TreeToggle => P("☰ 構件樹 [01-07]", "☰ Element tree [01-07]", "☰ 要素ツリー [01-07]");
    public static string TreeToggleTip => P("展開／收合左側七大工程專業階層構件樹", "Show or hide the element tree of the seven engineering groups on the left", "左側の 7 分野階層の要素ツリーを表示／非表示にします");
    /// <summary>
    /// The ten overlays are entries 1–10 of OverlayModeNames. Entry 0 is the plain realistic scene,
    /// so a dropdown index equals the [NN] number in its label, for example index 4 is "[04]".
    /// </summary>
    public static string OverlayModeTip => P("一鍵切換擬真三維場景與十大工程簽證／環評防災檢核疊加模式", "Switch between the realistic 3D scene and the ten engineering certification / EIA and hazard check overlays", "リアルな 3D シーン表示と 10 種類の技術認証・環境影響・防災照査オーバーレイを切り替えます");

    /// <summary>疊加模式下拉的 11 個固定名稱（編號與語言無關）</summary>
    public static string[] OverlayModeNames() => new[]
    {
        P("擬真場景模式（標準光影）", "Realistic scene (standard)", "リアルシーン（標準ライティング）"),
        P("[01] 深開挖支撐應力比熱區", "[01] Excavation strut stress ratio", "[01] 掘削支保工 応力比ヒートマップ"),
        P("[02] 邊坡三維滑動塊體與 FS", "[02] 3D slope sliding mass & FS", "[02] 斜面 3D すべり土塊と FS"),
        P("[03] 二維暴雨淹水折射水面", "[03] 2D storm flood surface", "[03] 2D 豪雨浸水 水面表示"),
        P("[04] 地下管網與鑽孔幽靈透視", "[04] Pipes & boreholes x-ray", "[04] 地下管路・ボーリング透視"),
        P("[05] 全區挖填高差熱力色帶", "[05] Cut/fill depth heat map", "[05] 全域 切盛高ヒートマップ"),
        P("[06] 地權雷射光幕與偏斜圓錐", "[06] Lot-line curtain & drill cones", "[06] 境界レーザー幕と削孔偏差コーン"),
        P("[07] 鄰房損鄰角變量四色燈號", "[07] Neighbor distortion 4-color", "[07] 近接家屋 角変位 4 色表示"),
        P("[08] 山稜線天際線與光電眩光", "[08] Skyline & PV glare", "[08] 稜線スカイラインと太陽光反射"),
        P("[09] 施工分期沉砂清淤動線", "[09] Phasing & desilting routes", "[09] 施工段階 沈砂・浚渫動線"),
        P("[10] 安全監測變形與熱補償柱", "[10] Monitoring & thermal posts", "[10] 安全監視 変形・温度補正柱"),
    };

    public static string ReviewerMode => P("★ 審查委員大字體極簡審閱模式", "★ Reviewer large-text mode", "★ 審査委員向け大文字モード");
    /// <summary>
    /// Only the Chinese text carries the "痛點" tag; the English and Japanese variants leave it out.
    /// The four buttons it mentions are the ones labelled by RemoteBookmarks through RemotePin.
    /// </summary>
    public static string ReviewerModeTip => P("痛點 19：一鍵放大至 16～20px 高對比繁體中文並開啟底部四顆超大遙控鍵", "Enlarge text to 16–20 px high contrast and show four large remote-control buttons at the bottom", "文字を 16～20px の高コントラストに拡大し、下部に 4 つの大型リモコンボタンを表示します");
    public static string HomeView => P("⌖ 全區鳥瞰 (Space)", "⌖ Overview (Space)", "⌖ 全体俯瞰 (Space)");
    /// <summary>
    /// The 0.4 s duration and the -55°/32° angles are literal text here. If the camera defaults
    /// change, this tooltip has to be edited by hand to stay accurate.
    /// </summary>
    public static string HomeViewTip => P("痛點 03：0.4 秒平滑飛越歸位至預設 -55°/32° 長焦俯瞰視角", "Fly back smoothly in 0.4 s to the default -55°/32° telephoto overview", "既定の -55°/32° 望遠俯瞰視点へ 0.4 秒で滑らかに戻ります");
    public static string FocusPicked => P("◎ 聚焦選取 (F)", "◎ Focus selection (F)", "◎ 選択に注目 (F)");
    public static string FocusPickedTip => P("痛點 03：平滑飛越聚焦至當前選取構件", "Fly smoothly to the currently selected element", "選択中の要素へ滑らかに移動して注目します");

    /// <summary>
    /// The "four" styles correspond to the four arms of NavHabit: three named modes plus its
    /// default case.
    /// </summary>
    public static string NavHabitTip => P("點擊循環切換四種三維滑鼠／觸控操控習慣", "Click to cycle through four 3D mouse / touch navigation styles", "クリックで 4 種類の 3D マウス／タッチ操作方式を切り替えます");

    /// <summary>
    /// The circled numbers 1–4 of these remote-button labels fix their reading order, so they
    /// should stay in step if a button is added or removed.
    /// </summary>
    public static string RemoteBookmarks => P("〔一、切換重點視角書籤〕", "〔1. Cycle view bookmarks〕", "〔1．視点ブックマーク切替〕");
    public static string RemoteSection => P("〔二、拉動滑桿切開看剖面〕", "〔2. Slide to cut a section〕", "〔2．スライダーで断面表示〕");
    public static string RemoteMeasure => P("〔三、點兩下量水平距／淨高〕", "〔3. Two clicks: distance / clearance〕", "〔3．2 点クリックで水平距離／内空高〕");
    public static string RemotePin => P("〔四、點問題處插紅旗寫意見〕", "〔4. Click an issue to add a flag〕", "〔4．問題箇所に赤旗とコメント〕");
    public static string RemoteTip => P("高齡友善單擊直達操作（免記鍵盤快速鍵、免按滑鼠中鍵）", "Senior-friendly one-click actions (no shortcuts or middle mouse button needed)", "シニアにもやさしいワンクリック操作（ショートカットやマウス中ボタンは不要）");

    /// <summary>
    /// Only three modes are matched by name. Any other NavigationHabitMode value, including one
    /// added to the enum later, falls to the default touch/presenter label.
    /// </summary>
    public static string NavHabit(SceneView.NavigationHabitMode mode) => mode switch
    {
        SceneView.NavigationHabitMode.IntuitiveSandbox => P("🖱 操控：直覺操作（左轉‧右移‧滾輪縮放）", "🖱 Navigation: intuitive (left rotate ‧ right pan ‧ wheel zoom)", "🖱 操作：直感モード（左回転‧右移動‧ホイール拡大）"),
        SceneView.NavigationHabitMode.ClassicCad => P("🖱 操控：傳統 CAD（中鍵平移‧Shift+中鍵旋轉）", "🖱 Navigation: classic CAD (middle pan ‧ Shift+middle rotate)", "🖱 操作：従来 CAD（中ボタン移動‧Shift+中ボタン回転）"),
        SceneView.NavigationHabitMode.BimModeling => P("🖱 操控：BIM 模式（右鍵旋轉‧中鍵平移）", "🖱 Navigation: BIM (right rotate ‧ middle pan)", "🖱 操作：BIM モード（右回転‧中ボタン移動）"),
        _ => P("🖱 操控：單指觸控／簡報筆方向盤", "🖱 Navigation: one-finger touch / presenter pad", "🖱 操作：1 本指タッチ／プレゼンター方向パッド"),
    };

    /// <summary>
    /// Chinese and Japanese both keep the English word "Isolate" as a prefix, while English uses it
    /// as the verb.
    /// </summary>
    public static string IsolateTip => P("Isolate 單獨聚焦此階層（其餘構件轉為極淡參考影）", "Isolate this group (other elements fade to faint references)", "Isolate：この階層のみ表示（他の要素は淡い参照表示）");
    public static string HotSwapMenu => P("🔄 更新模型來源檔案（沿用對位記憶鎖一鍵熱替換）", "🔄 Update model source file (hot-swap with the locked alignment)", "🔄 モデルのソースファイルを更新（位置合わせを保持して差し替え）");

    /// <summary>
    /// D2 pads the overlay number to at least two digits, so it matches the label prefixes. Index 3
    /// becomes "#03" and index 10 becomes "#10"; a three-digit index such as 100 prints in full as
    /// "#100".
    /// </summary>
    public static string OverlayActive(int index) => P(
        $"⚡ 已啟用疊加層 #{index:D2}｜物理量、範圍、門檻與出處見左下色階尺（取自計算結果；無資料者標示「無定量資料」）。",
        $"⚡ Overlay #{index:D2} enabled｜quantity, range, thresholds and sources are shown in the legend at the lower left (from the calculation results; overlays without data are marked as such).",
        $"⚡ オーバーレイ #{index:D2} を有効にしました｜物理量・範囲・しきい値・出典は左下の凡例に表示します（計算結果に基づき、データのないものはその旨を表示）。");

    /// <summary>
    /// Builds a three-line card: the name, the note and the labelled clause. A null argument
    /// interpolates as an empty string, and a note containing "\n" adds extra lines before the
    /// clause.
    /// </summary>
    public static string DiffCard(string name, string note, string clause) => P(
        $"🟣 【紫晶內涵異動警示】{name}\n{note}\n法規依據：{clause}",
        $"🟣 [Intrinsic change alert] {name}\n{note}\nRegulatory basis: {clause}",
        $"🟣 【内容変更の警告】{name}\n{note}\n法令根拠：{clause}");

    /// <summary>
    /// All three variants are interpolated on every call, and P then keeps one. The three lines
    /// hold name, group and clause in that order in each language.
    /// </summary>
    public static string SelectCard(string name, string group, string clause)
        => P($"🎯 選取構件：{name}\n所屬階層：{group}\n法規檢核：{clause}",
             $"🎯 Selected element: {name}\nGroup: {group}\nRegulatory check: {clause}",
             $"🎯 選択要素：{name}\n所属階層：{group}\n法令照査：{clause}");

    /// <summary>
    /// Callers pass texts that are already formatted. The card only adds the heading and bullets,
    /// keeping the order hypotenuse, horizontal, vertical.
    /// </summary>
    public static string MeasureCard(string hypotenuse, string horizontal, string vertical)
        => P($"📐 三維直角分解量測尺：\n• {hypotenuse}\n• {horizontal}\n• {vertical}",
             $"📐 3D right-triangle measurement:\n• {hypotenuse}\n• {horizontal}\n• {vertical}",
             $"📐 3D 直角三角形分解計測：\n• {hypotenuse}\n• {horizontal}\n• {vertical}");

    /// <summary>
    /// The text states that no blank file is written, so it belongs to the branch where the export
    /// is abandoned rather than the one where an empty image would be saved.
    /// </summary>
    public static string Export4kNotShown => P("3D 頁未顯示，無法輸出高解析截圖（不產生空白檔）：請先切換到 3D 頁再輸出。",
        "The 3D page is not shown, so the high-resolution image cannot be rendered (no blank file is written): switch to the 3D page first.",
        "3D ページが表示されていないため高解像度画像を出力できません（空白のファイルは作成しません）。先に 3D ページに切り替えてください。");

    // ── 動態點選量測提示 ─────────────────────────────────────────────────
    public static string MeasurePickFirst => P("📐 兩點量測：請點選三維畫面上之第一點（構件或地形表面）。",
        "📐 Two-point measurement: click the first point on the 3D view (an element or the terrain surface).",
        "📐 2 点計測：3D 画面上の 1 点目（要素または地形の表面）をクリックしてください。");
    /// <summary>
    /// The four measurement prompts cover the two-click sequence: a request for each point, and a
    /// retry text for a missed first or second click.
    /// </summary>
    public static string MeasurePickSecond => P("📐 已取第一點，請點選第二點。", "📐 First point picked; click the second point.", "📐 1 点目を取得しました。2 点目をクリックしてください。");
    public static string MeasureMissedFirst => P("📐 未點到構件或地形表面，請重新點選第一點。",
        "📐 No element or terrain surface was hit; click the first point again.",
        "📐 要素または地形の表面に当たりませんでした。1 点目をもう一度クリックしてください。");
    public static string MeasureMissedSecond => P("📐 未點到構件或地形表面，請重新點選第二點。",
        "📐 No element or terrain surface was hit; click the second point again.",
        "📐 要素または地形の表面に当たりませんでした。2 点目をもう一度クリックしてください。");
    /// <summary>
    /// The 40% figure and the three named element kinds are literal text. The prompt does not read
    /// them from any setting.
    /// </summary>
    public static string PinPrompt => P("🚩 審查釘選模式已就緒：點擊任意擋土牆、滯洪池或邊坡即可釘選雙重錨定紅旗（遮擋處自動轉 40% 穿透顯示）。",
        "🚩 Review pin mode ready: click any retaining wall, detention pond or slope to place a dual-anchored red flag (hidden spots are shown at 40% transparency).",
        "🚩 審査ピンモードの準備ができました：擁壁・調整池・斜面をクリックすると二重アンカーの赤旗を配置できます（隠れた箇所は 40% 透過で表示）。");

    // ── 外部模型載入／熱替換提示 ─────────────────────────────────────
    public static string BimLoaded(string model, string prompt) => P(
        $"🏗 已載入外部建築模型「{model}」\n{prompt}\n已自動附加 1.75m 工程師比例人偶與順坡基礎護裙！",
        $"🏗 Loaded external building model \"{model}\"\n{prompt}\nA 1.75m engineer scale figure and a downslope foundation skirt were added automatically.",
        $"🏗 外部建物モデル「{model}」を読み込みました\n{prompt}\n1.75m の技術者スケール人形と斜面基礎スカートを自動追加しました。");

    /// <summary>
    /// The clip name is inserted unchanged. Chinese and Japanese wrap it in full-width parentheses,
    /// and English uses ASCII ones.
    /// </summary>
    public static string BimAnimName(string model, string clip)
        => P($"外部模型動畫：{model}（{clip}）", $"External model animation: {model} ({clip})", $"外部モデルのアニメーション：{model}（{clip}）");

    /// <summary>
    /// The "0.##" format keeps up to two decimals and drops trailing zeros, so 2.5 gives "2.5", 3.0
    /// gives "3" and 1.234 gives "1.23". Interpolation uses the current culture, so the decimal
    /// separator follows the system locale.
    /// </summary>
    public static string BimAnimDesc(int frames, double seconds) => P(
        $"匯入時以 CPU 蒙皮取樣 {frames} 影格、長 {seconds:0.##} 秒，影格間線性內插；離線 HTML 只展示第一影格。",
        $"Sampled with CPU skinning at import: {frames} frames over {seconds:0.##} s, linearly interpolated between frames. The offline HTML shows the first frame only.",
        $"取り込み時に CPU スキニングで {frames} フレーム（{seconds:0.##} 秒）をサンプリングし、フレーム間を線形補間します。オフライン HTML では最初のフレームのみを表示します。");

    /// <summary>
    /// Goes with HotSwapMenu as the title of the file dialog that opens after that menu entry is
    /// chosen.
    /// </summary>
    public static string HotSwapDialogTitle => P("選擇建築師更新版三維模型檔案（將自動沿用原雙點套圖座標與旋轉矩陣）",
        "Select the architect's updated 3D model file (the original two-point alignment and rotation are reused)",
        "建築士の更新版 3D モデルファイルを選択（元の 2 点位置合わせ座標と回転行列を引き継ぎます）");
    /// <summary>
    /// Uses the file-dialog Filter syntax of alternating description|pattern pairs, giving two
    /// filters: standard models, then IFC. Only the descriptions are translated; the pipe count and
    /// the wildcard patterns must stay identical in all three variants, or the dialog rejects the
    /// filter.
    /// </summary>
    public static string HotSwapDialogFilter => P("標準三維建築模型 (*.glb;*.gltf;*.obj;*.stl;*.dxf)|*.glb;*.gltf;*.obj;*.stl;*.dxf|IFC 建築資訊模型 (*.ifc)|*.ifc",
        "3D building models (*.glb;*.gltf;*.obj;*.stl;*.dxf)|*.glb;*.gltf;*.obj;*.stl;*.dxf|IFC building model (*.ifc)|*.ifc",
        "3D 建物モデル (*.glb;*.gltf;*.obj;*.stl;*.dxf)|*.glb;*.gltf;*.obj;*.stl;*.dxf|IFC 建物モデル (*.ifc)|*.ifc");

    /// <summary>
    /// Uses a full-width "｜" separator, like the other status texts, not the ASCII pipe that the
    /// dialog filter relies on.
    /// </summary>
    public static string TrialWatermark => P("線上試用預覽｜非正式簽證圖說", "Online trial preview｜Not a certified drawing", "オンライン評価版プレビュー｜正式な認証図面ではありません");

    /// <summary>構件樹階層代碼對應之標題；未知代碼原樣傳回</summary>
    public static string FolderTitle(string code) => code switch
    {
        "01" => P("[01] 現況地形與地下地層", "[01] Existing terrain & strata", "[01] 現況地形・地下地層"),
        "02" => P("[02] 整地平臺與分階邊坡", "[02] Graded platforms & benched slopes", "[02] 造成平場・段切り斜面"),
        "03" => P("[03] 聯外道路與排水邊溝", "[03] Access roads & side ditches", "[03] 取付道路・側溝"),
        "04" => P("[04] 滯洪沉砂與跨河構造", "[04] Detention, sediment & river works", "[04] 調整池・沈砂池・河川構造物"),
        "05" => P("[05] 擋土支撐與深開挖格構", "[05] Earth retention & excavation bracing", "[05] 土留め支保工・掘削"),
        "06" => P("[06] 基礎群樁與地錨加固", "[06] Pile groups & ground anchors", "[06] 群杭基礎・グラウンドアンカー"),
        "07" => P("[07] 外部匯入建築與工區配置", "[07] Imported buildings & site layout", "[07] 外部取込み建物・工区配置"),
        _ => code,
    };

    /// <summary>
    /// Unlike FolderTitle, which returns an unknown code unchanged, this method falls back to a
    /// generic basis text. For example, FolderTitle("08") returns "08" while FolderClause("08")
    /// returns the generic line; a null code also reaches the fallback here.
    /// </summary>
    public static string FolderClause(string code) => code switch
    {
        "01" => P("水土保持技術規範第 24 條（地形地質調查）", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 24 (terrain and geological survey)", "『水土保持技術規範』第 24 条（地形・地質調査）"),
        "02" => P("水土保持技術規範第 68、75 條（分階整地放坡每 5m 設平臺）", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Arts. 68 and 75 (benched grading with a berm every 5m)", "『水土保持技術規範』第 68・75 条（段切り造成は 5m ごとに小段を設置）"),
        "03" => P("水土保持技術規範第 85 條（排水邊溝曼寧流速與出水高）", "Soil and Water Conservation Technical Regulations (水土保持技術規範), Art. 85 (side-ditch Manning velocity and freeboard)", "『水土保持技術規範』第 85 条（側溝のマニング流速と余裕高）"),
        "04" => P("出流管制計畫書與規劃書檢核基準第 15 點（滯洪減洪與無淹水移轉）", "Review Criteria for Runoff Control Plans and Planning Reports (出流管制計畫書與規劃書檢核基準), Point 15 (detention, peak reduction and no transfer of flooding)", "『出流管制計畫書與規劃書檢核基準』第 15 点（調整池による洪水低減と浸水の転嫁防止）"),
        "05" => P("建築物基礎構造設計規範第 9 章（深開挖擋土支撐應力與變位）", "Building Foundation Structure Design Code (建築物基礎構造設計規範), Ch. 9 (deep-excavation support stresses and displacements)", "『建築物基礎構造設計規範』第 9 章（深い掘削の土留め支保工の応力と変位）"),
        "06" => P("大地工程地錨設計施工準則 ＆ 民法第 767、796-1 條（地界防越界）", "Ground Anchor Design and Construction Guidelines (大地工程地錨設計施工準則) ＆ Civil Code (民法) Arts. 767 and 796-1 (no encroachment across lot lines)", "『大地工程地錨設計施工準則』＆『民法』第 767・796-1 条（境界越境の防止）"),
        "07" => P("山坡地建築管理辦法 ＆ 建築技術規則建築設計施工編第 13 章", "Hillside Building Management Regulations (山坡地建築管理辦法) ＆ Building Technical Regulations (建築技術規則), Building Design and Construction Chapter, Ch. 13", "『山坡地建築管理辦法』＆『建築技術規則建築設計施工編』第 13 章"),
        _ => P("工程法規驗算基準", "Engineering code check basis", "工学法令照査基準"),
    };
}
