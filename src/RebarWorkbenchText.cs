/*
 * Supplies the user-facing strings of the rebar workbench in Chinese, English and Japanese. Every
 * member passes its three variants through P to UiI18n.Pick. The getters are expression-bodied, so
 * the text is picked again on each read and never cached; a caller should read the property when
 * it renders rather than store the result.
 */
namespace HydroStudio;

// 結構配筋工作台（RebarWorkbench／StructuralRebarSupport／RebarTabLayout）之中日英三語字串。
internal static class RebarWorkbenchText
{
    /// <summary>
    /// The argument order is Chinese, English, Japanese. All three are strings, so swapping two of
    /// them compiles and shows the wrong language without any error.
    /// </summary>
    private static string P(string zh, string en, string ja) => UiI18n.Pick(zh, en, ja);

    public static string VariantSketch => P("示意圖", "Sketch", "概要図");
    public static string VariantRebar => P("配筋斷面", "Rebar Section", "配筋断面");
    public static string WallRebarTip =>
        P("依配筋結果繪製之真實比例斷面：主筋、分布筋、彎鉤與止滑榫筋；淨間距不足轉橘色、錨定或截斷不合格轉紅色",
          "True-scale section drawn from the rebar design: main bars, distribution bars, hooks and shear-key bars; insufficient clear spacing turns orange, failed anchorage or curtailment turns red",
          "配筋結果から描いた実寸比の断面：主鉄筋・配力鉄筋・フック・せん断キー鉄筋。あきが不足すると橙色、定着や段落しが不適合だと赤色で表示します");
    public static string WallMomentTip =>
        P("牆身設計彎矩與剪力包絡（實線）對照配筋提供之設計強度（虛線；主筋截斷處呈階梯）",
          "Stem design moment and shear envelopes (solid) against the design strength provided by the reinforcement (dashed; stepped where main bars are curtailed)",
          "たて壁の設計曲げモーメント・せん断力の包絡線（実線）と、配筋による設計耐力（破線、主鉄筋の段落し位置で階段状）の比較");
    public static string WallSketchTip =>
        P("牆體、背填土與土壓示意", "Wall, backfill and earth pressure sketch", "擁壁・裏込め土・土圧の概要図");
    /// <summary>
    /// The leftmost slider position is described as the program's suggestion in all three
    /// languages. This must stay consistent with WallCutoffTip, where the same position means
    /// full-height bars.
    /// </summary>
    public static string WallSpacingTip =>
        P("牆身主筋間距；拉到最左為程式建議", "Stem main bar spacing; drag fully left to use the program's suggestion", "たて壁主鉄筋の間隔。左端にすると自動提案値になります");
    public static string WallCutoffTip =>
        P("牆身主筋隔根截斷高度（自底版頂面）；拉到最左為全高通長。依混凝土規範 7.7.3 檢核",
          "Height above the top of the base slab at which every other stem bar is curtailed; drag fully left for full-height bars. Checked per §7.7.3 of the concrete design code",
          "たて壁主鉄筋を 1 本おきに段落しする高さ（底版上面から）。左端で全高通しになります。コンクリート構造設計基準 7.7.3 により照査");
    public static string CompanionSwitchTip =>
        P("在同一工作流程下直接切換群樁樁帽沖切配筋與圓形基樁斷面 P-M 包絡，並保留當前圖別模式",
          "Switch directly between pile-cap punching/rebar design and the circular pile section P-M envelope in the same workflow, keeping the current view mode",
          "同じ作業の流れのまま、パイルキャップの押抜きせん断・配筋と円形杭断面の P-M 包絡を切り替えます（現在の図の種類を保持）");
    public static string SlitDamPlainPosts => P("純混凝土壩柱", "Plain concrete posts", "無筋コンクリート柱");
    public static string SlitDamRcPosts => P("配筋懸臂壩柱", "RC cantilever posts", "RC 片持ち柱");

    /// <summary>
    /// The error text is appended unchanged after the localized prefix in each variant, so it
    /// appears in whatever language the caller produced it. A null error concatenates as an empty
    /// string, leaving only the prefix.
    /// </summary>
    public static string SketchFailed(string error) =>
        P("無法產生配筋圖：" + error, "Could not generate the rebar drawing: " + error, "配筋図を生成できません：" + error);
}
