/*
 * Builds the user-facing message and label strings for the tactical scene view, each in
 * Traditional Chinese, English and Japanese. The strings cover external building-model import
 * results, side-wall labels, entrance-ramp checks, ground-anchor clash warnings, alternative
 * retaining schemes, distance and clearance readouts, two-review element tracking and binary
 * scene-package errors. Every member sends its three variants through P, which returns whatever
 * UiI18n.Pick chooses. Nothing is cached and no state is shared, so each property read or method
 * call builds its strings again. None of the members checks a threshold or picks a verdict:
 * callers choose which message applies and pass in values that are already computed.
 */
using System;
using System.Windows;

namespace HydroStudio
{
    // ═════════════════════════════════════════════════════════════════════════
    // 戰術場景引擎文字（第 10-17 號戰術書之面向操作屬性欄、開挖熱區出行車規
    // 包絡線（C18）與入口斜坡三大衝突偵測（C16～C18）、地錨備選方案清單（P4）、
    // 場景檢視上下左右動態側牆標註）：本檔集中管理這批文字，每則三語，
    // 中文維持原文（真相原則：繁中為原文）。
    // ═════════════════════════════════════════════════════════════════════════
    internal static class TacticalSceneText
    {
        /// <summary>
        /// Callers must pass the three variants in the fixed order Chinese, English, Japanese. C#
        /// evaluates all three arguments, including every interpolation and format, before Pick
        /// runs, so the formatting cost is paid for all three languages on every call.
        /// </summary>
        private static string P(string zh, string en, string ja)
        {
            // This is the only call into the localisation helper, so a change in how the language
            // is chosen here affects every message in the class.
            return UiI18n.Pick(zh, en, ja);
        }

