/*
 * Turns the values of the deep input forms for retaining walls, open ditches, steep ditches,
 * culverts and check dams into JSON project items. Each builder reads the form only through the
 * delegates it is given: a number with a default, an optional number, a choice string with a
 * default, a boolean flag and, in some builders, a computed tool output. Unknown choice strings
 * fall back to a fixed variant, so the emitted JSON always carries one of the expected keywords.
 * Where a builder has to estimate a value, it also appends a PlaceholderMark to the caller's list,
 * keyed by the element path plus the JSON key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace HydroStudio;

public partial class MainWindow : Window
{
    /// <summary>將深度表單欄位轉為擋土牆計畫項目 JSON。</summary>
    private static System.Text.Json.Nodes.JsonObject BuildWallElementJson(string name, Func<string, double, double> num, Func<string, double?> opt,
        Func<string, string, string> ch, Func<string, bool> flag)
    {
        // Only "gravity" selects the gravity section. Every other value, including an unrecognised
        // one, produces a cantilever section.
        var stype = ch("type", "inverted_t");
        System.Text.Json.Nodes.JsonObject section;
        if (stype == "gravity")
        {
            // The gravity section has no reinforcement or batter fields; those are added only in
            // the cantilever branch.
            section = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "gravity",
                ["height_m"] = num("height_m", 3.0),
                ["top_width_m"] = num("top_width_m", 0.50),
                ["base_width_m"] = num("base_width_m", 1.80),
                ["front_slope"] = num("front_slope", 0.20),
                ["unit_weight"] = num("unit_weight", 23.0),
                ["surcharge_vertical"] = flag("surcharge_vertical"),
            };
        }
        else
        {
            // The type is normalised here, so any choice other than "l_shape" is written as
            // "inverted_t".
            section = new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = stype == "l_shape" ? "l_shape" : "inverted_t",
                ["height_m"] = num("height_m", 4.0),
                ["stem_top_m"] = num("stem_top_m", 0.30),
                ["stem_bottom_m"] = num("stem_bottom_m", 0.45),
                ["base_thickness_m"] = num("base_thickness_m", 0.50),
                ["toe_m"] = num("toe_m", 0.70),
                ["heel_m"] = num("heel_m", 1.65),
                ["concrete_unit_weight"] = num("concrete_unit_weight", 24.5),
                ["batter_front"] = flag("batter_front"),
                ["surcharge_vertical"] = flag("surcharge_vertical"),
            };
            // 鋼筋配筋
            if (opt("fc_kgf_cm2") is double fc) section["fc_kgf_cm2"] = fc;
            // Concrete and steel strengths are written only when the form supplies them. When they
            // are absent, the keys are omitted rather than defaulted.
            if (opt("fy_kgf_cm2") is double fy) section["fy_kgf_cm2"] = fy;
            // The stem, toe and heel each pair a bar-size choice with a spacing field, so one loop
            // handles all three.
            foreach (var (barKey, spacingKey) in new[]
            {
                ("stem_bar", "stem_spacing_cm"), ("toe_bar", "toe_spacing_cm"), ("heel_bar", "heel_spacing_cm"),
            })
            {
                // The choice "auto" or an empty string leaves the bar key out of the section.
                var bar = ch(barKey, "auto");
                if (bar != "auto" && bar.Length > 0) section[barKey] = bar;
                // A spacing is written only when it is positive; zero or a negative value counts
                // as not entered.
                if (opt(spacingKey) is double sp && sp > 0) section[spacingKey] = sp;
            }
        }

        // Any bearing choice other than "allowable" or "ultimate" falls through to the Meyerhof
        // form. The soil fields for that form are read from keys prefixed "b_" so they stay
        // separate from the backfill fields.
        var bearing = ch("bearing", "meyerhof");
        System.Text.Json.Nodes.JsonObject bearingNode = bearing switch
        {
            "allowable" => new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "allowable",
                ["qa_kpa"] = num("qa_kpa", 200.0),
            },
            "ultimate" => new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "ultimate",
                ["qu_kpa"] = num("qu_kpa", 600.0),
            },
            _ => new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "meyerhof",
                ["soil"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["c_kpa"] = num("b_c_kpa", 0.0),
                    ["phi_deg"] = num("b_phi_deg", 32.0),
                    ["gamma"] = num("b_gamma", 19.0),
                    ["embed_depth_m"] = num("b_embed_m", 0.8),
                    ["gamma_above"] = num("b_gamma_above", 18.0),
                },
            },
        };

        // Only "coulomb" adds a wall friction angle; the Rankine object carries just the method
        // name.
        var pressure = ch("pressure", "rankine") == "coulomb"
            ? new System.Text.Json.Nodes.JsonObject
            {
                ["method"] = "coulomb",
                ["wall_friction_deg"] = num("wall_friction_deg", 15.0),
            }
            : new System.Text.Json.Nodes.JsonObject { ["method"] = "rankine" };

        // The foundation value is normalised, so anything other than "rock" is written as "soil".
        var wallObj = new System.Text.Json.Nodes.JsonObject
        {
            ["name"] = name,
            ["section"] = section,
            ["backfill"] = new System.Text.Json.Nodes.JsonObject
            {
                ["gamma"] = num("backfill_gamma", 18.5),
                ["phi_deg"] = num("backfill_phi", 32.0),
                ["slope_deg"] = num("backfill_slope", 0.0),
            },
            ["pressure"] = pressure,
            ["surcharge_kpa"] = num("surcharge_kpa", 10.0),
            ["base_friction"] = num("base_friction", 0.55),
            ["base_adhesion_kpa"] = num("base_adhesion_kpa", 0.0),
            ["bearing"] = bearingNode,
            ["foundation"] = ch("foundation", "soil") == "rock" ? "rock" : "soil",
        };
        // Water height is optional and written only when it is positive.
        if (opt("water_height_m") is double wh && wh > 0) wallObj["water_height_m"] = wh;
        var passiveDepth = num("passive_depth_m", 0.0);
        // A passive block is emitted only when a positive passive depth is entered. Its unit
        // weight, friction angle and reduction factor are ignored otherwise.
        if (passiveDepth > 0)
        {
            wallObj["passive"] = new System.Text.Json.Nodes.JsonObject
            {
                ["depth_m"] = passiveDepth,
                ["gamma"] = num("passive_gamma", 18.5),
                ["phi_deg"] = num("passive_phi", 30.0),
                ["reduction"] = num("passive_reduction", 0.5),
            };
        }
        var seismicKh = num("seismic_kh", 0.0);
        // Seismic loading is enabled by a positive horizontal coefficient. The increment height
        // ratio is fixed at 0.6 and is not read from the form.
        if (seismicKh > 0)
        {
            wallObj["seismic"] = new System.Text.Json.Nodes.JsonObject
            {
                ["kh"] = seismicKh,
                ["kv"] = num("seismic_kv", 0.0),
                ["increment_height_ratio"] = 0.6,
            };
        }
        // 齒式基礎：填寫齒深>0 即啟用
        if (opt("key_depth_m") is double kd && kd > 0)
        {
            // When the key is enabled, the width falls back to 0.4 m if it is not entered. The key
            // position is written only when it is given.
            wallObj["key_depth_m"] = kd;
            wallObj["key_width_m"] = opt("key_width_m") ?? 0.4;
            if (opt("key_x_m") is double kx) wallObj["key_x_m"] = kx;
            // Sliding mode is normalised to "base_friction" or "segmented".
            wallObj["key_sliding"] = ch("key_sliding", "segmented") == "base_friction" ? "base_friction" : "segmented";
        }
        return wallObj;
    }

    /// <summary>將深度表單欄位轉為明溝計畫項目 JSON；推估之襯砌與溝深列為佔位提醒。</summary>
    private static System.Text.Json.Nodes.JsonObject BuildDitchElementJson(string toolName,
        string name, string elemPath,
        Func<string, double, double> num, Func<string, double?> opt, Func<string, string, string> ch, Func<string, bool> flag,
        Func<string, double?> outVal, List<PlaceholderMark> placeholders)
    {
        // The shape choice "circle" maps to circular, "rectangle" to rectangular and any other
        // value to trapezoidal. In every case the governing size is rounded to 4 decimals.
        var shape = ch("shape", "rectangle");
        System.Text.Json.Nodes.JsonObject section = shape switch
        {
            "circle" => new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "circular",
                // 設計模式（manning_size）的尺寸為計算結果，優先讀輸出；其餘優先讀表單
                ["diameter"] = Math.Round(toolName == "manning_size"
                    ? outVal("d") ?? opt("d") ?? 0.6
                    : opt("d") ?? outVal("d") ?? 0.6, 4),
            },
            "rectangle" => new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "rectangular",
                ["width"] = Math.Round(toolName == "manning_size"
                    ? outVal("b") ?? opt("b") ?? 0.6
                    : opt("b") ?? outVal("b") ?? 0.6, 4),
            },
            _ => new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "trapezoidal",
                ["bottom_width"] = Math.Round(toolName == "manning_size"
                    ? outVal("b") ?? opt("b") ?? 0.6
                    : opt("b") ?? outVal("b") ?? 0.6, 4),
                ["side_slope_left"] = num("z", 0.5),
                ["side_slope_right"] = num("z", 0.5),
            },
        };
        // 流量計算模式（manning_flow）取計算流量；其餘取表單設計流量
        double yDesign = toolName == "manning_flow"
            ? outVal("q") ?? 0.5
            : num("q", 0.5);
        // A lining choice is honoured only for the manning_depth tool. Every other tool passes
        // "none", and the out flag tells the caller whether an assumed lining must be flagged.
        var lining = BuildLiningJson(toolName == "manning_depth" ? ch("lining", "none") : "none", out var liningPlaceholder);
        if (liningPlaceholder)
        {
            // The placeholder path points at the lining type inside this element. The marked value
            // is "concrete", with the message given to PT in Chinese, English and Japanese.
            placeholders.Add(new PlaceholderMark(elemPath + ".lining.type", "concrete",
                PT("工具未指定標準溝體襯砌材質，預設帶入混凝土襯砌供第 85 條流速檢核，請依實際設計核實",
                   "The tool does not specify a standard channel lining, so a concrete lining is used for the Art. 85 velocity check; verify it against the actual design",
                   "ツールで標準的な水路の覆工材料が指定されていないため、第85条の流速照査にコンクリート覆工を既定とした。実際の設計により確認すること")));
        }
        // Perennial flow can be true only for the manning_depth tool. For other tools, the flag
        // field is not read.
        var ditchObj = new System.Text.Json.Nodes.JsonObject
        {
            ["name"] = name,
            ["section"] = section,
            ["n"] = num("n", 0.015),
            ["slope"] = num("s", 0.01),
            ["design_q_cms"] = Math.Round(yDesign, 5),
            ["lining"] = lining,
            ["perennial"] = toolName == "manning_depth" && flag("perennial"),
        };
        // Circular sections get no ditch depth. A depth is derived only for the open rectangular
        // and trapezoidal shapes.
        if (shape != "circle")
        {
            // 由水深加計出水高推估溝深，取至小數點後二位
            var design = toolName == "manning_flow" ? opt("y") ?? 0.4 : outVal("yn") ?? opt("y") ?? 0.4;
            // The depth is the larger of 1.35 times the flow depth rounded up to a 0.05 m step and
            // the flow depth plus 0.2 m. For example, a depth of 0.4 gives 0.54, which rounds up
            // to 0.55; against 0.6 from the freeboard rule, the result is 0.60.
            const double freeboard = 0.2;
            const double step = 0.05;
            var required = design * 1.35;
            var depth = Math.Round(Math.Max(Math.Ceiling(required / step) * step, design + freeboard), 2);
            ditchObj["ditch_depth_m"] = depth;
            // The estimated depth is always flagged, using invariant culture so that the decimal
            // point does not depend on the machine locale.
            placeholders.Add(new PlaceholderMark(elemPath + ".ditch_depth_m", depth.ToString("0.00", CultureInfo.InvariantCulture),
                PT($"由計算水深 {design:0.000} m 自動加計出水高推估之溝深，請依水土保持技術規範第 85～87 條核實",
                   $"Ditch depth estimated from the computed flow depth {design:0.000} m plus freeboard; verify it under Arts. 85-87 of the Soil and Water Conservation Technical Regulations",
                   $"計算水深 {design:0.000} m に余裕高を加えて推定した水路深さ。水土保持技術規範第85～87条により確認すること")));
        }
        return ditchObj;
    }

    /// <summary>陡坡溝項目：依表單合成矩形或梯形斷面，
    /// 溝深依緩坡段水深自動推估並列佔位提醒。</summary>
    private static System.Text.Json.Nodes.JsonObject BuildSteepDitchElementJson(string name, string elemPath,
        Func<string, double, double> num, Func<string, double?> opt, Func<string, string, string> ch, Func<string, bool> flag,
        Func<string, double?> outVal, List<PlaceholderMark> placeholders)
    {
        // Unlike the ordinary ditch, any shape other than "rectangle" is treated as trapezoidal
        // here. Both side slopes come from the single "z" field.
        var shape = ch("shape", "rectangle");
        var bottom = num("b", 0.8);
        System.Text.Json.Nodes.JsonObject section = shape != "rectangle"
            ? new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "trapezoidal",
                ["bottom_width"] = bottom,
                ["side_slope_left"] = num("z", 0.5),
                ["side_slope_right"] = num("z", 0.5),
            }
            : new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "rectangular",
                ["width"] = bottom,
            };
        // The flow depth comes only from the tool output "depth" and falls back to 0.30 m.
        var y1 = outVal("depth") ?? 0.30;
        const double steepFreeboard = 0.25; // 陡坡水路出水高
        // The same rule as the ordinary ditch applies, but with a 0.25 m freeboard. With y1 =
        // 0.30: 0.405 / 0.05 = 8.1, which rounds up to 9 steps, or 0.45; against 0.55 from the
        // freeboard, the result is 0.55.
        var depth = Math.Round(Math.Max(y1 + steepFreeboard, Math.Ceiling(y1 * 1.35 / 0.05) * 0.05), 2);
        // Lining defaults to "concrete". A placeholder is added only when the lining builder
        // reports that it substituted the lining.
        var lining = BuildLiningJson(ch("lining", "concrete"), out var placeholder);
        if (placeholder) placeholders.Add(new PlaceholderMark(elemPath + ".lining.type", "concrete",
            PT("原工具採自訂容許流速，轉為專案排水溝時合成混凝土襯砌，請依實際設計材質核實",
               "The tool used a custom permissible velocity, so the project ditch was given a concrete lining; verify it against the actual design material",
               "元のツールは任意の許容流速を用いていたため、プロジェクトの排水路への変換時にコンクリート覆工とした。実際の設計材料により確認すること")));
        // The synthesised depth is always flagged, because it is never entered directly.
        placeholders.Add(new PlaceholderMark(elemPath + ".ditch_depth_m", depth.ToString("0.00", CultureInfo.InvariantCulture),
            PT($"由緩坡段水深 {y1:0.000} m 推估之合成溝深，請依水土保持技術規範第 86 條確認出水高",
               $"Synthesised ditch depth estimated from the mild-slope reach flow depth {y1:0.000} m; confirm the freeboard under Art. 86 of the Soil and Water Conservation Technical Regulations",
               $"緩勾配区間の水深 {y1:0.000} m から推定した合成水路深さ。余裕高は水土保持技術規範第86条により確認すること")));
        // The slope key here is "s0" with a steep default of 0.20. The drop spacing defaults to 10
        // m.
        var ditchObj = new System.Text.Json.Nodes.JsonObject
        {
            ["name"] = name,
            ["section"] = section,
            ["n"] = num("n", 0.015),
            ["slope"] = num("s0", 0.20),
            ["design_q_cms"] = num("q", 1.0),
            ["ditch_depth_m"] = depth,
            ["drop_spacing_m"] = num("spacing", 10.0),
            ["perennial"] = flag("perennial"),
            ["lining"] = lining,
        };
        // Length is written only when it is positive.
        if (opt("length") is double dl && dl > 0) ditchObj["length_m"] = dl;
        return ditchObj;
    }

    /// <summary>將深度表單欄位轉為箱涵/管涵項目 JSON。進水形式預設：
    /// 圓管 1-1、箱涵 8-2。</summary>
    private static System.Text.Json.Nodes.JsonObject BuildCulvertElementJson(string name,
        Func<string, double, double> num, Func<string, double?> opt, Func<string, string, string> ch)
    {
        // Only "circle" gives a circular barrel; every other shape is a box barrel with its own
        // inlet choice field.
        var shape = ch("shape", "box");
        System.Text.Json.Nodes.JsonObject barrel;
        string inletCode;
        if (shape == "circle")
        {
            barrel = new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "circular",
                ["diameter_m"] = num("d", 1.20),
            };
            inletCode = ch("inlet_c", "1-1");
        }
        else
        {
            barrel = new System.Text.Json.Nodes.JsonObject
            {
                ["shape"] = "box",
                ["span_m"] = num("b", 2.0),
                ["rise_m"] = num("h", 1.8),
            };
            inletCode = ch("inlet_b", "8-2");
        }
        // An inlet code is split at the first dash into a chart number and a scale. For "8-2" the
        // chart is 8 and the scale is "2". For "5" the scale defaults to "1".
        var parts = inletCode.Split('-', 2);
        // If the part before the dash is not an integer, the chart falls back to 1 for a circular
        // barrel or 8 for a box.
        var chart = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)
            ? c : (shape == "circle" ? 1 : 8);
        var scale = parts.Length > 1 ? parts[1] : "1";
        // The barrel count is fixed at 1. Any method other than "hds5" is written as
        // hy8_polynomial.
        var obj = new System.Text.Json.Nodes.JsonObject
        {
            ["name"] = name,
            ["barrel"] = barrel,
            ["barrels"] = 1,
            ["inlet"] = new System.Text.Json.Nodes.JsonObject
            {
                ["chart"] = chart,
                ["scale"] = scale,
            },
            ["method"] = ch("method", "hy8_polynomial") == "hds5" ? "hds5" : "hy8_polynomial",
            ["n"] = num("n", 0.013),
            ["length_m"] = num("l", 20.0),
            ["inlet_invert_elev"] = num("eli", 100.0),
            ["outlet_invert_elev"] = num("elo", 99.6),
            ["design_q_cms"] = num("q", 6.0),
            ["tailwater_depth_m"] = num("tw", 1.0),
        };
        // The allowable headwater elevation is optional and omitted when it is not entered.
        if (opt("hw_allow") is double aw) obj["allowable_hw_elev"] = aw;
        return obj;
    }

    /// <summary>將深度表單欄位轉為防砂壩（溢洪口）項目 JSON；淤砂範圍平均溪寬工具無欄位，
    /// 採溢洪口水面寬 1.5 倍供淤砂量計算並列為佔位提醒。</summary>
    private static System.Text.Json.Nodes.JsonObject BuildCheckDamElementJson(string name, string elemPath,
        Func<string, double, double> num, Func<string, bool> flag, Func<string, double?> outVal,
        List<PlaceholderMark> placeholders)
    {
        var he = num("he", 6.0);
        // Dam height is kept at least 1 m above the effective height. With he = 6 the floor is 7,
        // so the 7.5 default holds; with he = 7 the result becomes 8.
        var damH = Math.Max(he + 1.0, num("dam_h", 7.5));
        var bo = num("bo", 10.0);
        var z = num("z", 0.5);
        // The spillway flow depth comes from the tool output "h", with a default of 1.0 m.
        var hw = outVal("h") ?? 1.0;
        // This is the spillway top width bo + 2·z·hw, floored at 3 m, times 1.5, rounded to one
        // decimal. With the defaults, 10 + 2 × 0.5 × 1.0 = 11, so the width is 16.5.
        var avgWidth = Math.Round(Math.Max(3.0, bo + 2.0 * z * hw) * 1.5, 1); // 1.5 倍水面寬
        // The estimated width is always flagged, with one decimal in invariant culture to match
        // the stored value.
        placeholders.Add(new PlaceholderMark(elemPath + ".avg_width_m", avgWidth.ToString("0.0", CultureInfo.InvariantCulture),
            PT("溢洪口工具未輸入淤砂範圍平均溪寬，以溢洪口水面寬 1.5 倍推估供淤砂量計算，請依實測溪床斷面修改",
               "The spillway tool has no mean stream width over the deposition reach, so 1.5 times the spillway water-surface width is used for the deposition volume; revise it from the surveyed stream-bed section",
               "放水路ツールに堆砂範囲の平均渓床幅の入力がないため、放水路水面幅の 1.5 倍で堆砂量を推定した。実測の渓床断面により修正すること")));
        // Deposit slope ratio 0.6 and with_pool true are fixed here rather than read from the
        // form.
        var obj = new System.Text.Json.Nodes.JsonObject
        {
            ["name"] = name,
            ["peak_q_cms"] = num("qp", 35.0),
            ["flow_allowance"] = num("alpha", 0.10),
            ["spillway_bottom_m"] = bo,
            ["spillway_side_slope"] = z,
            ["rock_foundation"] = flag("rock"),
            ["bed_slope"] = num("so", 0.08),
            ["deposit_slope_ratio"] = 0.6,
            ["effective_height_m"] = he,
            ["dam_height_m"] = damH,
            ["with_pool"] = true,
            ["avg_width_m"] = avgWidth,
        };
        return obj;
    }
}
