/*
 * Supplies the geometry card's localized labels. Each member passes a Traditional Chinese, English
 * and Japanese string to P, which leaves the choice to UiI18n.Pick. Every member is an
 * expression-bodied getter or method, not a stored field, so the choice is made again on every
 * read and nothing is cached. Text read after a language switch therefore comes out in the new
 * language.
 */
namespace HydroStudio;

/// <summary>
/// 微型幾何圖卡的多語文字集中處。
/// 四國規范（TW / US / JP / EU）、章節與慣例箭頭標籤都在這裡跟隨 UI 語言切換（繁中 / 英 / 日）。
/// </summary>
internal static class GeometryCardText
{
    /// <summary>
    /// P always forwards its arguments in the order Chinese, English, Japanese. Every caller must
    /// keep that order, or one language will show another's text.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    // ===== 徽章 / 關閉按鈕 (badge / close) =====
    public static string BadgeTip { get => P("點擊開啟微型幾何箭頭圖解與四國規範條號速覽卡", "Open the geometry diagram and code clause card (TW / US / JP / EU)", "寸法図と 4 地域（台・米・日・欧）の基準条項カードを開く"); }
    /// <summary>
    /// This is a shorter counterpart to BadgeTip and is kept as a separate member, so the two can
    /// differ.
    /// </summary>
    public static string BadgeAutomationName { get => P("開啟幾何圖解與規範速覽卡", "Open geometry diagram and code card", "寸法図・基準カードを開く"); }
    public static string CloseTip { get => P("關閉圖解小卡", "Close the diagram card", "図解カードを閉じる"); }
    /// <summary>
    /// The English string ends with a space and the others with a full-width colon, so callers can
    /// append the convention text directly without adding a separator.
    /// </summary>
    public static string SignConventionPrefix { get => P("↔ 幾何起算與正負慣例：", "↔ Reference and sign convention: ", "↔ 起点と符号の定義："); }

    // ===== 四國規范區段標題 (① 條號 ② 區間 ③ 算式) =====
    public static string SectionCode { get => P("① 對應規範名稱與條號", "① Applicable code and clause", "① 適用基準・条項"); }
    /// <summary>
    /// The circled numerals fix the display order ① to ③, shared with SectionCode and
    /// SectionExpression. Renumber all three together.
    /// </summary>
    public static string SectionRange { get => P("② 工程常見經驗值區間", "② Typical range in practice", "② 実務上の一般的な範囲"); }
    public static string SectionExpression { get => P("③ 算式與單位換算提示", "③ Expression and unit conversion tips", "③ 計算式・単位換算のヒント"); }

    // ===== 管轄区徽章 (四段式小藥丸) =====
    public static string JurisdictionPill(string code) => code switch
    {
        "US" => P("美", "US", "米"),
        "JP" => P("日", "JP", "日"),
        "EU" => P("歐", "EU", "欧"),
        _ => P("臺", "TW", "台"),
    };

    // ===== 牆底剖面 (Section View) =====
    public static string OpenSide { get => P("臨空側", "Open side", "前面側"); }
    public static string FillAndRibs { get => P("填土＋扶壁肋板", "Backfill + ribs", "裏込め土＋控え壁"); }
    /// <summary>
    /// The "(+)" suffix marks the positive direction of this length under the sign convention
    /// introduced by SignConventionPrefix.
    /// </summary>
    public static string ToeLength { get => P("趾版長 B_toe (+)", "Toe B_toe (+)", "つま先版長 B_toe (+)"); }
    public static string HeelLength { get => P("踵版長 B_heel (+)", "Heel B_heel (+)", "かかと版長 B_heel (+)"); }

    // ===== 牆面版與扶壁 (Plan View) =====
    public static string FaceSlabPlan { get => P("牆面版（俯視平面）", "Face slab (plan view)", "前壁（平面図）"); }
    /// <summary>
    /// n is inserted unchanged in every language, so Rib(2) yields "Rib #2" in English and "扶壁 #2"
    /// in Chinese. Any numbering offset belongs to the caller.
    /// </summary>
    public static string Rib(int n) => P($"扶壁 #{n}", $"Rib #{n}", $"控え壁 #{n}");
    public static string ClearSpacing { get => P("淨間距 ℓn", "Clear ℓn", "純間隔 ℓn"); }
    /// <summary>
    /// The label carries the relation between clear and centre spacing. For example, ℓn = 3.0 m
    /// with t_rib = 0.3 m gives S = 3.3 m.
    /// </summary>
    public static string CentreSpacing { get => P("中心距 S = ℓn + t_rib", "c/c S = ℓn + t_rib", "中心間隔 S = ℓn + t_rib"); }
    public static string KeyDepth { get => P("榫深 d_k", "Key depth d_k", "突起深 d_k"); }
    public static string TotalHeight { get => P("牆總高 H", "Total H", "全高 H"); }
    public static string ExcludingKey { get => P("（不含榫深）", "(excl. key)", "（突起を除く）"); }
    public static string Boulder { get => P("礫石 DE", "Boulder DE", "巨礫 DE"); }

