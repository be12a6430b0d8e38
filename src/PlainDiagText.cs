/*
 * Supplies all user-facing diagnostic wording as trilingual text. Each member builds a Chinese, an
 * English and a Japanese version and sends all three through the private helper P, so the language
 * choice happens in one place. Most checks come as a pair: a Reason method that wraps a
 * caller-supplied value string in parentheses, and an Action property with fixed advice. The Raw
 * members add fixed location, reason and action texts with no value slot. ValueComparison builds
 * the numeric "value versus limit" sentence, and the panel members supply headers, button captions
 * and the three numbered card lines. Nothing is cached, so every call or property read runs P
 * again.
 */
namespace HydroStudio
{
    /// <summary>
    /// 由核心運算產出的診斷文字，依界面語言送回對應用語。
    ///
    /// 各物理檢核（下水道、深開挖、邊坡、RC 配筋、擋土牆、抗浮、滯洪、管網、沖刷）的
    /// 工程理由與建議處方，以及診斷面板的標題與按鈕文字。
    /// 量值、單位符號與規範縮寫一律以原文插入。
    /// </summary>
    internal static class PlainDiagText
    {
        /// <summary>
        /// Every member funnels through here, always passing the Chinese, English and Japanese
        /// texts in that order. Swapping two arguments at any call site would show the wrong
        /// language without any error. C# evaluates arguments eagerly, so all three strings are
        /// fully built before Pick runs, and the formatting cost is paid for every language on
        /// every call.
        /// </summary>
        static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

        /// <summary>
        /// 各項目「量值 vs 門檻」句子的原本格式（語意標籤照翻，量值與單位原文插入）。
        /// </summary>
        public static string ValueComparison(string op, double v, double lim, string u)
        {
            // The op code names the rule the value had to satisfy, so the failure sentence states
            // the opposite. A lower-bound rule (ge or gt) fails by falling below, and an
            // upper-bound rule (le or lt) fails by exceeding. Matching is an exact, case-sensitive
            // string comparison.
            switch (op)
            {
                case "ge":
                case "gt":
                    // The 0.### format keeps at most three decimals and drops trailing zeros. For
                    // example, v = 1.23456, lim = 1.5 and u = "m" gives "computed value 1.235m is
                    // below the code minimum of 1.5m". The unit is appended with no space, so a
                    // caller that wants one must put it in u. Interpolation formats with the
                    // current culture, so the decimal separator follows that culture.
                    return P($"目前計算值 {v:0.###}{u}，低於規範下限 {lim:0.###}{u}",
                             $"computed value {v:0.###}{u} is below the code minimum of {lim:0.###}{u}",
                             $"現在の計算値 {v:0.###}{u} は基準下限 {lim:0.###}{u} を下回っています");
                case "le":
                case "lt":
                    // Uses the same formatting as the lower-bound branch. For example, v = 0.8,
                    // lim = 0.6 and u = " m/s" gives "computed value 0.8 m/s exceeds the code
                    // maximum of 0.6 m/s".
                    return P($"目前計算值 {v:0.###}{u}，超出規範上限 {lim:0.###}{u}",
                             $"computed value {v:0.###}{u} exceeds the code maximum of {lim:0.###}{u}",
                             $"現在の計算値 {v:0.###}{u} は基準上限 {lim:0.###}{u} を超えています");
                // Any other op lands here, including null, an empty string or a differently cased
                // code such as "GE". It gets a sentence that names no direction, so an unknown op
                // never throws and still yields readable text.
                default:
                    return P($"目前計算值 {v:0.###}{u}，未符規範門檻 {lim:0.###}{u}",
                             $"computed value {v:0.###}{u} does not meet the code limit of {lim:0.###}{u}",
                             $"現在の計算値 {v:0.###}{u} は基準値 {lim:0.###}{u} を満たしていません");
            }
        }

        /// <summary>「檢核未通過」區塊的小標題。</summary>
        public static string CheckFailed => P("檢核未通過", "check failed", "照査不合格");

        /// <summary>元件名未填時的佔位。</summary>
        public static string UnnamedElement => P("未命名工程構件", "Unnamed element", "名称未設定の部材");

        /// <summary>下水道縱斷面物理檢核的診斷理由（逆坡）。</summary>
        public static string SewerAdverseReason(string v) =>
            P("管段下游端管底高程高於或等於上游端（" + v + "），重力流無法自然順流而產生倒灌與泥砂淤積死水區。",
              "The downstream invert of the pipe segment is at or above the upstream invert (" + v + "), so gravity flow cannot drain naturally, causing backflow and dead zones where sediment settles.",
              "管路の下流端の管底高が上流端以上となっており（" + v + "）、自然流下できずに逆流や土砂が堆積する滞留域が生じます。");

        /// <summary>
        /// Takes no value, so the advice reads the same for every failing segment; its figures are
        /// fixed guidance, not results of the check. As a scale check, a 0.2% minimum slope over a
        /// 50 m segment means the downstream invert must sit at least 0.1 m below the upstream one.
        /// </summary>
        public static string SewerAdverseAction => P(
            "請開啟縱斷面「編修鎖」直接將下游人孔管底節點往下拖拉調坡（維持順坡 ≥ 0.2%～0.5% 且滿管流速 ≥ 0.8 m/s），或檢查上下游人孔連接方向是否填反。",
            "Unlock the longitudinal profile (edit lock) and drag the downstream manhole invert node down to re-grade (keep a positive slope ≥ 0.2%–0.5% and a full-pipe velocity ≥ 0.8 m/s), or check whether the upstream and downstream manholes were entered in reverse.",
            "縦断図の「編集ロック」を解除し、下流側マンホールの管底ノードを下へドラッグして勾配を調整してください（順勾配 0.2%～0.5% 以上、満管流速 0.8 m/s 以上を確保）。または上下流マンホールの接続方向が逆に入力されていないか確認してください。");