        // ─── 外部建築模型匯入（BIM 營建套圖與物理干涉檢核管理員）─────────
        public static string BimDropFailed(string file, string reason) =>
            P($"無法匯入外部三維建築模型「{file}」：{reason}",
              $"Cannot import the external 3D building model \"{file}\": {reason}",
              $"外部 3D 建物モデル「{file}」を取り込めません：{reason}");
        /// <summary>
        /// Turns the inferred unit and the raw bounding-box extents into a note saying the unit was
        /// guessed. The extents are printed as received, in the model's original units.
        /// </summary>
        public static string BimUnitInferred(
            TacticalBimAlignAndClashManager.BimUnitKind unit, double sx, double sy, double sz)
        {
            // The three unit words are filled together in each switch branch so the languages
            // cannot drift apart for a given unit.
            string unitZh, unitEn, unitJa;
            // Four enum values get their own words. Any other value falls to the default branch
            // and is reported as metres.
            switch (unit)
            {
                // Millimetres are listed first. The enum order does not matter here because each
                // case is matched by value.
                case TacticalBimAlignAndClashManager.BimUnitKind.Millimeter:
                    unitZh = "公釐"; unitEn = "millimetres"; unitJa = "ミリメートル"; break;
                case TacticalBimAlignAndClashManager.BimUnitKind.Centimeter:
                    unitZh = "公分"; unitEn = "centimetres"; unitJa = "センチメートル"; break;
                // Imperial units get words too, so an inferred foot or inch scale can be reported
                // without a fallback.
                case TacticalBimAlignAndClashManager.BimUnitKind.Foot:
                    unitZh = "英尺"; unitEn = "feet"; unitJa = "フィート"; break;
                case TacticalBimAlignAndClashManager.BimUnitKind.Inch:
                    unitZh = "英寸"; unitEn = "inches"; unitJa = "インチ"; break;
                // The default also catches any enum value added later, and such a value would be
                // reported as metres until a case is written for it.
                default:
                    // The metre wording has to match the advice in the message itself, which tells
                    // the user to re-export in metres.
                    unitZh = "公尺"; unitEn = "metres"; unitJa = "メートル"; break;
            }
            // "0.###" keeps up to three decimals and drops trailing zeros. For example, 12000,
            // 8500.5 and 3.25 give "12000 × 8500.5 × 3.25". The decimal separator follows the
            // current culture.
            var dims = $"{sx:0.###} × {sy:0.###} × {sz:0.###}";
            // The same dims string is put into all three variants, so the numbers look the same
            // whichever language is picked.
            return P($"此格式檔內無單位資訊，已依原始外包絡（{dims}）推定單位為{unitZh}；若不符，請以公尺匯出後重新匯入。",
                     $"This format carries no unit information, so the unit was inferred as {unitEn} from the raw bounding box ({dims}). If this is wrong, export the model in metres and import it again.",
                     $"この形式には単位情報がないため、元の外接ボックス（{dims}）から単位を{unitJa}と推定しました。異なる場合はメートル単位で書き出して再度取り込んでください。");
        }
        /// <summary>
        /// An expression-bodied property, so P runs again on every read instead of returning a
        /// stored string.
        /// </summary>
        public static string BimFileNotFound =>
            P("找不到外部三維建築模型檔案。", "External 3D building model file not found.",
              "外部 3D 建物モデルファイルが見つかりません。");
        public static string BimNoTriangles =>
            P("外部三維建築模型檔案不含有效三角網格面片。", "The external 3D building model file contains no valid triangle mesh faces.",
              "外部 3D 建物モデルファイルに有効な三角形メッシュ面がありません。");
        /// <summary>
        /// The extension is echoed as given. The list of supported formats is fixed text in all
        /// three variants, so a change to the accepted formats means editing each one.
        /// </summary>
        public static string BimUnsupportedFormat(string ext) =>
            P($"不支援之外部三維檔案格式：{ext}（支援 .gltf/.glb/.obj/.stl/.dxf/.ifc）",
              $"Unsupported external 3D file format: {ext} (supported: .gltf/.glb/.obj/.stl/.dxf/.ifc)",
              $"未対応の外部 3D ファイル形式です：{ext}（対応：.gltf/.glb/.obj/.stl/.dxf/.ifc）");
        public static string BimInvalidGlbHeader =>
            P("無效之 GLB 二進位檔頭。", "Invalid GLB binary header.",
              "GLB バイナリヘッダーが無効です。");
        /// <summary>
        /// Rotation uses F4 and residual uses F3. For example, 0.5 and 0.42 give "0.5000°" and
        /// "0.420 mm". The "&lt; 1 mm" is literal text and no comparison happens here.
        /// </summary>
        public static string BimTwoPointAligned(double rotationDeg, double residualMm) =>
            P($"已完成雙基準柱心點精確套圖（旋轉角 {rotationDeg:F4}°，雙點座標最大殘差 {residualMm:F3} mm < 1 mm）。",
              $"Two-point column-center alignment completed (rotation {rotationDeg:F4}°, max residual of the two points {residualMm:F3} mm < 1 mm).",
              $"2 基準柱芯点による位置合わせが完了しました（回転角 {rotationDeg:F4}°、2 点座標の最大残差 {residualMm:F3} mm < 1 mm）。");
        /// <summary>
        /// No arguments. It reports in-place placement of a model already in world coordinates.
        /// </summary>
        public static string BimNativeWorld =>
            P("偵測此建築模型已帶入專案相同之二度分帶世界座標，已以 64-bit 雙精度扣除場景中心原位落座。",
              "This building model already uses the project's TM2 world coordinates; it was placed in situ with the scene center subtracted in 64-bit double precision.",
              "この建物モデルはプロジェクトと同じ TM2 世界座標を持っているため、64 ビット倍精度でシーン中心を差し引いて原位置に配置しました。");
        /// <summary>
        /// This message has no closing full stop in any of its three variants, unlike most others.
        /// </summary>
        public static string BimOutlierCentered =>
            P("偵測此建築模型採局部相對座標，已自動為您置中於基地平臺（半透明預覽），請拖曳微調或點擊雙柱心點精確套圖",
              "This building model uses local coordinates, so it was centered on the site platform (semi-transparent preview). Drag to fine-tune or pick two column centers for precise alignment",
              "この建物モデルはローカル座標のため、敷地の平場中央に自動配置しました（半透明プレビュー）。ドラッグで微調整するか、2 つの柱芯点をクリックして正確に位置合わせしてください");
        /// <summary>
        /// The mesh count is printed as a plain integer. The English text hedges the plural as
        /// "mesh(es)" so a count of 1 still reads correctly.
        /// </summary>
        public static string BimTexturesKept(int meshes) =>
            P($"已保留 {meshes} 個網格之貼圖（UV 貼圖座標）。",
              $"Kept the textures of {meshes} mesh(es) with their UV coordinates.",
              $"{meshes} 個のメッシュのテクスチャ（UV 座標）を保持しました。");
        /// <summary>
        /// N0 adds group separators and no decimals. For example, 4096 shows as "4,096" under an
        /// English culture.
        /// </summary>
        public static string BimTexturesDownscaled(int textures, int maxPx) =>
            P($"{textures} 張貼圖長邊超過 {maxPx:N0} 像素，已等比縮小。",
              $"{textures} texture(s) with a long side above {maxPx:N0} pixels were scaled down proportionally.",
              $"長辺が {maxPx:N0} ピクセルを超える {textures} 枚のテクスチャを等比縮小しました。");
        /// <summary>
        /// "0.#" keeps one optional decimal. For example, 67.108864 shows as "67.1" and 64 shows as
        /// "64".
        /// </summary>
        public static string BimTexturesOverCap(int meshes, double megapixels) =>
            P($"{meshes} 個網格之貼圖超過單次匯入貼圖總量上限（{megapixels:0.#} 百萬像素），改以貼圖平均色顯示。",
              $"The textures of {meshes} mesh(es) exceed the per-import texture limit ({megapixels:0.#} megapixels) and are shown in the texture's average colour.",
              $"{meshes} 個のメッシュのテクスチャが 1 回の取り込み上限（{megapixels:0.#} メガピクセル）を超えるため、テクスチャの平均色で表示します。");
        /// <summary>
        /// For meshes that name a texture but lack texture coordinates. The average-colour fallback
        /// is described here, not applied.
        /// </summary>
        public static string BimTexturesNoUv(int meshes) =>
            P($"{meshes} 個網格指定貼圖但無對應貼圖座標，以貼圖平均色顯示。",
              $"{meshes} mesh(es) reference a texture but have no matching texture coordinates and are shown in the texture's average colour.",
              $"{meshes} 個のメッシュはテクスチャを指定していますが対応するテクスチャ座標がないため、テクスチャの平均色で表示します。");
        /// <summary>
        /// Undecodable textures fall back to the material base colour, not the average colour used
        /// by the two messages above.
        /// </summary>
        public static string BimTexturesUndecodable(int meshes) =>
            P($"{meshes} 個網格之貼圖無法解碼，只用材質基本色。",
              $"The textures of {meshes} mesh(es) could not be decoded; only the material's base colour is used.",
              $"{meshes} 個のメッシュのテクスチャを復号できないため、材質の基本色のみを使用します。");
        /// <summary>
        /// Five values are spliced in. Seconds use "0.##", so 2.5 shows as "2.5". The clip name is
        /// quoted as given.
        /// </summary>
        public static string BimAnimSampled(string clip, int clipTotal, int frames, double seconds, int meshes) =>
            P($"已取第一段動畫「{clip}」（共 {clipTotal} 段），匯入時以 CPU 蒙皮取樣 {frames} 影格（{seconds:0.##} 秒），{meshes} 個網格可於 3D 頁動畫清單播放。",
              $"Sampled the first animation \"{clip}\" (of {clipTotal}) with CPU skinning at import: {frames} frames ({seconds:0.##} s). {meshes} mesh(es) can be played from the animation list on the 3D page.",
              $"最初のアニメーション「{clip}」（全 {clipTotal} 件）を取り込み時に CPU スキニングで {frames} フレーム（{seconds:0.##} 秒）サンプリングしました。{meshes} 個のメッシュを 3D ページのアニメーション一覧で再生できます。");
        /// <summary>
        /// Both counts use N0, so for example 250000 against 200000 reads "250,000" and "200,000".
        /// </summary>
        public static string BimAnimOverCap(int vertices, int maxVertices) =>
            P($"動畫網格頂點數 {vertices:N0} 超過上限 {maxVertices:N0}，改以第一影格靜態展示。",
              $"The animated meshes have {vertices:N0} vertices, above the limit of {maxVertices:N0}, so they are shown statically at the first frame.",
              $"アニメーションするメッシュの頂点数 {vertices:N0} が上限 {maxVertices:N0} を超えるため、最初のフレームで静止表示します。");
        /// <summary>
        /// The size limit is in MiB with "0.#" formatting. This one covers textures left out of the
        /// project cache, and the next covers animation frames.
        /// </summary>
        public static string BimCapsuleTexturesOverCap(int meshes, double mib) =>
            P($"{meshes} 個外部模型網格之貼圖超過專案膠囊快取上限（{mib:0.#} MiB），未存入，重開後以平均色顯示。",
              $"The textures of {meshes} external model mesh(es) exceed the project capsule cache limit ({mib:0.#} MiB) and were not stored; after reopening they are shown in their average colour.",
              $"{meshes} 個の外部モデルメッシュのテクスチャはプロジェクトカプセルキャッシュの上限（{mib:0.#} MiB）を超えるため保存せず、再度開いたときは平均色で表示します。");
        /// <summary>
        /// Same wording pattern and cap format as the texture version. Only the fallback differs:
        /// the first frame instead of the average colour.
        /// </summary>
        public static string BimCapsuleAnimOverCap(int meshes, double mib) =>
            P($"{meshes} 個外部模型網格之動畫影格超過專案膠囊快取上限（{mib:0.#} MiB），未存入，重開後以第一影格靜態展示。",
              $"The animation frames of {meshes} external model mesh(es) exceed the project capsule cache limit ({mib:0.#} MiB) and were not stored; after reopening they are shown statically at the first frame.",
              $"{meshes} 個の外部モデルメッシュのアニメーションフレームはプロジェクトカプセルキャッシュの上限（{mib:0.#} MiB）を超えるため保存せず、再度開いたときは最初のフレームで静止表示します。");
        /// <summary>
        /// The count is of skipped morph-weight channels. The reasons listed in the text are not
        /// checked in this class.
        /// </summary>
        public static string BimAnimMorphSkipped(int channels) =>
            P($"形變目標（weights）動畫通道 {channels} 條之格式不符（取樣器缺漏、或每鍵權重數與網格之形變目標數不一致），已略過。",
              $"{channels} morph-target (weights) animation channel(s) are malformed (missing sampler, or the number of weights per key does not match the mesh's morph targets) and were skipped.",
              $"モーフターゲット（weights）のアニメーションチャンネル {channels} 本は形式が不正（サンプラーの欠落、またはキーごとのウェイト数がメッシュのモーフターゲット数と一致しない）のため省略しました。");