    // ===== 壩柱平面 (Diversion Post Plan) =====
    public static string ClearOpening { get => P("開口淨寬 b_op", "Clear opening b_op", "純間隔 b_op"); }
    public static string Post { get => P("壩柱 b", "Post b", "柱 b"); }
    public static string MainFlood { get => P("洪水主流方向 →", "Main flood flow →", "洪水の主流方向 →"); }
    /// <summary>
    /// As with the toe and heel lengths, "(+)" marks which rotation of θ counts as positive.
    /// </summary>
    public static string AttackAngle { get => P("攻角 θ (+)", "Skew θ (+)", "流向角 θ (+)"); }

    // ===== 穩定渠道斷面 (Channel Cross-section) =====
    public static string Vertical1 { get => P("垂直 1", "Vert. 1", "鉛直 1"); }
    /// <summary>
    /// The ratio reads vertical to horizontal, so m = 1.5 means a rise of 1 over a run of 1.5,
    /// paired with the Vertical1 label.
    /// </summary>
    public static string HorizontalM { get => P("水平 m (1:m)", "Horiz. m (1:m)", "水平 m (1:m)"); }
    /// <summary>
    /// A positive bed slope S₀ is defined as downhill in the flow direction, and the arrow in the
    /// text shows that direction.
    /// </summary>
    public static string FlowDownslope { get => P("水流方向 →（順坡 S₀ > 0）", "Flow → (downhill S₀ > 0)", "流下方向 →（順勾配 S₀ > 0）"); }

    // ===== 箱涵與水道 (Box Culvert / Open Channel) =====
    public static string HorizontalLength { get => P("水平長 L", "Horiz. L", "水平距離 L"); }
    public static string FillDepth { get => P("覆土 H_fill", "Fill H_fill", "土かぶり H_fill"); }
    public static string ClearSpan { get => P("淨跨 B", "Clear span B", "内空幅 B"); }
    /// <summary>
    /// The arrows are part of the translated strings and appear in all three languages.
    /// </summary>
    public static string Uplift { get => P("↑↑ 地下水浮力 U", "↑↑ Uplift U", "↑↑ 揚圧力 U"); }
    public static string AntiUpliftToe { get => P("外挑抗浮趾", "Uplift toe", "浮上り防止張出し"); }
    public static string WallThickness { get => P("壁厚", "Wall t", "壁厚"); }
    public static string Centroid { get => P("形心 CL", "Centroid CL", "図心 CL"); }

    // ===== 基礎底承壓 (Bearing Pressure) =====
    public static string EffectiveWidth { get => P("有效寬 B′ = B − 2e", "Effective B′ = B − 2e", "有効幅 B′ = B − 2e"); }

    // ===== 基礎版沖切 (Punching Shear) =====
    public static string CriticalPerimeter { get => P("臨界沖切周界 b₀", "Crit. perim. b₀", "押抜き照査周長 b₀"); }

    // ===== 浮動灌注樁 (PIP) =====
    public static string PrestressedStrut { get => P("預力支撐", "Preloaded strut", "プレロード切梁"); }
    public static string ExcavationDepth { get => P("開挖深 He", "Exc. depth He", "掘削深 He"); }
    public static string EmbedmentDepth { get => P("貫入深 Dp", "Embed. Dp", "根入れ長 Dp"); }

    // ===== 保護層示意 (DE for Rebar) =====
    public static string ConcreteFace { get => P("混凝土外緣（接觸土壤／水面）", "Concrete face (in contact with soil / water)", "コンクリート表面（土・水に接する面）"); }
    public static string ClearCover { get => P("淨保護層 cc", "Clear cover cc", "かぶり cc"); }
    public static string BarCentroid { get => P("重心距 d′", "Bar centroid d′", "鉄筋図心 d′"); }
}