        /// <summary>下水道縱斷面物理檢核的診斷理由（管頂覆土不足）。</summary>
        public static string SewerCoverReason(string v) =>
            P("管頂距離道路完成面之覆土厚度過淺（" + v + "），重車輪載直接傳遞至管頂易造成管體壓裂或路面沉陷。",
              "The soil cover between the pipe crown and the finished road surface is too shallow (" + v + "); heavy wheel loads are transmitted directly to the crown and may crack the pipe or cause road settlement.",
              "管頂から道路仕上げ面までの土被りが浅すぎます（" + v + "）。大型車の輪荷重が管頂に直接伝わり、管体の破損や路面沈下を招くおそれがあります。");

        /// <summary>
        /// SewerCoverReason above, like every Reason method here, builds its text by plain
        /// concatenation. A null v therefore yields empty parentheses rather than an exception.
        /// This paired Action property has no value slot and gives the same advice for any cover
        /// depth.
        /// </summary>
        public static string SewerCoverAction => P(
            "建議於縱斷面將該段人孔管底整體下移加深埋設、改採扁平矩形箱涵降低結構高度，或於淺埋段增設鋼筋混凝土包管補強。",
            "In the longitudinal profile, lower the manhole inverts of this segment to bury it deeper, switch to a low-profile rectangular box culvert to reduce the structural height, or add reinforced-concrete encasement along the shallow section.",
            "縦断図で当該区間のマンホール管底を全体的に下げて埋設深さを確保するか、扁平な矩形ボックスカルバートに変更して構造高を抑える、または浅埋区間に鉄筋コンクリート巻立てを追加してください。");

        /// <summary>下水道縱斷面物理檢核的診斷理由（水理斷面）。</summary>
        public static string SewerHydraulicReason(string v) =>
            P("管渠通水斷面水理條件未達設計標準（" + v + "），流速過低易致泥砂淤積，流速過高則會沖刷磨損管壁或引起人孔跌水氣蝕。",
              "The hydraulic conditions of the conduit section do not meet the design standard (" + v + "); velocities that are too low cause sediment deposition, while velocities that are too high scour the pipe wall or cause cavitation at manhole drops.",
              "管渠断面の水理条件が設計基準を満たしていません（" + v + "）。流速が低すぎると土砂が堆積し、高すぎると管壁の摩耗やマンホール落差部でのキャビテーションを招きます。");

        /// <summary>
        /// SewerHydraulicReason covers both flow that is too slow and flow that is too fast. This
        /// advice therefore mixes remedies for both cases: regrading the slope, a larger pipe, or a
        /// drop manhole for energy dissipation.
        /// </summary>
        public static string SewerHydraulicAction => P(
            "請調整前後人孔管底高程差以修正管坡，必要時放大一級管徑或增設跌水消能人孔。",
            "Adjust the invert difference between the manholes to correct the pipe slope; if necessary, increase the pipe by one size or add a drop manhole for energy dissipation.",
            "前後のマンホール管底高の差を調整して管勾配を修正し、必要に応じて管径を一段階上げるか、減勢用の段差マンホールを追加してください。");

        /// <summary>深開挖物理檢核的診斷理由（踢腳破壞）。</summary>
        public static string ExcavationKickOutReason(string v) =>
            P("開挖面深度已逼近甚至超過擋土壁體總長，導致開挖面以下缺乏足夠嵌入土層提供被動土壓力支承（" + v + "），壁底將發生「踢腳破壞」與坑內瞬間坍塌。",
              "The excavation depth is approaching or even exceeding the total length of the retaining wall, leaving insufficient embedment below the excavation level to provide passive earth pressure support (" + v + "); the wall toe will kick out and the pit may collapse suddenly.",
              "掘削深さが土留め壁の全長に近づくか超えており、掘削面以下に受働土圧を発揮する十分な根入れがありません（" + v + "）。壁下端の「蹴出し破壊」や掘削内の急激な崩壊が生じます。");

        /// <summary>
        /// The embedment ratio is measured below the excavation level. For H = 10 m it asks for 6
        /// to 10 m of wall below the base, which is a total wall of 16 to 20 m. RawExcavationAction
        /// states the same range as 1.6 to 2.0 times the final depth, so a change to one figure
        /// should be mirrored in the other.
        /// </summary>
        public static string ExcavationKickOutAction => P(
            "請立即增加連續壁或鋼板樁之壁體總長（實務建議開挖面以下嵌入深度至少為開挖深 H 之 0.6～1.0 倍），並檢討於深層增設水平型鋼支撐或地錨階數。",
            "Increase the total length of the diaphragm wall or sheet piles right away (in practice, the embedment below the excavation level should be at least 0.6–1.0 × the excavation depth H), and consider adding deeper levels of steel struts or ground anchors.",
            "地中連続壁または鋼矢板の壁長を直ちに延長してください（実務上、掘削面以下の根入れ長は掘削深さ H の 0.6～1.0 倍以上を推奨）。また、深部への切梁またはグラウンドアンカーの段数追加を検討してください。");

        /// <summary>深開挖物理檢核的診斷理由（抗隆起／抗砂湧）。</summary>
        public static string ExcavationHeaveReason(string v) =>
            P("開挖坑底下方軟弱土層抵抗背面土重之抗隆起能力或抗滲流砂湧安全裕度不足（" + v + "），坑底易鼓起變形並誘發鄰房沉陷。",
              "The soft soil beneath the excavation base has insufficient resistance against heave from the retained soil weight, or an insufficient safety margin against seepage boiling (" + v + "); the base may heave and cause settlement of adjacent buildings.",
              "掘削底面下の軟弱層について、背面土重に対するヒービング抵抗、または浸透によるボイリングに対する安全余裕が不足しています（" + v + "）。掘削底面が隆起し、近隣建物の沈下を誘発しやすくなります。");