        // ─── 動態法規側牆標註 ────────────────────────────────────────────
        public static string SideNorthUphill =>
            P("北側迎山背牆", "North (uphill) back wall", "北側（山側）背面壁");
        /// <summary>
        /// The side labels carry no numbers. North and south include the uphill and downhill sense
        /// in every language.
        /// </summary>
        public static string SideSouthDownhill =>
            P("南側順坡前牆", "South (downhill) front wall", "南側（谷側）前面壁");
        /// <summary>
        /// The east and west labels are plain side names with no slope wording.
        /// </summary>
        public static string SideEast => P("東側邊牆", "East side wall", "東側側壁");
        public static string SideWest => P("西側邊牆", "West side wall", "西側側壁");

        // ─── 入口斜坡三大衝突偵測（C16～C18）─────────────────────────────
        public static string RampStepRed(double cm) =>
            P($"🔴 交界高程斷差 {cm:F1}cm (>3cm 應調整整地或道路縱坡)",
              $"🔴 Junction elevation step {cm:F1}cm (>3cm: adjust the grading or road profile)",
              $"🔴 接続部の段差 {cm:F1}cm（>3cm：造成または道路縦断を調整）");
        /// <summary>
        /// Pairs with the red step message. F1 rounds for display, so 3.04 cm prints "3.0cm"
        /// whichever of the pair the caller picked.
        /// </summary>
        public static string RampStepOk(double cm) =>
            P($"🟢 交界高程差 {cm:F1}cm (合格)",
              $"🟢 Junction elevation difference {cm:F1}cm (OK)",
              $"🟢 接続部の高低差 {cm:F1}cm（適合）");
        /// <summary>
        /// The grade break is printed as a percent number already scaled by the caller, using F1
        /// with no "%" conversion. For example, 8.25 gives "8.2%" or "8.3%" depending on double
        /// rounding.
        /// </summary>
        public static string RampGradeRed(double pct) =>
            P($"🔴 坡度折角差 {pct:F1}% (需增設 3～5m 緩和段防刮底盤)",
              $"🔴 Grade break {pct:F1}% (add a 3–5m transition to prevent scraping)",
              $"🔴 勾配折れ {pct:F1}%（底擦り防止に 3～5m の緩和区間が必要）");
        /// <summary>
        /// Same input and format as the red grade message, with a "smooth" verdict.
        /// </summary>
        public static string RampGradeOk(double pct) =>
            P($"🟢 坡度折角差 {pct:F1}% (平順)",
              $"🟢 Grade break {pct:F1}% (smooth)",
              $"🟢 勾配折れ {pct:F1}%（滑らか）");
        /// <summary>
        /// F2 clearance. For example, 2.0 prints "2.00m". The 2.10 m limit is text only.
        /// </summary>
        public static string RampClearRed(double m) =>
            P($"🔴 入口梁底鉛直淨空 {m:F2}m (<2.10m 撞梁危險)",
              $"🔴 Entrance beam soffit clearance {m:F2}m (<2.10m: collision risk)",
              $"🔴 入口梁下の鉛直クリアランス {m:F2}m（<2.10m：衝突の危険）");
        /// <summary>
        /// The green counterpart keeps the same 2.10 m wording as the red one, so any change to
        /// that limit means editing both.
        /// </summary>
        public static string RampClearOk(double m) =>
            P($"🟢 入口梁底淨空 {m:F2}m (≥2.10m 合格)",
              $"🟢 Entrance beam soffit clearance {m:F2}m (≥2.10m OK)",
              $"🟢 入口梁下のクリアランス {m:F2}m（≥2.10m 適合）");

