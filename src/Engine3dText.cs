/*
 * Supplies the Chinese, English and Japanese text used by the 3D view: control labels, tooltips,
 * attribution lines, export notes, error and status messages, and legend and info-panel text. Each
 * string is chosen either from an explicit language code or, when none is given, through
 * UiI18n.Pick, which follows the current interface language. Parameterless properties and methods
 * without a lang argument always follow the interface language. Members with an optional lang
 * argument let a caller fix the language independently of the UI. LegendReason and LegendLineLabel
 * turn Chinese legend text into English or Japanese: known sentences are looked up, slope
 * factor-of-safety lines are rebuilt from their parts, and anything else is passed to CoreText.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace HydroStudio
{
    /// <summary>
    /// 3D 視圖標示字串的 zh / en / ja 單一來源。
    /// 未指定語言時依目前介面語言取字串。
    /// </summary>
    internal static class Engine3dText
    {
        /// <summary>
        /// P always delegates to UiI18n.Pick, so members built on it cannot be given a language and
        /// always follow the current interface setting.
        /// </summary>
        private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>
        /// An explicit code wins over the interface language only for "en" and "ja". Any other
        /// value, including "zh", an unknown code such as "fr", or "EN" in another case, yields the
        /// Chinese text. Only null falls back to UiI18n.Pick.
        /// </summary>
        private static string L(string lang, string zh, string en, string ja) =>
            lang switch
            {
                null => UiI18n.Pick(zh, en, ja),
                "en" => en,
                "ja" => ja,
                _ => zh,
            };

        // ===== 等高線 =====
        public static string ContourLegendTemplate(string lang = null) =>
            L(lang, "首曲線 {0} m／計曲線 {1} m", "Intermediate contours {0} m / index contours {1} m", "主曲線 {0} m／計曲線 {1} m");

        /// <summary>
        /// Calls the template without a language, so the legend always follows the interface
        /// language. Invariant culture keeps a dot as the decimal mark on every OS locale. For
        /// example, 2.5 and 12.5 in English give "Intermediate contours 2.5 m / index contours 12.5
        /// m" rather than "2,5".
        /// </summary>
        public static string ContourLegend(double minorM, double indexM) =>
            string.Format(CultureInfo.InvariantCulture, ContourLegendTemplate(), minorM, indexM);

        /// <summary>
        /// The Chinese and Japanese labels are the same word here; only English differs.
        /// </summary>
        public static string ContourLabel(string lang = null) => L(lang, "等高線", "Contours", "等高線");
        public static string ContourOff(string lang = null) => L(lang, "關閉", "Off", "オフ");
        public static string ContourAuto(string lang = null) => L(lang, "自動（依縮放與地形起伏）", "Auto (by zoom and relief)", "自動（縮尺と起伏に応じて）");

        public static string ContourTip(string lang = null) => L(lang,
            "首曲線為基本等高距之細線，計曲線為每 5 條首曲線一條之粗線；遠景過密時自動淡出",
            "Intermediate contours are thin lines at the basic interval; every fifth line is a thicker index contour. Lines fade out when too dense in distant views",
            "主曲線は基本等高距の細線、計曲線は主曲線 5 本ごとの太線です。遠景で密になりすぎると自動的に薄くなります");

        // ===== 稜線 =====
        public static string EdgeLabel(string lang = null) => L(lang, "稜線", "Edges", "稜線");
        public static string EdgeOff(string lang = null) => L(lang, "關閉", "Off", "オフ");
        public static string EdgeStandard(string lang = null) => L(lang, "標準結構稜線", "Standard structural edges", "標準の構造稜線");
        public static string EdgeHighContrast(string lang = null) => L(lang, "高對比審圖", "High-contrast review", "高コントラスト審査");

        public static string EdgeTip(string lang = null) => L(lang,
            "以法線折角與視深躍變描出構件折角與外輪廓（需標準以上畫質）",
            "Outlines creases and silhouettes from normal angles and depth jumps (standard quality or higher)",
            "法線の折れ角と視深の段差から部材の稜線と輪郭を描きます（標準画質以上）");

        // ===== 正射影像 =====
        public static string OrthoToggle(string lang = null) => L(lang, "正射影像貼合", "Orthophoto drape", "オルソ画像の重ね合わせ");

        /// <summary>
        /// This and the other expression-bodied properties are re-evaluated on every read, so each
        /// read reflects the interface language in effect at that moment.
        /// </summary>
        public static string OrthoTip => P(
            "將本機正射影像（世界檔或 GeoTIFF 內嵌地理參照）或國土測繪圖磚貼合於地形；封閉模式只用本機離線快取",
            "Drape a local orthophoto (world file or embedded GeoTIFF georeference) or NLSC tiles onto the terrain; sealed mode uses only the local offline cache",
            "ローカルのオルソ画像（ワールドファイルまたは GeoTIFF 内蔵の地理参照）または台湾国土測絵センターのタイルを地形に重ねます。閉域モードではローカルのオフラインキャッシュのみ使用します");

        public static string OrthoLoadLocal => P("載入正射影像（世界檔或 GeoTIFF 內嵌地理參照）…", "Load orthophoto (world file or embedded GeoTIFF georeference)…", "オルソ画像を読み込む（ワールドファイルまたは GeoTIFF 内蔵の地理参照）…");

        public static string OrthoLoadNlsc => P("套用國土測繪正射圖磚", "Apply NLSC orthophoto tiles", "台湾国土測絵センターのオルソタイルを適用");

        public static string OrthoClear => P("移除正射貼合", "Remove orthophoto drape", "オルソ画像の重ね合わせを解除");

        /// <summary>
        /// Uses the file-dialog "description|patterns" form. Only the part before the bar is
        /// translated. The pattern list after it is identical in all three languages and must stay
        /// that way.
        /// </summary>
        public static string OrthoFileFilter => P(
            "正射影像 (*.png;*.jpg;*.jpeg;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.tif;*.tiff",
            "Orthophotos (*.png;*.jpg;*.jpeg;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.tif;*.tiff",
            "オルソ画像 (*.png;*.jpg;*.jpeg;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.tif;*.tiff");

        /// <summary>
        /// Takes a lang argument, unlike the ortho tooltips, so the attribution can be produced in
        /// a chosen language.
        /// </summary>
        public static string NlscAttribution(string lang = null) => L(lang,
            "圖資來源：內政部國土測繪中心",
            "Map data: National Land Surveying and Mapping Center, Ministry of the Interior (Taiwan)",
            "地図出典：台湾 内政部国土測絵センター");

        /// <summary>地籍圖的來源署名（NLSC PHOTO_MIX）。</summary>
        public static string NlscCadastralAttribution(string lang = null) => L(lang,
            "圖資來源：內政部國土測繪中心｜地籍圖僅供參考空間相對位置，不可作為土地界址依據",
            "Map data: National Land Surveying and Mapping Center, Ministry of the Interior (Taiwan) | The cadastral map shows relative positions for reference only and must not be used to determine land boundaries",
            "地図出典：台湾 内政部国土測絵センター｜地籍図は空間上の相対位置の参考にとどまり、土地の境界の根拠にはできません");

        public static string OrthoLoadNlscCadastral => P("套用國土測繪正射圖磚＋地籍圖", "Apply NLSC orthophoto tiles + cadastral map", "台湾国土測絵センターのオルソタイル＋地籍図を適用");

        /// <summary>
        /// The file name is inserted verbatim in all three variants. A null name concatenates as an
        /// empty string, leaving empty parentheses.
        /// </summary>
        public static string LocalOrthoAttribution(string fileName, string lang = null) =>
            L(lang, "正射影像：使用者提供（" + fileName + "）", "Orthophoto: supplied by the user (" + fileName + ")", "オルソ画像：利用者提供（" + fileName + "）");

        // ===== 匯出附註（離線 HTML） =====
        public static string BimAnimNotExported(string model, string clip, int frames, string lang = null) => L(lang,
            $"外部模型「{model}」之動畫「{clip}」（{frames} 影格）未匯出：以第一影格靜態展示，請於桌面版 3D 頁播放",
            $"Animation \"{clip}\" of external model \"{model}\" ({frames} frames) was not exported: shown at its first frame; play it on the 3D page of the desktop app",
            $"外部モデル「{model}」のアニメーション「{clip}」（{frames} フレーム）は書き出していません。最初のフレームで静止表示しています。デスクトップ版の 3D ページで再生してください");

        /// <summary>
        /// The mib value uses the "0" custom format, so it is shown rounded to a whole number, e.g.
        /// 12.6 becomes "13". It is formatted with the current culture. The English text covers
        /// both counts with "mesh(es)" rather than choosing a singular or plural form.
        /// </summary>
        public static string BimTexNotEmbedded(int meshes, double mib, string lang = null) => L(lang,
            $"{meshes} 個外部模型網格之貼圖超過離線檔內嵌上限（{mib:0} MiB），未內嵌，該網格不貼圖顯示",
            $"The textures of {meshes} external model mesh(es) exceed the embedding limit of the offline file ({mib:0} MiB); they were not embedded and those meshes are shown without texture",
            $"{meshes} 個の外部モデルメッシュのテクスチャはオフラインファイルの埋め込み上限（{mib:0} MiB）を超えるため埋め込まず、テクスチャなしで表示します");

        // ===== 錯誤訊息 =====
        public static string OrthoUnsupportedFormat(string ext) =>
            P("不支援之正射影像格式：" + ext + "（支援 .png／.jpg／.tif）", "Unsupported orthophoto format: " + ext + " (supported: .png / .jpg / .tif)", "未対応のオルソ画像形式です：" + ext + "（対応：.png／.jpg／.tif）");

        /// <summary>
        /// names is inserted as one string, so the caller must already have joined the candidate
        /// world-file names it looked for.
        /// </summary>
        public static string OrthoWorldFileMissing(string names) =>
            P("找不到世界檔（" + names + "）：無法得知影像之平面位置", "World file not found (" + names + "): the image cannot be georeferenced", "ワールドファイルが見つかりません（" + names + "）：画像の平面位置が分かりません");

        /// <summary>
        /// Only the Chinese variant includes coreMessage. The English and Japanese variants ignore
        /// it and give a fixed explanation of the GeoTIFF tags and EPSG code they require.
        /// </summary>
        public static string OrthoGeoTiffGeorefFailed(string file, string coreMessage) => P(
            "「" + file + "」未附世界檔，且其內嵌地理參照無法使用：" + coreMessage,
            "\"" + file + "\" has no world file and its embedded GeoTIFF georeference cannot be used (it needs ModelPixelScale + ModelTiepoint or ModelTransformation tags and an EPSG code). Attach a world file (.tfw) and a .prj with an EPSG code",
            "「" + file + "」にはワールドファイルがなく、GeoTIFF 内蔵の地理参照も使用できません（ModelPixelScale＋ModelTiepoint または ModelTransformation タグと EPSG コードが必要です）。ワールドファイル（.tfw）と EPSG コード付きの .prj を添付してください");

        /// <summary>
        /// The listed order (pixel width, two rotation terms, pixel height, upper-left E,
        /// upper-left N) is the six-line layout a world file uses. The message only describes it
        /// and checks nothing.
        /// </summary>
        public static string OrthoWorldFileInvalid(string file) =>
            P("世界檔「" + file + "」須為 6 行數值（像元寬、旋轉、旋轉、像元高、左上 E、左上 N）", "World file \"" + file + "\" must contain 6 numeric lines (pixel width, rotation, rotation, pixel height, upper-left E, upper-left N)", "ワールドファイル「" + file + "」は 6 行の数値（画素幅、回転、回転、画素高、左上 E、左上 N）である必要があります");

        public static string OrthoRotated => P(
            "世界檔含旋轉項：目前只支援正北向影像，請先以 GIS 軟體重新取樣為正北向",
            "The world file has rotation terms: only north-up images are supported; resample to north-up in GIS software first",
            "ワールドファイルに回転項があります：北向きの画像のみ対応です。GIS ソフトで北向きに再サンプリングしてください");

        public static string OrthoCrsUnknown(string file) => P(
            "無法判定「" + file + "」之座標系：找不到 .prj，或 .prj 未載明 EPSG 代碼。請附含 EPSG 代碼之 .prj，或明確指定影像座標系",
            "Cannot determine the coordinate system of \"" + file + "\": no .prj file, or the .prj has no EPSG code. Supply a .prj with an EPSG code, or state the image's coordinate system explicitly",
            "「" + file + "」の座標系を判定できません：.prj がないか、.prj に EPSG コードがありません。EPSG コード付きの .prj を添付するか、画像の座標系を明示してください");

        /// <summary>
        /// Both coordinate-system strings are inserted exactly as the caller formats them.
        /// </summary>
        public static string OrthoCrsMismatch(string imageCrs, string projectCrs) => P(
            $"影像座標系 {imageCrs} 與專案座標系 {projectCrs} 不同；本程式不重投影影像，請先轉換為專案座標系",
            $"The image coordinate system {imageCrs} differs from the project coordinate system {projectCrs}; images are not reprojected, so convert it to the project system first",
            $"画像の座標系 {imageCrs} はプロジェクトの座標系 {projectCrs} と異なります。画像は再投影しないため、先にプロジェクトの座標系へ変換してください");

        public static string OrthoDecodeFailed(string reason) =>
            P("無法解碼正射影像：" + reason, "Cannot decode the orthophoto: " + reason, "オルソ画像をデコードできません：" + reason);

        public static string OrthoNoOverlap => P("正射影像範圍與目前地形不重疊", "The orthophoto does not overlap the current terrain", "オルソ画像の範囲が現在の地形と重なりません");

        /// <summary>
        /// The attribution text is appended after a full-width bar in every language, so it appears
        /// unchanged after the size.
        /// </summary>
        public static string OrthoApplied(int w, int h, string attribution) => P(
            $"已貼合正射影像 {w}×{h} px｜{attribution}",
            $"Orthophoto draped ({w}×{h} px)｜{attribution}",
            $"オルソ画像を重ね合わせました（{w}×{h} px）｜{attribution}");

        /// <summary>
        /// The EPSG:3826 requirement is stated only in the text; this method does not compare
        /// projectCrs with anything.
        /// </summary>
        public static string NlscNotTm2(string projectCrs) =>
            P("國土測繪圖磚為 TWD97 TM2（EPSG:3826），專案座標系為 " + projectCrs + "；本程式不重投影圖磚", "NLSC tiles are in TWD97 TM2 (EPSG:3826) but the project uses " + projectCrs + "; tiles are not reprojected", "台湾国土測絵センターのタイルは TWD97 TM2（EPSG:3826）ですが、プロジェクトは " + projectCrs + " です。タイルは再投影しません");

        /// <summary>
        /// got and total are printed as given, e.g. 12 and 20 give "(12/20)" in English. No check
        /// is made that got does not exceed total.
        /// </summary>
        public static string NlscSealedCacheOnly(int got, int total) => P(
            $"封閉模式：未連外網，只用本機離線快取之圖磚（{got}／{total} 張）",
            $"Sealed mode: no outbound connection; only locally cached tiles are used ({got}/{total})",
            $"閉域モード：外部接続は行わず、ローカルのキャッシュ済みタイルのみ使用します（{got}／{total} 枚）");

        public static string NlscNoTiles => P("取不到任何圖磚（離線且本機無快取）", "No tiles available (offline and nothing cached locally)", "タイルを取得できません（オフラインかつローカルキャッシュなし）");

        /// <summary>
        /// Same count format as the sealed-mode message, but used for partial downloads where
        /// missing tiles keep the procedural material.
        /// </summary>
        public static string NlscPartial(int got, int total) =>
            P($"只取得 {got}／{total} 張圖磚，缺圖處維持程序化材質", $"Only {got}/{total} tiles were obtained; missing areas keep the procedural material", $"{got}／{total} 枚のタイルのみ取得しました。欠けた部分は既定の材質のままです");

        /// <summary>
        /// The limit of 64 is fixed wording. Only the tile count is a parameter, so the text must
        /// be edited if the limit enforced elsewhere changes.
        /// </summary>
        public static string NlscTooLarge(int tiles) =>
            P($"地形範圍過大：最粗層級仍需 {tiles} 張圖磚（上限 64）", $"The terrain extent is too large: even the coarsest level needs {tiles} tiles (limit 64)", $"地形範囲が大きすぎます：最も粗いレベルでも {tiles} 枚のタイルが必要です（上限 64）");

        public static string NlscNotEmbedded => P(
            "國土測繪圖磚之快取與內嵌於匯出檔之使用條件尚未查證確認，離線 HTML 未內嵌此貼圖",
            "The terms for caching NLSC tiles and embedding them in exported files have not been confirmed, so this drape was not embedded in the offline HTML",
            "台湾国土測絵センターのタイルのキャッシュとエクスポートファイルへの埋め込みの利用条件が未確認のため、オフライン HTML には埋め込みませんでした");

        // ===== 圖例與資訊面板 =====
        public static string ColorbarNoData(string lang = null) => L(lang, "此疊加模式無定量資料", "No quantitative data for this overlay", "このオーバーレイには定量データがありません");

        /// <summary>
        /// This and the following labels take an optional lang, so info panels can be rendered in a
        /// fixed language.
        /// </summary>
        public static string MemberNoData(string lang = null) => L(lang, "此桿件無設計計算資料", "No design calculation data for this member", "この部材の設計計算データはありません");

        public static string MemberDesignAxial(string lang = null) => L(lang, "設計軸力 N_u", "Design axial force N_u", "設計軸力 N_u");

        public static string MemberAllowableAxial(string lang = null) => L(lang, "容許軸力 N_all", "Allowable axial force N_all", "許容軸力 N_all");

        public static string VerdictPass(string lang = null) => L(lang, "合格", "Pass", "適合");

        public static string VerdictFail(string lang = null) => L(lang, "不合格", "Fail", "不適合");

        public static string VerdictUndetermined(string lang = null) => L(lang, "未判定", "Not determined", "未判定");

        public static string NotesTitle(string lang = null) => L(lang, "場景說明", "Scene notes", "シーンの説明");

        /// <summary>
        /// Maps member-type codes to names by exact, case-sensitive match. Any other code,
        /// including null, matches the discard arm and gets the generic "Member" label.
        /// </summary>
        public static string MemberKind(string kind, string lang = null) => kind switch
        {
            "strut" => L(lang, "內撐", "Strut", "切梁"),
            "corner_brace" => L(lang, "角撐", "Corner brace", "火打ち梁"),
            "waler" => L(lang, "圍令", "Waler", "腹起し"),
            "king_post" => L(lang, "中間柱", "King post", "中間杭"),
            _ => L(lang, "桿件", "Member", "部材"),
        };

        /// <summary>
        /// The English form starts with a lowercase "level", unlike the capitalised labels around
        /// it, so callers combine it with other text as a lowercase fragment.
        /// </summary>
        public static string MemberLevel(int n, string lang = null) =>
            L(lang, $"第 {n} 階", $"level {n}", $"第 {n} 段");

        /// <summary>切片圖例／資訊面板之量名。</summary>
        public static string QuantityName(string q, string lang, string zhFallback) => q switch
        {
            "elevation" => L(lang, "高程", "Elevation", "標高"),
            "strut_dc" => L(lang, "內撐應力比 D/C", "Strut D/C ratio", "切梁 D/C 比"),
            "slope_fs" => L(lang, "邊坡安全係數 FS", "Slope factor of safety FS", "斜面安全率 FS"),
            "flood_depth" => L(lang, "最大淹水深度", "Maximum flood depth", "最大浸水深"),
            "cut_fill" => L(lang, "挖填高差 ΔZ", "Cut/fill depth ΔZ", "切盛高 ΔZ"),
            "angular_distortion" => L(lang, "角變量 β", "Angular distortion β", "角変位 β"),
            "inclinometer" => L(lang, "傾度管側移 δh", "Inclinometer displacement δh", "傾斜計変位 δh"),
            _ => zhFallback,
        };

        /// <summary>
        /// 圖例短說明：固定句逐字比對，未命中者交由 <see cref="CoreText"/> 翻譯。
        /// </summary>
        public static string LegendReason(string zh, string lang)
        {
            // Resolves the effective language once, so a null lang is judged against the current
            // interface language.
            var code = lang ?? UiI18n.CurrentLanguage;
            // Because && binds tighter than ||, this returns the input unchanged when it is null
            // or empty, or when the language is anything other than en or ja. Chinese therefore
            // needs no lookup.
            if (string.IsNullOrEmpty(zh) || code != "en" && code != "ja")
                return zh;
            // The match is exact on the whole Chinese sentence, so a sentence that differs by even
            // one character misses this table. Each hit is an (English, Japanese) pair. The cast
            // on the null arm gives the switch a nullable tuple type.
            var hit = zh switch
            {
                "專案無地形資料" => ("The project has no terrain data", "プロジェクトに地形データがありません"),
                "無支撐系統之 3D 桿件（需 [[geotech.braced_cuts]] 與 [[scene.braced_cuts_3d]] 平面配置）" =>
                    ("No 3D strut members (requires [[geotech.braced_cuts]] and a [[scene.braced_cuts_3d]] layout)",
                     "支保工の 3D 部材がありません（[[geotech.braced_cuts]] と [[scene.braced_cuts_3d]] の平面配置が必要）"),
                "桿件皆無計算結果" => ("No member has calculation results", "どの部材にも計算結果がありません"),
                "專案無邊坡穩定分析" => ("The project has no slope stability analysis", "プロジェクトに斜面安定解析がありません"),
                "淹水深度無本案檢核門檻，hy-regs 亦未收錄有出處之深度門檻；可於 scene.legend_user_lines 自訂" =>
                    ("Flood depth has no project check threshold and hy-regs holds no sourced depth threshold; you can set your own in scene.legend_user_lines",
                     "浸水深には本プロジェクトの照査しきい値がなく、hy-regs にも出典のある深さのしきい値はありません。scene.legend_user_lines で設定できます"),
                "專案無二維淹水模擬" => ("The project has no 2D flood simulation", "プロジェクトに 2D 浸水シミュレーションがありません"),
                "專案無整地設計面" => ("The project has no grading design surface", "プロジェクトに造成計画面がありません"),
                "專案無鄰房角變量計算結果；1/500、1/200 等門檻未見於 hy-regs 之有出處常數，不畫法規線" => (
                    "No angular distortion results for neighboring buildings; thresholds such as 1/500 and 1/200 have no sourced constant in hy-regs, so no code lines are drawn",
                    "近接家屋の角変位の計算結果がありません。1/500・1/200 などのしきい値は hy-regs に出典のある定数がないため、法令線は描きません"),
                "專案無傾度管監測資料；管理值（如 25／45 mm）未見於 hy-regs 之有出處常數，不畫法規線" => (
                    "No inclinometer monitoring data; management values such as 25/45 mm have no sourced constant in hy-regs, so no code lines are drawn",
                    "傾斜計の監視データがありません。管理値（25／45 mm など）は hy-regs に出典のある定数がないため、法令線は描きません"),
                _ => ((string, string)?)null,
            };
            // Chooses the Japanese entry when lang is "ja", or when lang is null and UiI18n.IsJa
            // is true. Otherwise it chooses the English entry.
            if (hit is { } h)
                return lang == "ja" || lang == null && UiI18n.IsJa ? h.Item2 : h.Item1;
            // Sentences not in the table fall through to CoreText, chosen by the resolved code.
            return code == "ja" ? CoreText.Ja(zh) : CoreText.En(zh);
        }

        /// <summary>
        /// 圖例線名：以圖例之 zh 原字串為鍵，固定句逐字比對；
        /// 邊坡 FS 門檻句依用途與荷載條件組成。
        /// </summary>
        public static string LegendLineLabel(string zh, string kind, string lang)
        {
            // Same language gate as LegendReason. Without en or ja, or with empty text, the
            // Chinese label is returned unchanged.
            var code = lang ?? UiI18n.CurrentLanguage;
            if (code != "en" && code != "ja" || string.IsNullOrEmpty(zh))
                return zh;
            // After the gate, the code can only be "en" or "ja", so a single flag picks between
            // the two outputs.
            bool isJa = code == "ja";
            // Japanese keeps this line as it is. English swaps the full-width parentheses for
            // ASCII ones.
            if (zh == "N_u = N_all（D/C = 1.00）")
                return isJa ? zh : "N_u = N_all (D/C = 1.00)";
            if (zh == "挖填分界 ΔZ = 0")
                return isJa ? "切盛境界 ΔZ = 0" : "Cut/fill boundary ΔZ = 0";
            // This check runs before the kind test, so "使用者設定" is translated even when kind is
            // "user".
            if (zh == "使用者設定")
                return isJa ? "ユーザー設定" : "User setting";
            // Captures purpose, loading case and the threshold text. For "永久性・暴雨 FS ≥ 1.1",
            // English gives "Permanent, heavy rain: FS ≥ 1.1" and Japanese gives "永久・豪雨時 FS ≥
            // 1.1". The threshold after ≥ is copied verbatim.
            var m = Regex.Match(zh, @"^(永久性|臨時性)・(平時|暴雨|地震) FS ≥ (.+)$");
            if (m.Success)
            {
                // The pattern allows only two purpose words, so anything that is not 永久性 must be
                // 臨時性.
                string purpose = m.Groups[1].Value == "永久性"
                    ? (isJa ? "永久" : "Permanent") : (isJa ? "仮設" : "Temporary");
                // The pattern restricts the loading case to three words, so the discard arm
                // handles only 地震.
                string loading = m.Groups[2].Value switch
                {
                    "平時" => isJa ? "常時" : "normal",
                    "暴雨" => isJa ? "豪雨時" : "heavy rain",
                    _ => isJa ? "地震時" : "seismic",
                };
                return isJa
                    ? $"{purpose}・{loading} FS ≥ {m.Groups[3].Value}"
                    : $"{purpose}, {loading}: FS ≥ {m.Groups[3].Value}";
            }
            // Lines of kind "user" are returned untouched in every language. All other unmatched
            // labels go to CoreText.
            return kind == "user" ? zh : (isJa ? CoreText.Ja(zh) : CoreText.En(zh));
        }
    }
}