        /// <summary>
        /// Fixed advice for both the heave case and the seepage-boiling case. It has no value slot,
        /// so any numbers must arrive in the text passed to ExcavationHeaveReason.
        /// </summary>
        public static string ExcavationHeaveAction => P(
            "建議加深擋土壁貫入至下方堅實承載層、於開挖區內施作地盤改良（地中壁／扶壁樁），或加強坑內降水減壓措施。",
            "Extend the retaining wall embedment into the firm bearing stratum below, apply ground improvement inside the excavation (cross walls / buttress piles), or strengthen dewatering and pressure relief inside the pit.",
            "土留め壁の根入れを下部の良好な支持層まで延長する、掘削範囲内で地盤改良（地中壁・控え杭）を行う、または掘削内の排水・減圧対策を強化してください。");

        /// <summary>邊坡剖面：幾何不一致時的診斷理由。</summary>
        public static string SlopeGeometryReason => P(
            "邊坡剖面輸入折點之水平座標 X 前後倒退，或地層分界線向上穿破地表線，導致土體切片幾何無法合理閉合計算。",
            "The horizontal X coordinates of the slope section vertices go backwards, or a stratum boundary rises above the ground surface line, so the soil slice geometry cannot be closed for calculation.",
            "斜面断面の入力点の水平座標 X が逆戻りしているか、地層境界線が地表線より上に突き抜けているため、土塊スライスの形状を正しく閉合して計算できません。");

        /// <summary>
        /// Neither side of the geometry pair takes a value, because the fault is the vertex order
        /// or a stratum crossing the ground line rather than a measured quantity. The advice states
        /// both rules to restore: X coordinates must increase from left to right, and no stratum
        /// bottom may be above the ground surface.
        /// </summary>
        public static string SlopeGeometryAction => P(
            "請切換至「剖面圖」開啟編輯幾何，將紅圈標示之異常折點拖回由左至右遞增順序，並確保各下伏地層底面不高於地表高程。",
            "Switch to the 2D Section page, enable geometry editing, drag the vertices marked with red circles back into left-to-right increasing order, and make sure no underlying stratum bottom is above the ground surface.",
            "「断面図」に切り替えて形状編集を有効にし、赤丸で示された異常な点を左から右へ増加する順序に戻してください。また、各下位地層の底面が地表標高より高くならないようにしてください。");

        /// <summary>邊坡剖面：邊坡安全係數不足時的診斷理由。</summary>
        public static string SlopeStabilityReason(string v) =>
            P("最危險潛在滑動面上之土體下滑驅動剪力大於土層有效抗剪強度（" + v + "）；常因坡面過陡、暴雨地下水位抬升折減有效應力或地震水平慣性力所致。",
              "On the critical potential slip surface, the driving shear of the sliding mass exceeds the effective shear strength of the soil (" + v + "); this is usually caused by an overly steep slope, a rise in groundwater during heavy rain that reduces effective stress, or horizontal seismic inertia forces.",
              "最も危険な潜在すべり面上で、土塊の滑動力が土層の有効せん断強度を上回っています（" + v + "）。斜面が急すぎる、豪雨時の地下水位上昇による有効応力の低下、または地震時の水平慣性力が主な原因です。");

        /// <summary>
        /// Orders the remedies by priority: unloading, flattening and drainage first, and anchors,
        /// geogrid, soil nails or a toe wall only when space is limited. All three languages keep
        /// that order.
        /// </summary>
        public static string SlopeStabilityAction => P(
            "建議優先採「坡頂削坡減載、放緩坡比」或「增設坡面與地下集水暗管降低水位」；若用地受限，請增設預力地錨、加勁格網、土釘或坡趾擋土牆壓重。",
            "First consider unloading the crest and flattening the slope, or adding surface and subsurface drains to lower the groundwater; if space is limited, add prestressed ground anchors, geogrid reinforcement, soil nails, or a toe retaining wall as a counterweight.",
            "まず「法肩の切土による荷重軽減と勾配の緩和」または「表面排水・地下排水管の追加による地下水位の低下」を優先してください。用地に制約がある場合は、グラウンドアンカー、ジオグリッド補強、補強土（ソイルネイル）、または法尻の擁壁・押え盛土を追加してください。");

        /// <summary>RC 箱涵與擋土牆：剪力檢核診斷理由。</summary>
        public static string RcShearReason(string v) =>
            P("混凝土斷面有效厚度所能提供之標稱抗剪強度低於外部土水壓力與活載重產生之設計剪力需求（" + v + "），支承端部有斜拉脆性剪斷風險。",
              "The nominal shear strength provided by the effective thickness of the concrete section is lower than the design shear demand from earth and water pressure and live load (" + v + "); there is a risk of brittle diagonal-tension shear failure near the supports.",
              "コンクリート断面の有効厚さで得られる公称せん断強度が、土圧・水圧および活荷重による設計せん断力を下回っています（" + v + "）。支点付近で斜め引張による脆性的なせん断破壊のおそれがあります。");