        // ─── 地錨衝突檢核規則 ───────────────────────────────────────────
        public static string ClashCivilTrespass(string id, double lengthM) =>
            P($"【民法越界侵權紅燈】地錨 {id} 穿出私有鄰地緋紅光幕 {lengthM:F3}m（≥1mm）且未登錄所有權人書面同意書文號（違反民法第 767、796-1 條）！",
              $"[Civil Code encroachment – red] Anchor {id} crosses the private neighbor-lot curtain by {lengthM:F3}m (≥1mm) with no owner's written consent number on record (violates Civil Code ({ViewRegCivil}) Arts. 767 and 796-1)!",
              $"【民法越境侵害・赤信号】アンカー {id} が私有隣地の境界幕を {lengthM:F3}m（≥1mm）越えており、所有者の書面同意書番号が登録されていません（『{ViewRegCivil}』第 767・796-1 条違反）！");
        /// <summary>
        /// Spliced into the English and Japanese variants of the civil-encroachment message so the
        /// statute is named by its Chinese title in every language. Declaring it after its use is
        /// fine for a static const.
        /// </summary>
        private const string ViewRegCivil = "民法";
        /// <summary>
        /// Takes only the anchor id, because the rule it reports does not depend on any measured
        /// value.
        /// </summary>
        public static string ClashPublicRoadPermanent(string id) =>
            P($"【公有路權紅燈攔截】地錨 {id} 為永久型地錨，禁止打入公有道路紫晶管制幕下方，請改採可拆式臨時地錨或基地內支撐工法！",
              $"[Public right-of-way – red] Anchor {id} is permanent and may not be installed under the public-road control curtain; use removable temporary anchors or on-site bracing instead!",
              $"【公道用地・赤信号】アンカー {id} は永久アンカーのため公道の規制幕の下には打設できません。除去式仮設アンカーまたは敷地内の支保工に変更してください！");
        /// <summary>
        /// The cover depth uses F2. The 3.5 m band is fixed text.
        /// </summary>
        public static string ClashShallowUtility(string id, double coverM) =>
            P($"【民生管線帶橘紅預警】可拆式臨時地錨 {id} 進入公有道路下方覆土僅 {coverM:F2}m (<3.5m 高危管線保護帶)，已提示預算增列可拆式特殊錨具與解錨抽除工項。",
              $"[Utility zone – orange] Removable temporary anchor {id} enters below the public road with only {coverM:F2}m of cover (<3.5m high-risk utility zone); add removable special anchorages and de-tensioning/extraction items to the budget.",
              $"【ライフライン帯・橙警告】除去式仮設アンカー {id} が公道下に入り、土被りは {coverM:F2}m のみです（<3.5m の高リスク埋設管保護帯）。除去式特殊定着具と除去工の計上を推奨します。");
        /// <summary>
        /// P0 multiplies by 100, so the deviation rate must be a fraction. For example, 0.03 prints
        /// "3%", while passing 3 would print "300%".
        /// </summary>
        public static string ClashDeviationCone(string id, double deviationRate, double radiusM, string target, double clearM) =>
            P($"【考慮鑽孔偏斜之潛在擊穿預警】地錨 {id}（偏斜率 {deviationRate:P0} 包絡半徑 {radiusM:F2}m）距「{target}」淨距僅 {clearM:F2}m，有鑽破風險！",
              $"[Possible strike considering drilling deviation] Anchor {id} (deviation {deviationRate:P0}, envelope radius {radiusM:F2}m) is only {clearM:F2}m clear of \"{target}\"; risk of drilling through!",
              $"【削孔偏差を考慮した貫通警告】アンカー {id}（偏差率 {deviationRate:P0}、包絡半径 {radiusM:F2}m）と「{target}」の離隔は {clearM:F2}m のみで、貫通の危険があります！");
        /// <summary>
        /// Both lengths use F1. The 1.5 m stable-ground embedment in the text is fixed, and neededM
        /// is shown separately.
        /// </summary>
        public static string ClashSlipEmbed(string id, double freeLengthM, double neededM) =>
            P($"【滑動面錨碇不足預警】地錨 {id} 自由段 {freeLengthM:F1}m 未穿過臨界滑動面並退入穩定地層 ≥1.5m（需至少 {neededM:F1}m）！",
              $"[Insufficient anchorage beyond the slip surface] Anchor {id} free length {freeLengthM:F1}m does not pass the critical slip surface by ≥1.5m into stable ground (needs at least {neededM:F1}m)!",
              $"【すべり面以深の定着不足】アンカー {id} の自由長 {freeLengthM:F1}m は臨界すべり面を越えて安定地盤へ ≥1.5m 入っていません（最低 {neededM:F1}m 必要）！");
        /// <summary>
        /// The bond-zone cover uses F2 against the fixed 4.5 m text.
        /// </summary>
        public static string ClashGroutBlowout(string id, double coverM) =>
            P($"【淺覆土高壓灌漿暴漿預警】地錨 {id} 錨碇段中心覆土僅 {coverM:F2}m (<4.5m)，極易水力劈裂頂凸鄰地路面，建議調陡俯角或改低壓土釘！",
              $"[Shallow-cover grout blow-out] Anchor {id} bond-zone center has only {coverM:F2}m of cover (<4.5m); hydraulic fracturing may heave adjacent ground or pavement. Steepen the inclination or switch to low-pressure soil nails!",
              $"【浅い土被りでの高圧注入噴出警告】アンカー {id} の定着部中心の土被りは {coverM:F2}m のみ（<4.5m）で、水圧破砕により隣地・路面が隆起するおそれがあります。傾角を急にするか低圧の補強土ネイルに変更してください！");
        /// <summary>
        /// Arguments are ordered wall then id for each side. The English text lists the id first
        /// but keeps idA with wallA and idB with wallB.
        /// </summary>
        public static string ClashCornerCollision(string wallA, string idA, string wallB, string idB, double distM) =>
            P($"【轉角地錨地下對撞紅環】牆段 {wallA} 地錨 {idA} 與牆段 {wallB} 地錨 {idB} 空間軸線最短淨距僅 {distM:F2}m (<1.20m)！",
              $"[Corner anchor collision – red] Anchor {idA} of wall segment {wallA} and anchor {idB} of wall segment {wallB} are only {distM:F2}m apart (<1.20m)!",
              $"【隅角部アンカー交差・赤】壁区間 {wallA} のアンカー {idA} と壁区間 {wallB} のアンカー {idB} の軸線最短離隔は {distM:F2}m のみです（<1.20m）！");

