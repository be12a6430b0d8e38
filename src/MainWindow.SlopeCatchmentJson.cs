/*
 * Turns quick-tool inputs into workflow JSON: a rain-driven Bishop slope-stability element, a
 * catchment-analysis element, and a list of set/append operations that add an outlet to an outflow
 * pond. Each builder reads its inputs through callbacks: num gives a number with a default, ch
 * gives a choice string with a default, and opt or outVal give optional values. The builders then
 * clamp or floor those inputs to fixed ranges. Where a value is synthesised rather than entered,
 * the builder adds a PlaceholderMark to the caller's list, holding the value's JSON path, its
 * formatted text and a three-language note from PT. AppendOrificeOutletOps inspects the existing
 * workflow through NodeAt and queues any missing sections before its append, so the ops must be
 * applied in list order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace HydroStudio
{
    public partial class MainWindow
    {
        // ==============================================================
        // Workflow "create element" JSON builders.
        // ==============================================================

        // 無限邊坡入滲參數 → 降雨–邊坡安定（Bishop）元件 JSON.
        // 入滲工具僅輸入飽和單位重，幾何以代表坡高 8 m 與坡角合成，並標為佔位值。
        private static JsonObject BuildRainFsSlopeElementJson(string name, string elemPath,
            Func<string, double, double> num, Func<string, string, string> ch,
            System.Collections.Generic.List<PlaceholderMark> placeholders)
        {
            const double slopeHeight = 8.0;
            // Slope angle in degrees is kept between 5 and 78, with 33.7° as the default.
            double beta = Math.Clamp(num("beta", 33.7), 5.0, 78.0);
            // L is the horizontal run per metre of height, cot(beta), clamped to 0.2–10 and
            // rounded to 4 places. For example, 33.7° gives about 1.5; 5° would give 11.4, which
            // is clamped to 10.
            double L = Math.Round(Math.Clamp(1.0 / Math.Tan(beta * Math.PI / 180.0), 0.2, 10.0), 4);
            double h = slopeHeight;
            double toeX = 0.0;
            // The ground profile has a flat stretch of 2h before the slope, a rise of h over L·h,
            // and another flat 2h on top. With h = 8 and L ≈ 1.5, the x points are 0, 16, 28.0 and
            // 44.0.
            double crestX = 2 * h;
            double topX = Math.Round(2 * h + L * h, 2);
            double footX = Math.Round(topX + 2 * h, 2);
            double gamma = num("gamma_sat", 20.0);
            // The unsaturated unit weight is gamma_sat minus 1.5 but never below 16. So 20 gives
            // 18.5 and 17 gives 16.
            double gammaUnsat = Math.Round(Math.Max(16.0, gamma - 1.5), 2);
            // The mark's path points at the gamma of layer 0, which is the only layer in the
            // returned model.
            placeholders.Add(new PlaceholderMark(elemPath + ".model.layers.0.soil.gamma",
                gammaUnsat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                PT(
                    $"無限邊坡入滲工具僅輸入 γsat，帶入時合成代表坡高 {slopeHeight:0.0} m（坡角 {beta:0.0}°）與未飽和單位重 γ，請替換為實測剖面與土試參數",
                    $"The infinite-slope infiltration tool takes only γsat, so a representative slope height of {slopeHeight:0.0} m at a slope angle of {beta:0.0}° and an unsaturated unit weight γ were synthesised; replace them with the surveyed section and soil test parameters",
                    $"無限斜面浸透ツールは γsat のみを入力するため、取込み時に代表法高 {slopeHeight:0.0} m（傾斜角 {beta:0.0}°）と不飽和単位体積重量 γ を合成した。実測断面と土質試験値に置き換えること")));
            string tex = ch("texture", "sandy_loam");
            // Storm duration has a floor of 0.2 h, and the time step dt has a floor of 0.05 h.
            double dur = Math.Max(0.2, num("dur", 12.0));
            double dt = Math.Max(0.05, num("dt", 0.5));
            string pattern = ch("pattern", "constant");
            // Any model choice other than "lumb" falls back to green_ampt. Likewise, any pore
            // choice other than "no_pore_pressure" becomes parallel_seepage.
            var inf = new JsonObject
            {
                ["model"] = ch("model", "green_ampt") == "lumb" ? "lumb" : "green_ampt",
                ["initial_saturation"] = Math.Clamp(num("se", 0.4), 0.0, 0.99),
                ["history_dt_h"] = dt,
                ["wetted_pore"] = ch("pore", "parallel_seepage") == "no_pore_pressure"
                    ? "no_pore_pressure" : "parallel_seepage",
                ["raise_water_table"] = false,
            };
            // A custom texture writes explicit ks, suction and porosity values, each bounded. Any
            // other texture sends only its name.
            if (tex == "custom")
            {
                inf["ks_mm_h"] = Math.Max(0.01, num("ks", 10.0));
                inf["suction_mm"] = Math.Max(1.0, num("psi", 110.0));
                inf["effective_porosity"] = Math.Clamp(num("ne", 0.41), 0.05, 0.7);
            }
            else
            {
                inf["texture"] = tex;
            }

            // Rain takes one of three forms: a constant intensity, an IDF design storm, or a
            // stepped hyetograph for every other pattern value.
            if (pattern == "constant")
            {
                inf["intensity_mm_h"] = Math.Max(0.1, num("i", 40.0));
                inf["duration_h"] = dur;
            }
            else if (pattern == "idf")
            {
                int rp = Math.Max(2, (int)Math.Round(num("rp", 25.0)));
                // The step is converted to whole-ish minutes with a floor of 1 min, so dt 0.5 h
                // gives 30 min.
                double dtMin = Math.Max(1, Math.Round(dt * 60.0, 2));
                // The written duration is recomputed from the rounded step count, so it is always
                // a whole number of steps. Dur 12 h at 30 min gives 24 steps and 12 h; dur 1.1 h
                // gives round(2.2) = 2 steps and 1.0 h.
                int steps = Math.Max(1, (int)Math.Round(dur * 60.0 / dtMin));
                inf["design_storm"] = new JsonObject
                {
                    ["return_period"] = rp,
                    ["duration_h"] = Math.Round(steps * dtMin / 60.0, 4),
                    ["dt_min"] = dtMin,
                    ["peak_position"] = 0.5,
                };
            }
            else
            {
                double i = Math.Max(0.1, num("i", 40.0));
                // The small epsilon stops an exact multiple from gaining an extra step through
                // floating-point error. For example, 12 / 0.5 gives 24 steps, not 25.
                int steps = Math.Max(1, (int)Math.Ceiling(dur / dt - 1e-9));
                var arr = new JsonArray();
                for (int k = 0; k < steps; k++)
                {
                    // The last step is shortened to the time remaining. Dur 1.2 h with dt 0.5
                    // gives step lengths 0.5, 0.5 and 0.2.
                    double dk = Math.Round(Math.Min(dt, dur - k * dt), 4);
                    // Each step is classed by its midpoint against half the duration. "front" uses
                    // 1.5× intensity in the first half and 0.5× in the second, "rear" does the
                    // reverse, and any other pattern stays at 1×.
                    double midpoint = k * dt + dk / 2.0;
                    double factor = pattern switch
                    {
                        "front" => midpoint < dur / 2.0 ? 1.5 : 0.5,
                        "rear" => midpoint < dur / 2.0 ? 0.5 : 1.5,
                        _ => 1.0,
                    };
                    // Each entry is a [step length in h, intensity] pair, with the intensity
                    // rounded to 3 places.
                    arr.Add(new JsonArray { dk, Math.Round(i * factor, 3) });
                }
                inf["rain_steps"] = arr;
            }

            // The search grid is derived from h. With h = 8, centre x runs from 12.0 to 32.0 and
            // centre z from 9.6 to 24.0, and tangent radii run from −4.8 to 5.6, all on 13×13×7
            // points.
            return new JsonObject
            {
                ["name"] = name,
                ["stage"] = ch("stage", "permanent") == "temporary" ? "temporary" : "permanent",
                ["case"] = "storm",
                ["method"] = "bishop",
                ["n_slices"] = 30,
                ["model"] = new JsonObject
                {
                    ["ground"] = new JsonArray {
                        new JsonArray { toeX, 0.0 },
                        new JsonArray { crestX, 0.0 },
                        new JsonArray { topX, h },
                        new JsonArray { footX, h },
                    },
                    ["layers"] = new JsonArray {
                        new JsonObject { ["soil"] = new JsonObject {
                            ["name"] = PT("表層風化土", "Weathered surface soil", "表層風化土"),
                            ["gamma"] = gammaUnsat,
                            ["gamma_sat"] = gamma,
                            ["c"] = num("c", 8.0),
                            ["phi_deg"] = num("phi", 30.0),
                        } },
                    },
                    ["kh"] = 0.0,
                },
                // Search clusters must lie inside the ground extent.
                ["search"] = new JsonObject {
                    ["xc_min"] = Math.Round(crestX - 0.5 * h, 1),
                    ["xc_max"] = Math.Round(topX + 0.5 * h, 1),
                    ["nx"] = 13,
                    ["zc_min"] = Math.Round(1.2 * h, 1),
                    ["zc_max"] = Math.Round(3.0 * h, 1),
                    ["nz"] = 13,
                    ["radius"] = new JsonObject {
                        ["type"] = "tangent",
                        ["z_min"] = Math.Round(-0.6 * h, 1),
                        ["z_max"] = Math.Round(0.7 * h, 1),
                        ["n"] = 7,
                    },
                    ["min_depth_m"] = 0.5,
                },
                ["infiltration"] = inf,
            };
        }
        // 集流時間 → 等效 manning 渠流段：長度 = Tc·60 m、流速 1 m/s，
        // 使流下時間等於 Tc（最小 5 min）。
        private static JsonObject BuildSwcTcJson(double tcMinutes)
        {
            // Times below 5 min are raised to 5.
            double tc = Math.Max(5.0, tcMinutes);
            // Overland length is zero, so the single 1 m/s reach of tc·60 m carries the whole
            // time. For example, 15 min gives a 900 m reach.
            return new JsonObject
            {
                ["overland_length_m"] = 0.0,
                ["overland_velocity_mps"] = 0.3,
                ["context"] = "catchment",
                ["travel"] = new JsonObject
                {
                    ["method"] = "manning",
                    ["segments"] = new JsonArray {
                        new JsonObject { ["length_m"] = Math.Round(tc * 60.0, 2), ["velocity_mps"] = 1.0 },
                    },
                },
            };
        }
        // 集流區分析速算 → catchment_analysis 元件。
        private static JsonObject BuildCatchmentElementJson(string name, string elemPath,
            Func<string, double, double> num, Func<string, double?> opt,
            Func<string, string, string> ch,
            System.Collections.Generic.List<PlaceholderMark> placeholders)
        {
            // Both times of concentration are floored at 5 min, matching the floor in
            // BuildSwcTcJson.
            double tcPre = Math.Max(5.0, num("tc_pre", 15.0));
            double tcPost = Math.Max(5.0, num("tc_post", 10.0));
            // "rational" selects rational_triangle; any other base choice gives scs_triangle.
            string method = ch("base", "scs") == "rational" ? "rational_triangle" : "scs_triangle";
            // The path and the value reproduce the segment that BuildSwcTcJson writes, formatted
            // with "0.##". For example, 15 min gives "900".
            placeholders.Add(new PlaceholderMark(
                elemPath + ".tc_pre.travel.segments.0.length_m",
                (Math.Round(tcPre * 60.0, 2)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                PT($"速算工具直接輸入開發前集流時間 {tcPre:0.0} min，合成等效渠流段，簽證前請依第 19 條拆分漫地流與排水路長度",
                   $"The quick tool takes the pre-development time of concentration {tcPre:0.0} min directly, so an equivalent channel-flow reach was synthesised; split it into overland flow and drainage-path lengths per Art. 19 before sign-off",
                   $"簡易計算ツールは開発前の到達時間 {tcPre:0.0} min を直接入力するため、等価な水路流下区間を合成した。署名前に第19条により表面流と排水路の長さに分けること")));
            placeholders.Add(new PlaceholderMark(
                elemPath + ".tc_post.travel.segments.0.length_m",
                (Math.Round(tcPost * 60.0, 2)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                PT($"速算工具直接輸入開發後集流時間 {tcPost:0.0} min，合成等效渠流段，簽證前請依實際設計水路長度與流速拆分",
                   $"The quick tool takes the post-development time of concentration {tcPost:0.0} min directly, so an equivalent channel-flow reach was synthesised; split it by the actual design channel lengths and velocities before sign-off",
                   $"簡易計算ツールは開発後の到達時間 {tcPost:0.0} min を直接入力するため、等価な水路流下区間を合成した。署名前に実際の設計水路の長さと流速により分けること")));
            // Both return periods are rounded to integers and are at least 2.
            var el = new JsonObject
            {
                ["name"] = name,
                ["area_ha"] = num("area", 2.0),
                ["c_pre"] = num("c_pre", 0.6),
                ["c_post"] = num("c_post", 0.9),
                ["tc_pre"] = BuildSwcTcJson(tcPre),
                ["tc_post"] = BuildSwcTcJson(tcPost),
                ["detention"] = new JsonObject
                {
                    ["base_time"] = new JsonObject { ["method"] = method },
                    ["inflow_return_period"] = Math.Max(2, (int)Math.Round(num("t_in", 50.0))),
                    ["outflow_return_period"] = Math.Max(2, (int)Math.Round(num("t_out", 25.0))),
                    ["temporary"] = false,
                },
            };
            // The provided pond volume is written only when the user gave a positive value. A
            // null, zero or negative value leaves the key out.
            double? userPond = opt("pond_m3");
            if (userPond is > 0) ((JsonObject)el["detention"])["provided_permanent_m3"] = userPond.Value;
            return el;
        }

        // 出流管制出水工反算速算 → [outflow] 區段操作：必要時補齊區段與滯洪池，
        // 每次呼叫附加一個出水工。
        private static void AppendOrificeOutletOps(JsonNode wJson, string elemName, string elemPath,
            Func<string, double, double> num, Func<string, string, string> ch, Func<string, double?> outVal,
            System.Collections.Generic.List<JsonObject> ops,
            System.Collections.Generic.List<PlaceholderMark> placeholders)
        {
            // Maximum head has a floor of 0.3 m, with 1.5 m as the default.
            double headMax = Math.Max(0.3, num("h", 1.5));
            double baseElev = 20.0;
            // The pond bottom comes from the existing workflow when it holds a number there;
            // otherwise 20.0 is used.
            if (NodeAt(wJson, "outflow.pond.bottom_elev") is JsonValue v && v.TryGetValue<double>(out double d)) baseElev = d;

            // If the outflow section is missing, it is set with a 2 ha area, three Horner rows and
            // pre/post CN values with overland tc. Its mark uses an absolute path, not elemPath.
            if (NodeAt(wJson, "outflow") is null)
            {
                ops.Add(new JsonObject
                {
                    ["op"] = "set",
                    ["path"] = "outflow",
                    ["value"] = new JsonObject
                    {
                        ["area_ha"] = 2.0,
                        ["horner"] = new JsonArray {
                            new JsonObject { ["return_period"] = 2, ["a"] = 1250.0, ["b"] = 15.0, ["c"] = 0.68 },
                            new JsonObject { ["return_period"] = 5, ["a"] = 1550.0, ["b"] = 18.0, ["c"] = 0.67 },
                            new JsonObject { ["return_period"] = 10, ["a"] = 1780.0, ["b"] = 20.0, ["c"] = 0.66 },
                        },
                        ["pre"] = new JsonObject { ["cn"] = 70.0, ["tc"] = new JsonObject {
                            ["inflow"] = new JsonObject { ["type"] = "overland", ["length_m"] = 60.0, ["slope_pct"] = 2.0 } } },
                        ["post"] = new JsonObject { ["cn"] = 88.0, ["tc"] = new JsonObject {
                            ["inflow"] = new JsonObject { ["type"] = "overland", ["length_m"] = 50.0, ["slope_pct"] = 2.0 } } },
                    },
                });
                placeholders.Add(new PlaceholderMark("outflow.area_ha", "2.0",
                    PT("出流管制區段自動補齊之開發面積與示範 Horner 係數佔位值，簽證前請替換為基地實際面積與鄰近測站係數",
                       "Development area and demonstration Horner coefficients filled in for the runoff-control [outflow] section; replace them with the actual site area and the coefficients of a nearby gauge before sign-off",
                       "流出抑制区分に自動で補った開発面積と例示の Horner 係数。署名前に敷地の実面積と近傍観測所の係数に置き換えること")));
            }

            // This checks the original workflow, not the queued ops. So a missing outflow also
            // queues the pond set, and it comes after the section set.
            if (NodeAt(wJson, "outflow.pond") is null)
            {
                // The top elevation adds 0.6 m above the maximum head. For example, 20 + 1.5 + 0.6
                // = 22.1.
                double topElev = Math.Round(baseElev + headMax + 0.6, 2);
                // An empty outlets array is created so that the append op below has a target.
                ops.Add(new JsonObject
                {
                    ["op"] = "set",
                    ["path"] = "outflow.pond",
                    ["value"] = new JsonObject
                    {
                        ["name"] = PT("滯洪池 P1", "Detention pond P1", "調整池 P1"),
                        ["bottom_elev"] = baseElev,
                        ["top_elev"] = topElev,
                        ["initial_depth_m"] = 0.0,
                        ["storage"] = new JsonObject { ["kind"] = "prism", ["length_m"] = 25.0, ["width_m"] = 20.0, ["side_slope"] = 1.0 },
                        ["outlets"] = new JsonArray { },
                    },
                });
                placeholders.Add(new PlaceholderMark("outflow.pond.storage.length_m", "25.0",
                    PT("出水工反算工具未含池體幾何，自動合成 25m×20m 示範梯形滯洪池供水位演算，請依實際設計池體修改",
                       "The outlet sizing tool has no pond geometry, so a 25 m x 20 m demonstration trapezoidal detention pond was synthesised for the stage routing; revise it to the actual pond design",
                       "放流施設逆算ツールに池の形状がないため、水位計算用に 25m×20m の例示台形調整池を合成した。実際の設計の池により修正すること")));
            }

            if (ch("kind", "orifice") == "weir")
            {
                // The weir crest sits half the head above the pond bottom, but at least 0.2 m
                // above it. For example, 20 + 0.75 = 20.75.
                double crestElev = Math.Round(baseElev + Math.Max(0.2, headMax * 0.5), 2);
                placeholders.Add(new PlaceholderMark(elemPath + ".crest_elev", crestElev.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                    PT(
                        "工具僅輸入堰上水頭，帶入時依池底高程合成堰頂高程，請依實際溢流堰設計高程修改",
                        "The tool takes only the head over the weir, so the weir crest elevation was synthesised from the pond bottom elevation; revise it to the actual weir design elevation",
                        "ツールは越流水深のみを入力するため、取込み時に池底標高から堰頂標高を合成した。実際の越流堰の設計標高に修正すること")));
                // The weir length comes from outVal("l") when present, otherwise 1.0 m.
                var weir = new JsonObject
                {
                    ["type"] = "weir",
                    ["name"] = elemName,
                    ["crest_elev"] = crestElev,
                    ["length_m"] = Math.Round(outVal("l") ?? 1.0, 3),
                    ["cw"] = num("cw", 1.84),
                    ["flap_gate"] = true,
                };
                ops.Add(new JsonObject { ["op"] = "append", ["path"] = "outflow.pond.outlets", ["value"] = weir });
                // Returning here means a weir call never adds an orifice as well.
                return;
            }

            // The orifice invert is placed at the pond bottom elevation, which is the same value
            // written below.
            placeholders.Add(new PlaceholderMark(elemPath + ".invert_elev", baseElev.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                PT(
                    "工具僅輸入孔口有效水頭，帶入時預設貼齊池底高程，請依實際放流管底高程核實",
                    "The tool takes only the effective orifice head, so the orifice is placed at the pond bottom elevation by default; verify it against the actual outlet pipe invert",
                    "ツールはオリフィスの有効水頭のみを入力するため、取込み時に池底標高に合わせた。実際の放流管底標高により確認すること")));
            // The diameter comes from outVal("d") or defaults to 0.3 m, and the orifice count is
            // rounded with a minimum of 1.
            var o = new JsonObject
            {
                ["type"] = "orifice",
                ["name"] = elemName,
                ["invert_elev"] = baseElev,
                ["shape"] = "circular",
                ["diameter_m"] = Math.Round(outVal("d") ?? 0.3, 4),
                ["cd"] = num("cd", 0.6),
                ["count"] = Math.Max(1, (int)Math.Round(num("count", 1.0))),
                ["flap_gate"] = true,
            };
            // Each call appends one more outlet, so repeated calls accumulate outlets on the same
            // pond.
            ops.Add(new JsonObject { ["op"] = "append", ["path"] = "outflow.pond.outlets", ["value"] = o });
        }
    }
}