        /// <summary>
        /// The +5 to 10 cm thickening step here is the same range that RawRcAction gives as +0.05
        /// to 0.10 m. Any change to one figure should be made in the other as well.
        /// </summary>
        public static string RcShearAction => P(
            "最有效作法為「直接加厚該版／牆混凝土厚度（每次 +5～10 cm）」並於角隅增設腋角（Haunch），或提高混凝土抗壓強度 f'c、加密剪力箍筋間距。",
            "The most effective fix is to thicken the slab/wall concrete directly (+5–10 cm at a time) and add haunches at the corners, or raise the concrete strength f'c and reduce the shear stirrup spacing.",
            "最も効果的なのは「当該版・壁のコンクリート厚を直接増す（1 回あたり +5～10 cm）」ことと隅角部へのハンチ（Haunch）の追加です。またはコンクリート強度 f'c を上げる、せん断補強筋の間隔を詰めてください。");

        /// <summary>RC 箱涵與擋土牆：裂縫寬度檢核診斷理由。</summary>
        public static string RcCrackReason(string v) =>
            P("使用載重下鋼筋拉應力偏高或間距過疏，推估混凝土表面裂縫寬度超出耐久性與防滲限值（" + v + "），易使地下水滲入鏽蝕主筋。",
              "Under service loads the rebar tensile stress is high or the bar spacing is too wide, so the estimated surface crack width exceeds the durability and watertightness limit (" + v + "); groundwater may seep in and corrode the main bars.",
              "使用荷重時の鉄筋引張応力が高いか鉄筋間隔が粗すぎるため、推定ひび割れ幅が耐久性・止水性の限界値を超えています（" + v + "）。地下水が浸入して主鉄筋が腐食しやすくなります。");

        public static string RcCrackAction => P(
            "建議改採「較小號數但縮小間距（如 @15cm 改 @10～12.5cm）」之主筋配置，或加厚版牆斷面以降低鋼筋工作應力。",
            "Use smaller bars at closer spacing for the main reinforcement (e.g. change @15cm to @10–12.5cm), or thicken the slab/wall section to reduce the working stress in the rebar.",
            "主鉄筋を「径を小さくして間隔を詰める」配置（例：@15cm を @10～12.5cm に）に変更するか、版・壁の断面を厚くして鉄筋の使用応力を下げてください。");

        /// <summary>RC 箱涵與擋土牆：彎矩強度不足診斷理由。</summary>
        public static string RcMomentReason(string v) =>
            P("構件主筋配置量或斷面有效深度不足以承擔外力設計彎矩（" + v + "），受拉側鋼筋將先進入降伏並產生過大撓度。",
              "The main reinforcement or the effective depth of the section is insufficient for the design bending moment (" + v + "); the tension bars will yield first and cause excessive deflection.",
              "部材の主鉄筋量または断面の有効高さが設計曲げモーメントに対して不足しています（" + v + "）。引張側の鉄筋が先に降伏し、過大なたわみが生じます。");

        /// <summary>
        /// The bar designations D16, D19 and D22 appear unchanged in every language, like the other
        /// code abbreviations in this class. Only the surrounding sentence is translated.
        /// </summary>
        public static string RcMomentAction => P(
            "請增加受拉側主筋號數（如 D16 升為 D19/D22）或縮小排置間距，若已接近最大鋼筋比則應直接加厚混凝土版牆厚度。",
            "Increase the tension-side main bar size (e.g. D16 to D19/D22) or reduce the spacing; if the reinforcement ratio is already near the maximum, thicken the concrete slab/wall instead.",
            "引張側の主鉄筋径を上げる（例：D16 を D19/D22 に）か間隔を詰めてください。すでに最大鉄筋比に近い場合は、コンクリート版・壁の厚さを直接増してください。");

        /// <summary>擋土牆：抗傾覆核區檢核診斷理由。</summary>
        public static string WallOverturningReason(string v) =>
            P("牆背主動土壓力與水壓力造成之傾覆力矩過大，使基底合力作用點偏離底版中央三分之一核區（" + v + "），牆踵將脫離地面喪失接觸。",
              "The overturning moment from the active earth pressure and water pressure behind the wall is too large, moving the resultant on the base outside the middle third of the base slab (" + v + "); the heel will lift off and lose contact with the ground.",
              "壁背面の主働土圧と水圧による転倒モーメントが大きすぎ、底面の合力作用位置が底版中央 1/3 の範囲から外れています（" + v + "）。かかと部が地盤から浮き上がり、接地を失います。");

        /// <summary>
        /// Refers to the middle-third limit named in WallOverturningReason. For a base 3 m wide,
        /// the resultant must stay between 1 m and 2 m from the toe, so its eccentricity may be at
        /// most 0.5 m (3 / 6). This advice lengthens only the heel, while WallBearingAction widens
        /// the toe and heel together.
        /// </summary>
        public static string WallOverturningAction => P(
            "建議優先「加長底版牆踵（Heel）寬度」借用上方回填土自重壓穩牆身，同時增設牆背透水濾層與洩水孔消除殘留水壓。",
            "First lengthen the base slab heel so that the backfill weight above it stabilizes the wall, and add a permeable filter layer and weep holes behind the wall to relieve residual water pressure.",
            "まず「底版かかと（Heel）の幅を延長」し、上部の裏込め土の自重で壁体を安定させてください。あわせて壁背面に透水性フィルター層と水抜き孔を設け、残留水圧を除去してください。");

        /// <summary>擋土牆：承載壓力檢核診斷理由。</summary>
        public static string WallBearingReason(string v) =>
            P("牆趾處基底最大接觸壓應力超過下方基礎地盤之容許承載力（" + v + "），易導致前趾地基局部剪切沉陷與牆身前傾。",
              "The maximum base contact pressure at the toe exceeds the allowable bearing capacity of the foundation soil (" + v + "), which may cause local shear settlement under the toe and forward tilting of the wall.",
              "つま先部の最大地盤反力度が基礎地盤の許容支持力を超えています（" + v + "）。つま先部の地盤の局所的なせん断沈下と壁体の前傾を招きやすくなります。");