        // ─── 地錨備選自動放行方案清單（P4）──────────────────────────────
        public static string AltCounterfortName =>
            P("方案甲：基地內扶壁式鋼筋混凝土擋土牆",
              "Scheme A: on-site counterfort RC retaining wall",
              "ケース A：敷地内控え壁式 RC 擁壁");
        /// <summary>
        /// Only the base width varies. The 3.5 m spacing and 0.45 m thickness are fixed in the
        /// text.
        /// </summary>
        public static string AltCounterfortSpec(double baseWidthM) =>
            P($"底版全寬 B={baseWidthM:F2}m（完全退縮於基地界線內）、扶壁間距 3.5m、牆厚 0.45m",
              $"Base width B={baseWidthM:F2}m (fully within the lot line), counterfort spacing 3.5m, wall thickness 0.45m",
              $"底版全幅 B={baseWidthM:F2}m（敷地境界内に完全に収める）、控え壁間隔 3.5m、壁厚 0.45m");
        /// <summary>
        /// A note string with no parameters, paired with the Scheme A name and spec.
        /// </summary>
        public static string AltCounterfortNote =>
            P("零地錨越界、永久免維護，適合基地內側尚有開挖回填空間之坡地平臺",
              "No anchor encroachment and maintenance-free; suits hillside platforms with room to excavate and backfill on site",
              "アンカー越境がなく維持管理不要。敷地内に掘削・埋戻しの余地がある傾斜地の平場に適します");
        /// <summary>
        /// The second alternative scheme. Its name, spec and note follow the same three-part
        /// pattern as Scheme A.
        /// </summary>
        public static string AltPilesName =>
            P("方案乙：基地內雙排剛性冠梁懸臂抗滑排樁",
              "Scheme B: on-site double-row cantilever piles with a rigid capping beam",
              "ケース B：敷地内 2 列剛結頭つなぎ梁付き自立式抑止杭");
        /// <summary>
        /// Diameter and row spacing use F2, while length uses F1. For example, 1.2, 18 and 3.6 give
        /// "D=1.20m", "L=18.0m" and "3.60m".
        /// </summary>
        public static string AltPilesSpec(double diameterM, double lengthM, double rowSpacingM) =>
            P($"雙排全套管基樁 D={diameterM:F2}m、樁長 L={lengthM:F1}m、前後排距 {rowSpacingM:F2}m 剛性連梁",
              $"Double-row fully cased piles D={diameterM:F2}m, length L={lengthM:F1}m, row spacing {rowSpacingM:F2}m with rigid tie beams",
              $"2 列全周回転杭 D={diameterM:F2}m、杭長 L={lengthM:F1}m、前後列間隔 {rowSpacingM:F2}m、剛結つなぎ梁");
        /// <summary>
        /// A note string with no parameters for Scheme B.
        /// </summary>
        public static string AltPilesNote =>
            P("完全貼齊地界垂直打設、免鄰地同意書，適合緊鄰既有鄰房或陡峭用地邊界",
              "Installed vertically right at the lot line with no neighbor consent needed; suits sites next to existing buildings or steep boundaries",
              "境界に沿って鉛直に打設でき隣地同意は不要。既存の隣家や急峻な敷地境界に近接する場合に適します");
        /// <summary>
        /// The third scheme. The H400×400 section in its spec is fixed text.
        /// </summary>
        public static string AltBraceName =>
            P("方案丙：深開挖坑內寬緣型鋼水平內撐／斜角撐系統",
              "Scheme C: in-pit wide-flange steel struts / corner braces",
              "ケース C：掘削内 H 形鋼の水平切梁・火打ち支保工");
        /// <summary>
        /// The tier count is an integer inserted as is. The 0.70 m wall thickness and steel section
        /// do not vary.
        /// </summary>
        public static string AltBraceSpec(int tiers) =>
            P($"排樁／連續壁厚 0.70m ＋ 坑內 {tiers} 階 H400×400 型鋼雙向水平內撐與角撐",
              $"Pile / diaphragm wall 0.70m thick ＋ {tiers} levels of H400×400 two-way struts and corner braces in the pit",
              $"柱列杭／地中連続壁厚 0.70m ＋ 掘削内 {tiers} 段の H400×400 形鋼 2 方向切梁・火打ち");
        /// <summary>
        /// A note string with no parameters for Scheme C.
        /// </summary>
        public static string AltBraceNote =>
            P("支撐全數位於開挖坑內部，地下室結構完成後逐層回築拆除，100% 杜絕民法越界訴訟",
              "All bracing stays inside the pit and is removed level by level as the basement is built, fully avoiding Civil Code encroachment disputes",
              "支保工はすべて掘削内にあり、地下躯体の構築に合わせて段階的に撤去するため、民法上の越境紛争を完全に回避できます");

