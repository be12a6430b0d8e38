/*
 * Turns the inputs of several quick-calculation tools into edits of a project JSON document: site
 * water retention, single-point liquefaction, excavation base stability, pile lateral load, road
 * inlet and earthwork balance. Each tool's values are read through callbacks (num with a default,
 * opt for an optional number, ch for a choice, flag for a switch) and clamped to working ranges.
 * Edits are queued as "set" or "append" objects with dotted paths in the shared ops list. A
 * section is set only when NodeAt finds it missing from wJson, and that set is queued before the
 * appends aimed at it. Every value that was synthesised rather than entered gets a PlaceholderMark
 * with a trilingual note from PT, so the user can replace it later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Xml.Serialization;

namespace HydroStudio;

public partial class MainWindow
{

    /// <summary>
    /// Adds the site_water section when it is missing, then appends one facility for each positive
    /// input among green space, permeable pavement and detention. If none is positive, it appends a
    /// 100 m² demonstration green space instead.
    /// </summary>
    private static void AppendSiteWaterOps(JsonNode wJson, string elemName, string elemPath,
        Func<string, double, double> num, Func<string, double?> opt, Func<string, string, string> ch,
        List<JsonObject> ops, List<PlaceholderMark> placeholders)
    {
        // Only "fill" switches the soil object to the fill_soil flag; every other choice,
        // including the "loam" default, is stored as the simple soil type.
        string soilType = ch("soil", "loam");
        var soil = soilType == "fill"
            ? new JsonObject { ["fill_soil"] = true }
            : new JsonObject { ["simple"] = soilType };
        // A null groundwater depth changes two things below: no site.groundwater_depth_m is
        // written, and no LID entry is set for pavement.
        double? gw = opt("gw");
        // When site_water already exists, the area, coverage, soil and groundwater inputs are
        // dropped and only facilities are appended.
        if (NodeAt(wJson, "site_water") == null)
        {
            // Area is floored at 10 m² (an input of 5 becomes 10), and coverage is clamped to
            // 0.05–1.0 (an input of 1.3 becomes 1.0).
            var site = new JsonObject
            {
                ["site_area_m2"] = Math.Max(10.0, num("area", 2000.0)),
                ["legal_coverage_ratio"] = Math.Clamp(num("coverage", 0.6), 0.05, 1.0),
                ["soil"] = soil,
                ["facilities"] = new JsonArray(),
            };
            // Without a groundwater depth, the note is attached to site_water.site_area_m2 and
            // shows the area with "0.#" formatting, so 2000 prints as "2000".
            if (gw is double gwd)
                site["site"] = new JsonObject { ["groundwater_depth_m"] = gwd };
            else
                placeholders.Add(new PlaceholderMark("site_water.site_area_m2",
                    Math.Max(10.0, num("area", 2000.0)).ToString("0.#", CultureInfo.InvariantCulture),
                    PT("未填寫基地最淺地下水位深度（預設視為 ≥ 1.0 m），簽證前請依地質鑽探報告核實基地面積與地下水位限制",
                       "The shallowest groundwater depth of the site was not entered and is taken as at least 1.0 m by default; verify the site area and groundwater restrictions against the boring report before sign-off",
                       "敷地の最浅地下水位深さが未入力（既定で 1.0 m 以上とみなす）。署名前にボーリング報告により敷地面積と地下水位の制限を確認すること")));
            ops.Add(new JsonObject { ["op"] = "set", ["path"] = "site_water", ["value"] = site });
        }
        // Counts the facilities appended by this call; when it is still zero, the fallback
        // facility below is appended.
        int appended = 0;
        double green = num("green", 0.0);
        if (green > 0)
        {
            ops.Add(new JsonObject
            {
                ["op"] = "append",
                ["path"] = "site_water.facilities",
                ["value"] = new JsonObject
                {
                    ["name"] = PT(elemName + "・綠地", elemName + " - Green space", elemName + "・緑地"),
                    ["kind"] = new JsonObject { ["type"] = "green", ["area_m2"] = green }
                }
            });
            appended++;
        }
        double pave = num("pave", 0.0);
        if (pave > 0)
        {
            ops.Add(new JsonObject
            {
                ["op"] = "append",
                ["path"] = "site_water.facilities",
                ["value"] = new JsonObject
                {
                    ["name"] = PT(elemName + "・透水鋪面", elemName + " - Permeable pavement", elemName + "・透水性舗装"),
                    ["kind"] = new JsonObject
                    {
                        ["type"] = "pavement",
                        ["area_m2"] = pave,
                        ["base_thickness_m"] = Math.Max(0.05, num("pave_h", 0.25))
                    }
                }
            });
            appended++;
            // The LID entry is set only when a groundwater depth was entered and the document has
            // no site_water.lid yet, so an existing LID list is never replaced.
            if (gw is double gwl && NodeAt(wJson, "site_water.lid") == null)
                ops.Add(new JsonObject
                {
                    ["op"] = "set",
                    ["path"] = "site_water.lid",
                    ["value"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["name"] = PT(elemName + "・透水鋪面", elemName + " - Permeable pavement", elemName + "・透水性舗装"),
                            ["kind"] = "permeable_pavement",
                            ["site_gw_depth_m"] = gwl
                        }
                    }
                });
        }
        // Detention needs both a positive area and a positive depth; if either is zero, no
        // detention facility is appended.
        double da = num("det_area", 0.0), dd = num("det_depth", 0.0);
        if (da > 0 && dd > 0)
        {
            ops.Add(new JsonObject
            {
                ["op"] = "append",
                ["path"] = "site_water.facilities",
                ["value"] = new JsonObject
                {
                    ["name"] = PT(elemName + "・貯集滯洪設施", elemName + " - Storage detention facility", elemName + "・貯留施設"),
                    ["kind"] = new JsonObject { ["type"] = "detention", ["area_m2"] = da, ["depth_m"] = dd }
                }
            });
            appended++;
        }
        // The fallback is appended only if green, pavement and detention were all skipped, so the
        // facility list never ends up empty.
        if (appended == 0)
        {
            ops.Add(new JsonObject
            {
                ["op"] = "append",
                ["path"] = "site_water.facilities",
                ["value"] = new JsonObject
                {
                    ["name"] = PT(elemName + "・綠地", elemName + " - Green space", elemName + "・緑地"),
                    ["kind"] = new JsonObject { ["type"] = "green", ["area_m2"] = 100.0 }
                }
            });
            // The mark uses the caller's elemPath plus ".kind.area_m2", so it points at the
            // appended facility rather than at a fixed site_water path.
            placeholders.Add(new PlaceholderMark(elemPath + ".kind.area_m2", "100.0",
                PT("保水工具各設施面積均填 0，自動建立 100 m² 示範綠地保水設施，請依建築配置圖修改",
                   "All facility areas of the water-retention tool are 0, so a 100 m² demonstration green-space retention facility was created; revise it from the site plan",
                   "保水ツールの各施設面積がすべて 0 のため、100 m² の例示緑地保水施設を作成した。建築配置図により修正すること")));
        }
    }

    /// <summary>
    /// Sets the geotech.liquefaction settings if they are missing, then always appends a one-layer,
    /// one-test borehole built around the single check depth z.
    /// </summary>
    private static void AppendLiquefactionOps(JsonNode wJson, string elemName, string elemPath,
        Func<string, double, double> num, Func<string, string, string> ch,
        List<JsonObject> ops, List<PlaceholderMark> placeholders)
    {
        // Each input has a floor: depth 0.5 m, energy ratio 10 %, unit weight 12 kN/m³,
        // acceleration 0.01 g and magnitude 4. Fines content is clamped to 0–100 %.
        double z = Math.Max(0.5, num("z", 6.0));
        double n = Math.Max(0.0, num("n", 10.0));
        double er = Math.Max(10.0, num("er", 70.0));
        double fc = Math.Clamp(num("fc", 15.0), 0.0, 100.0);
        double gwt = Math.Max(0.0, num("gwt", 2.0));
        double gammaT = Math.Max(12.0, num("gamma_t", 18.5));
        // Saturated unit weight is never below the total unit weight; with γt 18.5 and γsat 17,
        // γsat becomes 18.5.
        double gammaSat = Math.Max(gammaT, num("gamma_sat", 19.5));
        double aG = Math.Max(0.01, num("a", 0.24));
        double mw = Math.Max(4.0, num("mw", 7.0));
        // Any choice other than "s113", including unknown text, falls back to "f112".
        string pa = ch("pa", "f112") == "s113" ? "s113" : "f112";
        // The synthetic layer reaches at least 20 m. For z = 6, z+5 = 11 gives 20; for z = 18.3 it
        // gives 23.3.
        double bottom = Math.Max(20.0, Math.Round(z + 5.0, 1));
        // When settings already exist, they are kept unchanged, and the A, Mw and pa inputs are
        // not applied.
        if (NodeAt(wJson, "geotech.liquefaction") == null)
        {
            ops.Add(new JsonObject
            {
                ["op"] = "set",
                ["path"] = "geotech.liquefaction",
                ["value"] = new JsonObject
                {
                    ["method"] = "hbf",
                    ["minor"] = false,
                    ["design"] = true,
                    ["mce"] = false,
                    ["a_design_g"] = aG,
                    ["mw_design"] = mw,
                    ["pa"] = pa,
                    ["compare_methods"] = true
                }
            });
            placeholders.Add(new PlaceholderMark("geotech.liquefaction.minor", "false",
                PT("單點液化工具僅輸入單一組地表加速度 A 與規模 Mw，簽證前請開啟中小度／最大考量地震並核實工址縣市鄉鎮與 Vs30",
                   "The single-point liquefaction tool takes only one ground acceleration A and magnitude Mw; enable the moderate and maximum considered earthquakes and verify the site county, township and Vs30 before sign-off",
                   "単一地点液状化ツールは地表加速度 A と規模 Mw を1組のみ入力するため、署名前に中小地震・最大考慮地震を有効にし、敷地の県市・郷鎮と Vs30 を確認すること")));
        }
        // The SPT test spans ±1.5 m around z, clipped at the surface and at the layer bottom. For
        // z = 0.5 the test runs from 0 to 2.0 m.
        double topT = Math.Round(Math.Max(0.0, z - 1.5), 2);
        double botT = Math.Round(Math.Min(bottom, z + 1.5), 2);
        var bh = new JsonObject
        {
            ["name"] = elemName,
            ["gwt_m"] = gwt,
            ["er_pct"] = er,
            ["layers"] = new JsonArray
            {
                new JsonObject
                {
                    ["bottom_m"] = bottom,
                    ["gamma_t"] = gammaT,
                    ["gamma_sat"] = gammaSat
                }
            },
            ["tests"] = new JsonArray
            {
                new JsonObject
                {
                    ["depth_m"] = z,
                    ["n"] = n,
                    ["fc_pct"] = fc,
                    ["kind"] = "sand",
                    ["top_m"] = topT,
                    ["bottom_m"] = botT
                }
            }
        };
        // The borehole is appended on every call, so repeated runs add one borehole each time.
        ops.Add(new JsonObject { ["op"] = "append", ["path"] = "geotech.boreholes", ["value"] = bh });
        // This mark points at the first layer's bottom through elemPath, which the caller supplies
        // for the appended borehole.
        placeholders.Add(new PlaceholderMark(elemPath + ".layers.0.bottom_m",
            bottom.ToString("0.0", CultureInfo.InvariantCulture),
            PT($"單一深度 z={z:0.00} m 液化速算轉為鑽孔時合成底深 {bottom:0.0} m 土層，簽證前請依鑽探報告補齊 20 m 內完整分層與各深度 SPT-N 值",
               $"When the single-depth z={z:0.00} m liquefaction check was converted to a borehole, a layer with a bottom depth of {bottom:0.0} m was synthesised; complete the full layering within 20 m and the SPT-N values at each depth from the boring report before sign-off",
               $"単一深度 z={z:0.00} m の液状化簡易計算をボーリングに変換する際、底深 {bottom:0.0} m の土層を合成した。署名前にボーリング報告により 20 m 以内の全層と各深度の SPT-N 値を補うこと")));
    }

    /// <summary>
    /// Builds and returns one excavation element; it queues no ops and leaves wJson untouched. Soil
    /// layers come from two input layers, with an optional extra split at the aquifer top when
    /// uplift is checked.
    /// </summary>
    private static JsonObject BuildExcavationBaseElementJson(
        string elemName, string elemPath,
        Func<string, double, double> num, Func<string, double?> opt,
        Func<string, string, string> ch, Func<string, bool> flag,
        List<PlaceholderMark> placeholders)
    {
        double depth = num("depth_m", 10.0);
        double pen = num("penetration_m", 8.0);
        double strut = num("strut_m", 7.0);
        // Without an inside water level, the inside water level is taken at excavation depth: 10 m
        // when depth is 10 m.
        double inW = opt("wt_in_m") ?? depth;

        (double top, bool clay, double gt, double gs, double? su) ErV(int i)
        {
            // Layer i defaults to the span from 8(i−1) to 8i m: layer 1 is 0–8 m and layer 2 is
            // 8–16 m. The entered top only sets the minimum for the bottom, which must be at least
            // top + 0.5.
            double top = Math.Max(0.0, num("l" + i + "_top", 8.0 * (i - 1)));
            double bot = Math.Max(top + 0.5, num("l" + i + "_bot", 8.0 * i));
            // Layer 2 defaults to clay with γt 14.5 and γsat 18.5, and layer 1 to sand with 18.5
            // and 19.5.
            double gt = Math.Max(12.0, num("l" + i + "_gt", i == 2 ? 14.5 : 18.5));
            double gs = Math.Max(gt, num("l" + i + "_gsat", i == 2 ? 18.5 : 19.5));
            bool sand = ch("l" + i + "_kind", i == 2 ? "clay" : "sand") == "sand";
            // The first tuple member, named top, receives the layer bottom bot. Su is read only
            // for clay layers, so sand always carries null.
            return (bot, !sand, gt, gs, sand ? null : opt("l" + i + "_su"));
        }
        var e1 = ErV(1);
        var e2 = ErV(2);
        bool uplift = flag("check_uplift");
        // The aquifer top is read only when the uplift check is on; otherwise tUp is null and no
        // split or confined-layer rule applies.
        double? tUp = uplift ? opt("aquifer_top_m") : null;

        // The cut depths are the two layer bottoms. The aquifer top is added only if it differs
        // from both by more than 1e-9 and is shallower than layer 2's bottom. For bottoms 8 and 16
        // with an aquifer at 12, the cuts are 8, 12 and 16.
        var cuts = new List<double> { e1.top, e2.top };
        if (tUp is double tu0 && cuts.All(c => Math.Abs(c - tu0) > 1e-9) && tu0 < e2.top)
            cuts.Add(tu0);
        cuts.Sort();

        var layers = new JsonArray();
        double prev = 0.0;
        for (int k = 0; k < cuts.Count; k++)
        {
            double bot = cuts[k];
            // A cut at or above layer 1's bottom takes layer 1's properties; deeper cuts take
            // layer 2's. If layer 1 is entered deeper than layer 2, both cuts use layer 1.
            var seg = bot <= e1.top + 1e-9 ? e1 : e2;
            // A layer whose top (prev) is at or below the aquifer top counts as the confined
            // layer. In the 8/12/16 example, the 12–16 m layer qualifies and gets no su.
            bool confLayer = tUp is double tu && prev >= tu - 1e-9;
            bool wantSu = seg.clay && !confLayer;
            var lj = new JsonObject
            {
                ["bottom_m"] = bot,
                ["gamma_t"] = seg.gt,
                ["gamma_sat"] = seg.gs,
                ["c_kpa"] = 0.0,
                ["phi_deg"] = 0.0
            };
            // Su is written only for clay above the aquifer that has an entered su. Any other
            // layer keeps φ and c at 0 and gets marks on both.
            if (wantSu && seg.su is double suv)
                lj["su_kpa"] = suv;
            else
            {
                placeholders.Add(new PlaceholderMark($"{elemPath}.layers.{k}.phi_deg", "0.0",
                    PT("開挖底面穩定快篩未輸入內摩擦角；8.8.1 側向壓力平衡需 φ、c，請依地質調查填入",
                       "The excavation base stability screening has no friction angle; the 8.8.1 lateral pressure balance needs φ and c, so enter them from the site investigation",
                       "掘削底面安定の簡易判定に内部摩擦角の入力がない。8.8.1 の側圧釣合いには φ・c が必要なため、地質調査により入力すること")));
                placeholders.Add(new PlaceholderMark($"{elemPath}.layers.{k}.c_kpa", "0.0",
                    PT("開挖底面穩定快篩未輸入凝聚力；8.8.1 側向壓力平衡需 φ、c，請依地質調查填入",
                       "The excavation base stability screening has no cohesion; the 8.8.1 lateral pressure balance needs φ and c, so enter them from the site investigation",
                       "掘削底面安定の簡易判定に粘着力の入力がない。8.8.1 の側圧釣合いには φ・c が必要なため、地質調査により入力すること")));
            }
            layers.Add(lj);
            // The next layer's top is this bottom, so the layers stack without gaps from the
            // surface down.
            prev = bot;
        }

        // Only one excavation stage is produced, at the full depth with a single strut level.
        var stage = new JsonObject
        {
            ["depth_m"] = depth,
            ["strut_m"] = strut,
            ["wt_in_m"] = inW
        };
        var elem = new JsonObject
        {
            ["name"] = elemName,
            ["wall_tip_m"] = depth + pen,
            ["gwt_m"] = num("gwt_out_m", 2.0),
            ["surcharge_kpa"] = num("surcharge_kpa", 0.0),
            ["adhesion_ratio"] = 0.5,
            ["layers"] = layers,
            ["stages"] = new JsonArray { stage }
        };
        // Aquifer top and head are written only when uplift is checked and an aquifer top was
        // entered; the head defaults to 0.
        if (uplift && tUp is double tu2)
        {
            elem["aquifer_top_m"] = tu2;
            elem["aquifer_head_m"] = num("aquifer_head_m", 0.0);
        }
        return elem;
    }

    /// <summary>
    /// Appends one lateral-load pile to geotech.piles and links it to an existing borehole that is
    /// deep enough. If none qualifies, it first appends a synthetic borehole named "BH-" plus the
    /// element name.
    /// </summary>
    private static void AppendPileLateralOps(JsonNode wJson, string elemName, string elemPath,
        Func<string, double, double> num, Func<string, string, string> ch,
        List<JsonObject> ops, List<PlaceholderMark> placeholders)
    {
        double d = Math.Max(0.2, num("d", 1.0));
        double ec = Math.Max(1e3, num("ec", 25000.0));
        double l = Math.Max(2.0, num("l", 18.0));
        double n = Math.Max(1.0, num("n", 12.0));
        // Lateral load is floored at 0, and its default is the DefaultModelTreeHeight constant.
        double h = Math.Max(0.0, num("h", DefaultModelTreeHeight));
        bool seismic = ch("case", "normal") == "seismic";
        bool fixedHead = ch("head", "fixed") == "fixed";
        // A fixed head forces the head moment to 0; the mt input is read only for a free head.
        double mt = fixedHead ? 0.0 : num("mt", 0.0);
        // The synthetic borehole bottom is the pile length plus four diameters plus 2 m, to one
        // decimal: 18 + 4·1 + 2 = 24.0 m.
        double bottom = Math.Round(l + 4.0 * d + 2.0, 1);

        string? boreName = null;
        // The search reads only wJson, so boreholes queued earlier in ops are not found.
        if (NodeAt(wJson, "geotech.boreholes") is JsonArray bhs)
        {
            foreach (var bhn in bhs.OfType<JsonObject>())
            {
                var layers = bhn["layers"] as JsonArray;
                // A borehole's depth is its deepest layer bottom. Missing bottom_m values count as
                // 0, and a borehole with no layers counts as 0 m deep.
                double last = layers == null ? 0.0 : layers.OfType<JsonObject>()
                    .Select(ly => ly["bottom_m"]?.GetValue<double>() ?? 0.0).DefaultIfEmpty(0.0).Max();
                // The first borehole reaching at least pile length + 0.5 m (18.5 m for an 18 m
                // pile) with a non-blank name is chosen; the loop stops there.
                if (last >= l + 0.5 && bhn["name"] is JsonValue nameV && nameV.TryGetValue<string>(out string? sv)
                    && !string.IsNullOrWhiteSpace(sv))
                {
                    boreName = sv;
                    break;
                }
            }
        }
        if (string.IsNullOrEmpty(boreName))
        {
            // The current borehole count is taken before the append, so it is the index the new
            // borehole will have in the mark path.
            int bhCount = (NodeAt(wJson, "geotech.boreholes") as JsonArray)?.Count ?? 0;
            boreName = "BH-" + elemName;
            ops.Add(new JsonObject
            {
                ["op"] = "append",
                ["path"] = "geotech.boreholes",
                ["value"] = new JsonObject
                {
                    ["name"] = boreName,
                    ["gwt_m"] = 2.0,
                    ["er_pct"] = 70.0,
                    ["layers"] = new JsonArray
                    {
                        new JsonObject
                        {
                            ["bottom_m"] = bottom,
                            ["gamma_t"] = 18.0,
                            ["gamma_sat"] = 19.5
                        }
                    },
                    ["tests"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // The single test sits at half the pile length, but not above 1.5 m (9
                            // m for an 18 m pile). It spans the whole layer and uses the average
                            // side N.
                            ["depth_m"] = Math.Round(Math.Max(1.5, l * 0.5), 2),
                            ["n"] = n,
                            ["fc_pct"] = 10.0,
                            ["kind"] = "sand",
                            ["top_m"] = 0.0,
                            ["bottom_m"] = bottom
                        }
                    }
                }
            });
            placeholders.Add(new PlaceholderMark($"geotech.boreholes.{bhCount}.layers.0.bottom_m",
                bottom.ToString("0.0", CultureInfo.InvariantCulture),
                PT($"張氏法工具僅輸入樁側平均 N={n:0.#}，自動合成代表鑽孔「{boreName}」，簽證前請替換為實測地質鑽孔紀錄",
                   $"The Chang's method tool takes only the average side N={n:0.#}, so a representative borehole “{boreName}” was synthesised; replace it with the actual boring log before sign-off",
                   $"張氏法ツールは杭周面の平均 N={n:0.#} のみを入力するため、代表ボーリング「{boreName}」を合成した。署名前に実測のボーリング記録に置き換えること")));
        }
        // The pile type is always "bored", so this mark is added on every call.
        placeholders.Add(new PlaceholderMark(elemPath + ".kind", "bored",
            PT("工具未指定基樁施工法，預設採場鑄混凝土樁（bored），請依實際設計樁型確認",
               "The tool does not specify the pile construction method, so a cast-in-place bored concrete pile is assumed; confirm the actual design pile type",
               "ツールで杭の施工法が指定されていないため、場所打ちコンクリート杭（bored）を既定とした。実際の設計杭種を確認すること")));
        var pileObj = new JsonObject
        {
            ["name"] = elemName,
            ["borehole"] = boreName,
            ["kind"] = "bored",
            ["diameter_m"] = d,
            ["head_m"] = 0.0,
            ["length_m"] = l,
            ["ec_mpa"] = ec,
            ["fixed_head"] = fixedHead,
            ["mt_knm"] = mt,
            ["liquefaction_reduction"] = false
        };
        // A seismic case stores the load under h_seismic_kn; any other case stores it under h_kn.
        // Only one of the two is written.
        if (seismic)
            pileObj["h_seismic_kn"] = h;
        else
            pileObj["h_kn"] = h;
        ops.Add(new JsonObject { ["op"] = "append", ["path"] = "geotech.piles", ["value"] = pileObj });
    }
    /// <summary>道路側溝進水口速算 → flood2d 排水網路節點：附加一個 inlet 節點，
    /// 位置與蓋頂高程為占位值（工具不含平面位置）。</summary>
    private void AppendInletNodeOps(JsonNode wJson, string elemName, string elemPath,
        Func<string, double, double> num, Func<string, string, string> ch,
        List<JsonObject> ops, List<PlaceholderMark> placeholders)
    {
        // The node array is created first when the project has none, so the append has a target.
        if (NodeAt(wJson, "flood2d.network.nodes") is not JsonArray)
            ops.Add(new JsonObject { ["op"] = "set", ["path"] = "flood2d.network.nodes", ["value"] = new JsonArray() });
        // The tool has no plan position, so the node sits at DefaultPoint, rounded to 3 decimals
        // in the "at" array.
        var at = DefaultPoint(wJson);
        // The rim elevation is fixed at 10.0 and the node depth at 1.0 m; both are marked or
        // defaulted for later editing.
        double rim = 10.0;
        // The inlet parameters have floors: flow 0, cross slope 0.005, gutter width 0.15 m,
        // depression and curb height 0. A cross slope of 0.001 is stored as 0.005.
        var node = new JsonObject
        {
            ["id"] = elemName,
            ["kind"] = "inlet",
            ["at"] = new JsonArray(Math.Round(at.X, 3), Math.Round(at.Y, 3)),
            ["rim"] = rim,
            ["depth_m"] = 1.0,
            ["inlet"] = new JsonObject
            {
                ["design"] = ch("design", "grate"),
                ["design_q_cms"] = Math.Max(0.0, num("q", 0.05)),
                ["cross_slope"] = Math.Max(0.005, num("cross_slope", 0.02)),
                ["gutter_width_m"] = Math.Max(0.15, num("gutter_width_m", 0.6)),
                ["gutter_depression_m"] = Math.Max(0.0, num("gutter_depression_m", 0.0)),
                ["curb_height_m"] = Math.Max(0.0, num("curb_height_m", 0.15)),
            },
        };
        placeholders.Add(new PlaceholderMark(elemPath + ".at",
            $"[{at.X.ToString("0.###", CultureInfo.InvariantCulture)}, {at.Y.ToString("0.###", CultureInfo.InvariantCulture)}]",
            PT("進水口速算不含平面位置，節點暫置於預設點，請於地圖拖曳至實際位置",
               "The inlet tool has no plan position, so the node was placed at the default point; drag it to its actual location on the map",
               "集水ます速算ツールに平面位置がないため、節点を既定点に置いた。地図上で実際の位置へ移動すること")));
        placeholders.Add(new PlaceholderMark(elemPath + ".rim", rim.ToString("0.0", CultureInfo.InvariantCulture),
            PT("進水口蓋頂高程為預設值，請依道路縱斷面高程核實修改",
               "The inlet rim elevation is a default; verify it against the road profile elevations",
               "集水ますの蓋高は既定値。道路縦断の標高により確認・修正すること")));
        // The append comes last, after any set that created the empty nodes array.
        ops.Add(new JsonObject { ["op"] = "append", ["path"] = "flood2d.network.nodes", ["value"] = node });
    }

    /// <summary>全基地土石方平衡速算 → [earthwork_balance] 分項：區段不存在時先建立，
    /// 再附加一個含挖方與填方量的分項。</summary>
    private static void AppendEarthworkBalanceOps(JsonNode wJson, string elemName, string elemPath,
        Func<string, double, double> num, Func<string, double?> opt, Func<string, string, string> ch,
        List<JsonObject> ops, List<PlaceholderMark> placeholders)
    {
        // An empty items array is set first when it is missing, so the append at the end has a
        // target.
        if (NodeAt(wJson, "earthwork_balance.items") is not JsonArray)
            ops.Add(new JsonObject { ["op"] = "set", ["path"] = "earthwork_balance.items", ["value"] = new JsonArray() });
        // Negative cut or fill volumes become 0. The soil choice is stored as given, defaulting to
        // "sandy".
        var item = new JsonObject
        {
            ["name"] = elemName,
            ["cut_m3"] = Math.Max(0.0, num("cut_m3", 1000.0)),
            ["fill_m3"] = Math.Max(0.0, num("fill_m3", 800.0)),
            ["soil"] = ch("soil", "sandy"),
        };
        // Only the conversion factors the tool was given are carried; the rest stay at the
        // section's defaults.
        foreach (var key in new[] { "swell_factor", "shrink_factor", "haul_km" })
            if (opt(key) is double v) item[key] = v;
        // The mark shows the stored cut volume as the JSON node's text, after the 0 floor has been
        // applied.
        placeholders.Add(new PlaceholderMark(elemPath + ".cut_m3",
            item["cut_m3"]!.ToString(),
            PT("土方分項取自速算工具之總量，簽證前請依土方計算書逐區核實",
               "The earthwork item takes the totals of the quick tool; verify each zone against the earthwork calculation before sign-off",
               "土量項目は速算ツールの総量を用いた。署名前に土量計算書により区域ごとに確認すること")));
        ops.Add(new JsonObject { ["op"] = "append", ["path"] = "earthwork_balance.items", ["value"] = item });
    }
}