        /// <summary>
        /// Pairs with WallBearingReason and offers two kinds of remedy. It spreads the load by
        /// widening the base, or it improves the ground beneath it.
        /// </summary>
        public static string WallBearingAction => P(
            "請同步加寬底版牆趾（Toe）與牆踵總寬以分散基底壓力，或於基礎下方施作級配換填、微型樁地盤改良。",
            "Widen both the toe and the heel of the base slab to spread the base pressure, or improve the ground beneath the foundation by graded-aggregate replacement or micropiles.",
            "底版のつま先（Toe）とかかとの総幅をあわせて広げ、底面の圧力を分散させてください。または基礎下を粒調材で置き換える、マイクロパイルで地盤改良してください。");

        /// <summary>擋土牆：抗滑移檢核診斷理由。</summary>
        public static string WallSlidingReason(string v) =>
            P("底版與基礎土層間之摩擦抗滑力不足以抵抗牆背水平側推力（" + v + "），牆體有沿基底水平滑移之虞。",
              "The frictional sliding resistance between the base slab and the foundation soil is insufficient to resist the horizontal thrust behind the wall (" + v + "); the wall may slide horizontally along its base.",
              "底版と基礎地盤との摩擦による滑動抵抗力が、壁背面からの水平力に対して不足しています（" + v + "）。壁体が底面に沿って水平に滑動するおそれがあります。");

        /// <summary>
        /// Gives three remedies together: more vertical weight, a shear key for passive resistance,
        /// and better backfill. None of them depends on the value passed to WallSlidingReason.
        /// </summary>
        public static string WallSlidingAction => P(
            "請加寬底版增加垂直總重、於底版下方增設「止滑榫（Shear Key）」被動抗滑，並確保背填採用高摩擦角透水砂礫料。",
            "Widen the base slab to increase the total vertical load, add a shear key under the base slab for passive sliding resistance, and use free-draining granular backfill with a high friction angle.",
            "底版を広げて鉛直荷重を増やし、底版下に「突起（Shear Key）」を設けて受働抵抗を確保してください。あわせて裏込めには内部摩擦角の大きい透水性の砂礫材を使用してください。");

        /// <summary>地下構造：抗浮檢核診斷理由。</summary>
        public static string UpliftReason(string v) =>
            P("設計高地下水位對池底／箱涵底版產生之向上總浮力大於結構物空池自重與頂版覆土重（" + v + "），豪雨高水位時結構將整體上浮抬起破壞接管。",
              "At the design high groundwater level, the total uplift on the tank bottom / box culvert base slab exceeds the self-weight of the empty structure plus the soil cover on the top slab (" + v + "); during heavy rain the whole structure may float up and break the pipe connections.",
              "設計高地下水位で池底・ボックスカルバート底版に作用する揚圧力の合計が、空水時の構造物自重と頂版上の土被り荷重を上回っています（" + v + "）。豪雨時の高水位で構造物全体が浮き上がり、接続管を破損するおそれがあります。");

        /// <summary>
        /// Every remedy either adds weight or adds tension resistance against the uplift described
        /// in UpliftReason. The advice is the same whether the structure is a tank or a box
        /// culvert.
        /// </summary>
        public static string UpliftAction => P(
            "建議加厚底版混凝土厚度、將底版向兩側外伸「抗浮底翼（壓重耳版）」吃住周邊回填土重，或於底版配置抗拉拔地錨／抗浮基樁。",
            "Thicken the base slab, extend the base slab on both sides as anti-flotation wings so that the surrounding backfill weight holds it down, or install tension anchors / uplift piles under the base slab.",
            "底版のコンクリート厚を増す、底版を両側に張り出した「浮上り防止の張出し版（押え版）」で周囲の埋戻し土の重量を活用する、または底版に引抜き抵抗アンカー・浮上り防止杭を配置してください。");

        /// <summary>滯洪池：洪峰與容積檢核診斷理由。</summary>
        public static string DetentionReason(string v) =>
            P("開發後集水區地表逕流洪峰流量超過下游受納水體容許排放上限，或滯洪池有效蓄水容積不足以削平洪峰（" + v + "）。",
              "The post-development peak runoff from the catchment exceeds the allowable discharge to the receiving water downstream, or the effective storage of the detention pond is not enough to attenuate the peak (" + v + ").",
              "開発後の流域からのピーク流出量が下流の放流先の許容放流量を超えているか、調整池の有効貯留量がピークカットに不足しています（" + v + "）。");

        /// <summary>
        /// Covers both failure branches of DetentionReason: peak discharge above the allowed
        /// outflow, and storage too small to attenuate the peak.
        /// </summary>
        public static string DetentionAction => P(
            "請擴大滯洪池儲水面積或有效滯洪深、縮小底部放流孔口管徑以加強節流削峰，或增設透水鋪面與雨水貯留設施。",
            "Enlarge the pond storage area or effective detention depth, reduce the bottom outlet orifice size to throttle the peak further, or add permeable paving and rainwater storage facilities.",
            "調整池の貯留面積または有効調節水深を拡大する、底部放流孔の口径を小さくして流量調節を強化する、または透水性舗装や雨水貯留施設を追加してください。");

        // ===================== 暴雨網格／管網模型 =====================

        /// <summary>暴雨網格與管網模型：淹水溢出診斷理由。</summary>
        public static string NetworkFloodReason(string v) =>
            P("暴雨尖峰期間管渠通水容量不足導致水頭線高出人孔頂蓋發生路面溢淹，或局部陡變跌水造成水理計算劇烈波動（" + v + "）。",
              "During the storm peak the conduit capacity is insufficient, so the hydraulic grade line rises above the manhole covers and floods the road surface, or abrupt local drops cause strong fluctuations in the hydraulic calculation (" + v + ").",
              "豪雨のピーク時に管渠の通水能力が不足して動水勾配線がマンホール蓋より上昇し路面が溢水しているか、局所的な急な落差により水理計算が大きく振動しています（" + v + "）。");