        // ─── 斜距／平距／高程落差卡（#100）───────────────────────────────
        public static string RatioHorizontal =>
            P("水平", "horizontal", "水平方向");
        /// <summary>
        /// Bare direction words with no number attached, the vertical partner of RatioHorizontal.
        /// </summary>
        public static string RatioVertical =>
            P("鉛直", "vertical", "鉛直方向");
        /// <summary>
        /// F2 metres. The Chinese and Japanese variants use a full-width equals sign.
        /// </summary>
        public static string SlopeDistanceLabel(double m) =>
            P($"空間斜距 ＝ {m:F2} m",
              $"Slope distance = {m:F2} m",
              $"空間斜距離 ＝ {m:F2} m");
        /// <summary>
        /// Same F2 format as the slope distance. The note marks the horizontal value as the setback
        /// reference.
        /// </summary>
        public static string HorizontalDistanceLabel(double m) =>
            P($"水平平距 ＝ {m:F2} m（法規退縮檢核基準）",
              $"Horizontal distance = {m:F2} m (basis for setback checks)",
              $"水平距離 ＝ {m:F2} m（法令上の後退距離照査の基準）");
        /// <summary>
        /// The ratio arrives as a finished string and is inserted verbatim. dz uses F2 and grade
        /// uses F1, so 1.5 and 12.34 give "1.50 m" and "12.3%".
        /// </summary>
        public static string ElevationDropLabel(double dz, double gradePct, string ratio) =>
            P($"高程落差 ＝ {dz:F2} m（坡度 {gradePct:F1}% ／ 坡比 {ratio}）",
              $"Elevation difference = {dz:F2} m (grade {gradePct:F1}% / ratio {ratio})",
              $"高低差 ＝ {dz:F2} m（勾配 {gradePct:F1}% ／ 勾配比 {ratio}）");