        /// <summary>
        /// Matches the two branches of NetworkFloodReason. Upsizing and upstream detention address
        /// capacity, while smoothing abrupt invert changes addresses the calculation fluctuations.
        /// </summary>
        public static string NetworkFloodAction => P(
            "請定位溢淹節點放大下游瓶頸管段管徑、平順調整陡變管底高程，或於上游增設分流截水溝與滯洪空間。",
            "Locate the flooding nodes and upsize the downstream bottleneck pipes, smooth out abrupt invert changes, or add diversion interceptor ditches and detention storage upstream.",
            "溢水ノードを特定して下流のボトルネック区間の管径を拡大する、急変する管底高を滑らかに調整する、または上流に分水用の截水路と調節容量を追加してください。");

        /// <summary>橋墩沖刷與樁基礎檢核診斷理由。</summary>
        public static string ScourPileReason(string v) =>
            P("洪峰高速水流於墩柱周圍引發馬蹄形渦流淘刷河床，或樁基礎承受軸向／側向載重超過地層阻抗容量（" + v + "）。",
              "High-velocity flood flow creates horseshoe vortices around the piers that scour the riverbed, or the axial/lateral loads on the pile foundation exceed the resistance of the ground (" + v + ").",
              "洪水時の高速流が橋脚の周りに馬蹄形渦を生じて河床を洗掘しているか、杭基礎に作用する軸方向・水平荷重が地盤の抵抗力を超えています（" + v + "）。");

        /// <summary>
        /// Addresses both branches of ScourPileReason: embedment below the scour line for the scour
        /// case, and a larger pile diameter for the load case.
        /// </summary>
        public static string ScourPileAction => P(
            "請加深橋台／基樁貫入岩盤或堅實砂礫層深度（確保沖刷線以下仍有足夠安全埋深），或加大樁徑、增設拋石鼎塊護坦工。",
            "Deepen the abutment/pile penetration into rock or dense gravel (keeping enough embedment below the scour line), or increase the pile diameter and add riprap or concrete-block apron protection.",
            "橋台・杭の岩盤または締まった砂礫層への根入れを深くする（洗掘線以下に十分な根入れを確保）、または杭径を大きくし、捨石・根固めブロックによる護床工を追加してください。");

        /// <summary>通用檢核未過診斷理由（以構件定位標籤區分）。</summary>
        public static string GenericCheckReason(string loc, string v) =>
            P($"構件「{loc}」之計算檢核值未達設計規範門檻要求（{v}）。",
              $"The computed check value for \"{loc}\" does not meet the design code limit ({v}).",
              $"部材「{loc}」の照査値が設計基準の限界値を満たしていません（{v}）。");

        /// <summary>
        /// Names a locate button and F5, as RawGenericAction also does. If either control changes,
        /// both texts must be updated together in all three languages.
        /// </summary>
        public static string GenericCheckAction => P(
            "請點擊下方定位鈕跳轉至對應參數欄位與斷面圖，優先調整控制幾何尺寸、排水條件或材料強度後按 F5 重新檢核。",
            "Click the locate button below to jump to the related parameter field and section view, adjust the governing dimensions, drainage conditions or material strength first, then press F5 to re-check.",
            "下の位置表示ボタンで該当するパラメータ欄と断面図へ移動し、支配的な寸法、排水条件または材料強度を優先的に調整してから F5 で再照査してください。");

        /// <summary>老技師法則庫提示的格式。</summary>
        public static string CoachNote(string kind, string title, string body) =>
            P($"【老技師法則庫·{kind}】{title}：{body}",
              $"[Senior engineer rule pack · {kind}] {title}: {body}",
              $"【ベテラン技師ルールパック・{kind}】{title}：{body}");

        /// <summary>核心送出的原始原因文所用的預設定位標籤。</summary>
        public static string RawIssueDefaultLocation => P("專案模型算前與求解檢核", "Project model pre-run and solver checks", "プロジェクトモデルの計算前・求解チェック");

        /// <summary>
        /// Begins the fixed Raw texts: excavation, network, sewer, slope and reinforced concrete.
        /// Each has a Location, Reason and Action property that takes no parameters and is used as
        /// complete text rather than wrapped around a value.
        /// </summary>
        public static string RawExcavationLocation => P("深開挖擋土支撐系統｜擋土壁體與開挖階", "Deep excavation support system | retaining wall and excavation stages", "深掘削の土留め支保工｜土留め壁と掘削段階");
        /// <summary>
        /// Explains a case where no force balance can be formed, so unlike ExcavationKickOutReason
        /// it carries no computed value.
        /// </summary>
        public static string RawExcavationReason => P("開挖深度已超過或過於接近擋土壁體總長，造成壁底失去下方土層被動支承（系統呈無支承懸空狀態），物理上將發生壁底踢腳崩塌而無法建立力平衡。",
            "The excavation depth exceeds or is too close to the total retaining wall length, so the wall toe loses passive support from the soil below (the system is effectively unsupported); physically the toe would kick out and collapse, and force equilibrium cannot be established.",
            "掘削深さが土留め壁の全長を超えているか近すぎるため、壁下端が下部地盤の受働支持を失っています（支持のない宙吊りの状態）。物理的には壁下端の蹴出し崩壊が生じ、力のつり合いが成立しません。");
        /// <summary>
        /// Adds a per-stage condition that ExcavationKickOutAction does not state: every excavation
        /// stage must be shallower than the wall and have its own strut.
        /// </summary>
        public static string RawExcavationAction => P("請將「擋土壁體總長」加長至最終開挖深度之 1.6～2.0 倍以上，並確認各階開挖深度均小於壁長且已配置對應水平支撐。",
            "Lengthen the total retaining wall length to at least 1.6–2.0 × the final excavation depth, and check that every excavation stage is shallower than the wall and has corresponding struts.",
            "「土留め壁の全長」を最終掘削深さの 1.6～2.0 倍以上に延長し、各段階の掘削深さがすべて壁長未満で、対応する切梁が配置されていることを確認してください。");

        /// <summary>
        /// The location label mentions both the pipe network and the 2D overland model, since the
        /// oscillation described next can come from either.
        /// </summary>
        public static string RawNetworkLocation => P("雨水下水道管網／二維地表漫地流水理模型", "Storm sewer network / 2D overland flow hydraulic model", "雨水管渠網・2 次元地表流の水理モデル");
        /// <summary>
        /// Lists three common causes of non-convergence: reversed elevations, a narrow pump on/off
        /// band, and abrupt grid elevation changes. The English splits them into a separate
        /// sentence, while the Chinese and Japanese keep one flowing sentence.
        /// </summary>
        public static string RawNetworkReason => P("水理演算過程中出現局部水位劇烈震盪而無法穩定收斂；常見原因為某段管渠上下游高程填寫顛倒產生劇烈逆坡跌水、抽水站啟閉水位區間過窄頻繁跳動，或局部網格高程突變。",
            "Local water levels oscillate strongly during the hydraulic computation and the solution cannot settle to a stable result. Common causes: a conduit whose upstream and downstream elevations were entered in reverse, creating a steep adverse drop; a pump station on/off level band that is too narrow, causing frequent switching; or abrupt local changes in grid elevation.",
            "水理計算中に局所的な水位の激しい振動が発生し、安定して収束しません。よくある原因は、ある管渠の上下流標高が逆に入力されて急な逆勾配の落差が生じている、ポンプ場の起動・停止水位の幅が狭すぎて頻繁に切り替わる、または局所的な格子標高の急変です。");
        /// <summary>
        /// It is the only advice in this class that suggests a solver setting, a shorter hydraulic
        /// time step, besides fixing model input.
        /// </summary>
        public static string RawNetworkAction => P("請開啟「縱斷面圖」檢查是否有紅燈逆坡或異常陡降管段並拖拉順平，確認出水口邊界水位合理，必要時適度縮短水理計算時間步長。",
            "Open the longitudinal profile, look for red-flagged adverse slopes or unusually steep drops and drag them smooth, check that the outfall boundary water level is reasonable, and shorten the hydraulic time step if necessary.",
            "「縦断図」を開いて赤表示の逆勾配や異常な急落差の区間がないか確認し、ドラッグして滑らかにしてください。吐口境界の水位が妥当か確認し、必要に応じて水理計算の時間刻みを短くしてください。");

        /// <summary>
        /// Names storm and sanitary sewers together, so this location serves both kinds of profile.
        /// </summary>
        public static string RawSewerLocation => P("雨水／污水下水道縱斷面管線系統", "Storm/sanitary sewer longitudinal profile", "雨水・汚水管渠の縦断管路系");
        /// <summary>
        /// Combines the adverse-slope and shallow-cover faults in one sentence, while the
        /// value-based path keeps them as separate SewerAdverseReason and SewerCoverReason texts.
        /// </summary>
        public static string RawSewerReason => P("下水道縱斷面存在管底逆坡倒灌或管頂覆土厚度不足，導致重力排水受阻或管頂承受道路活載風險過高。",
            "The sewer profile has adverse invert slopes that cause backflow, or insufficient soil cover over the pipe crown, which obstructs gravity drainage or exposes the pipe to excessive road live load.",
            "下水道の縦断に管底の逆勾配による逆流、または管頂の土被り不足があり、自然流下が阻害されるか、管頂が道路の活荷重を受けるリスクが高くなっています。");
        /// <summary>
        /// Refers to green as the compliant range, while RawNetworkAction refers to red-flagged
        /// slopes. These colour words are part of the text itself.
        /// </summary>
        public static string RawSewerAction => P("請切換至縱斷面頁解鎖「編修鎖」，直接上下拖曳問題人孔管底節點至綠燈合規區間。",
            "Switch to the longitudinal profile page, unlock the edit lock, and drag the problem manhole invert nodes up or down into the green (compliant) range.",
            "縦断図ページに切り替えて「編集ロック」を解除し、問題のマンホール管底ノードを上下にドラッグして緑色（適合）の範囲に収めてください。");

        /// <summary>
        /// The location separates the ground line from the strata polylines, matching the two
        /// geometry faults described in RawSlopeReason.
        /// </summary>
        public static string RawSlopeLocation => P("邊坡穩定分析剖面｜地表與地層折線", "Slope stability section | ground and strata polylines", "斜面安定解析断面｜地表線・地層線");
        /// <summary>
        /// Restates the same two geometry rules as SlopeGeometryReason in shorter form.
        /// </summary>
        public static string RawSlopeReason => P("邊坡剖面折點之水平 X 座標未由左而右遞增，或下層地層界線穿出地表上方，造成土體切片幾何矛盾。",
            "The horizontal X coordinates of the slope section vertices do not increase from left to right, or a lower stratum boundary rises above the ground surface, making the slice geometry inconsistent.",
            "斜面断面の点の水平座標 X が左から右へ増加していないか、下位の地層境界が地表より上に出ており、スライスの形状が矛盾しています。");
        /// <summary>
        /// A shorter form of SlopeGeometryAction that leaves out the stratum-bottom rule.
        /// </summary>
        public static string RawSlopeAction => P("請切換至「剖面圖」檢視紅圈標記位置，開啟幾何編輯將折點拖回合理位置。",
            "Switch to the 2D Section page, review the locations marked with red circles, and enable geometry editing to drag the vertices back into place.",
            "「断面図」に切り替えて赤丸の位置を確認し、形状編集を有効にして点を適切な位置に戻してください。");