        // ─── 最低鉛直淨高因應檢核（#111／#114-B 連動語彙）────────────────
        public static string ClearanceWithFlood(string element, double clearM, double freeboardM, double requiredM, bool ok) =>
            P($"{element}｜結構鉛直最小淨高 {clearM:F2} m ‧ 通洪出水高 {freeboardM:F2} m（法規要求 ≥{requiredM:F2} m：{(ok ? "合格" : "不足預警")}）",
              $"{element}｜min. structural vertical clearance {clearM:F2} m ‧ flood freeboard {freeboardM:F2} m (required ≥{requiredM:F2} m: {(ok ? "OK" : "insufficient – warning")})",
              $"{element}｜構造物の最小鉛直内空 {clearM:F2} m ‧ 洪水時余裕高 {freeboardM:F2} m（法令要求 ≥{requiredM:F2} m：{(ok ? "適合" : "不足警告")}）");
        /// <summary>
        /// The ok flag alone picks the verdict text, because clearM is never compared with 2.10
        /// here. For example, 2.05 with ok false prints "2.05 m" and "insufficient – red".
        /// </summary>
        public static string ClearanceRoad(string element, double clearM, bool ok) =>
            P($"{element}｜結構鉛直最小淨高 {clearM:F2} m（車道淨空要求 ≥2.10 m：{(ok ? "合格" : "不足紅燈")}）",
              $"{element}｜min. structural vertical clearance {clearM:F2} m (driveway clearance ≥2.10 m: {(ok ? "OK" : "insufficient – red")})",
              $"{element}｜構造物の最小鉛直内空 {clearM:F2} m（車路の建築限界 ≥2.10 m：{(ok ? "適合" : "不足・赤信号")}）");