        /// <summary>
        /// Lists box culvert, tank and retaining wall, so one RC location label covers all three
        /// member types.
        /// </summary>
        public static string RawRcLocation => P("鋼筋混凝土結構斷面（箱涵／水池／擋土牆）", "Reinforced concrete section (box culvert / tank / retaining wall)", "鉄筋コンクリート断面（ボックスカルバート・水槽・擁壁）");
        /// <summary>
        /// Covers shear and bending together, whereas the value-based path has separate
        /// RcShearReason and RcMomentReason.
        /// </summary>
        public static string RawRcReason => P("結構構件斷面厚度或配筋量不足以抵抗設計土水壓力所產生之剪力與彎矩需求。",
            "The section thickness or reinforcement of the structural member is insufficient for the shear and bending demands from the design earth and water pressures.",
            "構造部材の断面厚さまたは鉄筋量が、設計土圧・水圧によるせん断力と曲げモーメントに対して不足しています。");
        /// <summary>
        /// Gives the thickening step in metres (+0.05 to 0.10 m), the same range RcShearAction
        /// gives in centimetres.
        /// </summary>
        public static string RawRcAction => P("請於斷面圖點擊尺寸標註原地加厚版牆混凝土厚度（如 +0.05～0.10 m），或於參數面板調密鋼筋間距。",
            "In the section view, click the dimension labels to thicken the slab/wall concrete in place (e.g. +0.05–0.10 m), or reduce the rebar spacing in the parameter panel.",
            "断面図で寸法表示をクリックしてその場で版・壁のコンクリート厚を増す（例：+0.05～0.10 m）か、パラメータパネルで鉄筋間隔を詰めてください。");

        /// <summary>未分類原始原因的診斷理由。</summary>
        public static string RawGenericReason(string clean) =>
            P("模型輸入參數存在物理或格式不一致之處：" + clean,
              "Some model input parameters are physically or formally inconsistent: " + clean,
              "モデルの入力パラメータに物理的または書式上の不整合があります：" + clean);

        /// <summary>
        /// Pairs with RawGenericReason, which appends the caller's clean text after a colon by
        /// concatenation, so a null clean ends that sentence at the colon. This action stays
        /// generic because it does not know which field is at fault.
        /// </summary>
        public static string RawGenericAction => P("請依提示檢查最近修改之高程、幾何尺寸或材料參數欄位（注意單位與正負號），修正後按 F5 重新計算。",
            "Following the message, check the elevation, dimension or material fields you changed recently (watch the units and signs), then press F5 to recalculate.",
            "表示内容に従い、最近変更した標高、寸法または材料パラメータの欄（単位と符号に注意）を確認し、修正後に F5 で再計算してください。");

        // ===================== 診斷面板 =====================

        /// <summary>診斷面板無問題時的標題。</summary>
        public static string HeaderIdle => P("🩺 工程白話文病因翻譯官", "🩺 Plain-language engineering diagnostics", "🩺 わかりやすい技術診断");

        /// <summary>診斷面板含問題件數的標題。</summary>
        public static string HeaderWithCount(int count) =>
            P($"🩺 工程白話文病因翻譯官（共偵測 {count} 項待修正工程問題 — 點擊卡片同步紅框閃爍定位參數與圖面構件）",
              $"🩺 Plain-language engineering diagnostics ({count} issue(s) to fix — click a card to highlight the parameter and the drawing element with a flashing red frame)",
              $"🩺 わかりやすい技術診断（修正が必要な問題 {count} 件 — カードをクリックすると、パラメータと図面上の要素を赤枠の点滅で示します）");

        /// <summary>
        /// Both button captions start with the same emoji. The English and Japanese captions are
        /// shorter and leave out the red-frame wording the Chinese keeps.
        /// </summary>
        public static string FirstJumpButton => P("🎯 一鍵紅框閃爍定位首項病因", "🎯 Locate the first issue", "🎯 最初の問題を表示");

        /// <summary>
        /// The Chinese caption mentions a red frame and a pulse, but the English caption is just
        /// "Locate".
        /// </summary>
        public static string LocateButton => P("🎯 紅框＋脈衝定位", "🎯 Locate", "🎯 位置を表示");

        /// <summary>
        /// The circled numerals fix the display order: location, then cause, then fix. Only the
        /// label is localized; the text argument is inserted exactly as passed, so it should
        /// already be in the chosen language.
        /// </summary>
        public static string LocationLine(string text) =>
            P("① 發生位置與構件：" + text, "① Location and element: " + text, "① 発生位置と部材：" + text);

        /// <summary>
        /// Second of the three numbered lines. It prefixes a cause text, such as a Reason result,
        /// unchanged.
        /// </summary>
        public static string ReasonLine(string text) =>
            P("② 工程物理原因：" + text, "② Engineering cause: " + text, "② 工学的な原因：" + text);

        /// <summary>
        /// Third numbered line. It prefixes an Action text unchanged, and a null text concatenates
        /// as empty after the label.
        /// </summary>
        public static string ActionLine(string text) =>
            P("③ 建議修正方向：" + text, "③ Suggested fix: " + text, "③ 推奨される修正：" + text);
    }
}