        // ─── 雙重錨定二審回看（P1）───────────────────────────────────────
        public static string PinElementRemoved(string element) =>
            P("構件「" + element + "」於二審已移除或合併，保留一審原世界座標錨點。",
              "Element \"" + element + "\" was removed or merged in the second review; the first-review world-coordinate anchor is kept.",
              "要素「" + element + "」は第 2 回審査で削除または統合されたため、第 1 回審査の世界座標アンカーを保持します。");
        /// <summary>
        /// Takes eight values in this order: displacement, then the ghost point's E, N, Z, then the
        /// new point's E, N, Z. Coordinates use F1 and displacement uses F2.
        /// </summary>
        public static string PinElementMoved(string element, double displacementM,
                                             double ghostE, double ghostN, double ghostZ,
                                             double newE, double newN, double newZ) =>
            P($"雙重錨定自動追蹤：構件「{element}」於二審位移／加高 {displacementM:F2} m，已由一審灰影點 ({ghostE:F1},{ghostN:F1},{ghostZ:F1}) 虛線連至二審新點 ({newE:F1},{newN:F1},{newZ:F1})。",
              $"Dual-anchor tracking: element \"{element}\" moved or was raised by {displacementM:F2} m in the second review; a dashed line links the first-review ghost point ({ghostE:F1},{ghostN:F1},{ghostZ:F1}) to the new point ({newE:F1},{newN:F1},{newZ:F1}).",
              $"二重アンカー自動追跡：要素「{element}」は第 2 回審査で {displacementM:F2} m 移動・嵩上げされたため、第 1 回の残像点 ({ghostE:F1},{ghostN:F1},{ghostZ:F1}) から新しい点 ({newE:F1},{newN:F1},{newZ:F1}) へ破線で結びました。");
        /// <summary>
        /// Built by string concatenation rather than interpolation. The result is the same, since
        /// no number is formatted.
        /// </summary>
        public static string PinElementUnmoved(string element) =>
            P("構件「" + element + "」二審空間位置未變動，原位錨定。",
              "Element \"" + element + "\" did not move in the second review; anchored in place.",
              "要素「" + element + "」は第 2 回審査で位置が変わらないため、原位置に固定します。");

        // ─── 二進位 3D 場景編解碼（P6）───────────────────────────────────
        public static string CodecBadMagic =>
            P("二進位三維場景封包標頭不符（預期 HYT3D2）。",
              "Binary 3D scene package header mismatch (expected HYT3D2).",
              "バイナリ 3D シーンパッケージのヘッダーが一致しません（HYT3D2 を想定）。");
        /// <summary>
        /// The version byte prints in decimal, so a byte of 3 reads "3".
        /// </summary>
        public static string CodecBadVersion(byte version) =>
            P($"不支援之二進位三維場景封包版本：{version}",
              $"Unsupported binary 3D scene package version: {version}",
              $"未対応のバイナリ 3D シーンパッケージのバージョンです：{version}");
    }
}
