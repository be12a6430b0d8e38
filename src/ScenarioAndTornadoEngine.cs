/*
 * Turns solver results into comparable scenario snapshots and runs a one-at-a-time sensitivity
 * (tornado) scan on numeric inputs. ExtractSnapshot combines a governing safety factor and
 * utilization from ExtractGoverningSafetyAndUtilization with quantities from
 * ExtractQuantitiesCostAndCarbon, then prices them in three currencies and estimates carbon.
 * GenerateReportComparisonMarkdown lays snapshots side by side against the first one and picks a
 * recommendation. For the scan, DiscoverCandidateParameters or CreateBuiltInModulePreset supplies
 * parameters, and RunTornadoScanAsync re-evaluates each selected one at 80, 90, 110 and 120
 * percent of its base value and ranks them by output swing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace HydroStudio;

/// <summary>三方案並排分析與龍捲風敏感度掃描引擎。</summary>
public static class ScenarioAndTornadoEngine
{
    /// <summary>
    /// Fixed exchange rates: TWD amounts are divided by TwdPerUsd to get USD and multiplied by
    /// JpyPerTwd to get JPY.
    /// </summary>
    public const double TwdPerUsd = 32.0;
    public const double JpyPerTwd = 4.75;

    /// <summary>擷取釘選方案數值快照。</summary>
    public static PinnedScenarioSnapshot ExtractSnapshot(string slotLabel, string customName, JsonElement? results, IReadOnlyList<CheckRow> checks, JsonNode? workingJson)
    {
        // A null list is treated as empty, so both verdict counts become zero and the governing
        // lookup falls back to results or defaults.
        checks ??= Array.Empty<CheckRow>();
        int okC = checks.Count(c => c.Verdict == "OK");
        int ngC = checks.Count(c => c.Verdict == "NG");

        // The governing metric comes from solver results when they hold a recognised block,
        // otherwise from the worst check row, otherwise from fixed defaults.
        var (govM, govFs, utilR) = ExtractGoverningSafetyAndUtilization(results, checks);
        var (concM3, rebarT, earthM3, extCost, extCarbon) = ExtractQuantitiesCostAndCarbon(results, workingJson);

        // Unit rates in TWD per m³ of concrete, per tonne of rebar and per m³ of earthwork.
        // Example: 10 m³, 1 t and 100 m³ give 48000 + 34500 + 42000 = 124500.
        double rawCost = concM3 * 4800.0 + rebarT * 34500.0 + earthM3 * 420.0;
        // A total cost from the results is used only when it is positive; otherwise the raw sum is
        // raised by 18 percent, so 124500 becomes 146910.
        double cost = extCost is double ec && ec > 0 ? ec : Math.Round(rawCost * 1.18, 0);
        // Math.Round uses banker's rounding at .5. Example: 146910 / 32 = 4590.94, giving US$
        // 4591; 146910 × 4.75 = 697822.5, which rounds to the even 697822.
        double costUsd = Math.Round(cost / TwdPerUsd, 0);
        double costJpy = Math.Round(cost * JpyPerTwd, 0);

        // Emission factors per unit of each quantity, raised by 8 percent. Example: (10 × 0.285 +
        // 1 × 1.82 + 100 × 0.0085) × 1.08 = 5.52 × 1.08 = 5.9616, stored as 5.96.
        double rawCarbon = (concM3 * 0.285 + rebarT * 1.82 + earthM3 * 0.0085) * 1.08;
        double carbon = extCarbon is double eCarb && eCarb > 0 ? eCarb : Math.Round(rawCarbon, 2);

        // A blank custom name falls back to the slot label; quantities are rounded to 2, 3 and 1
        // decimals, while cost and carbon were rounded above.
        return new PinnedScenarioSnapshot(
            slotLabel, string.IsNullOrWhiteSpace(customName) ? slotLabel : customName.Trim(), DateTime.Now,
            govM, govFs, utilR, okC, ngC,
            Math.Round(concM3, 2), Math.Round(rebarT, 3), Math.Round(earthM3, 1),
            cost, costUsd, costJpy, carbon
        );
    }

    /// <summary>抽取控制安全係數與利用率。</summary>
    public static (string Metric, double FsReq, double Util) ExtractGoverningSafetyAndUtilization(JsonElement? results, IReadOnlyList<CheckRow> checks)
    {
        // Results are searched in a fixed order: top-level governing_fs, then the swc block
        // (slopes, first wall, first check dam), then outflow. The first match returns, so later
        // blocks are ignored once one hits.
        if (results is { ValueKind: JsonValueKind.Object } res)
        {
            if (TryDouble(res, "governing_fs", out double gFs) && gFs > 0)
            {
                // Without a positive max_utilization, utilization is estimated as 1.5 / FS.
                // Example: FS 2.0 gives 0.75; FS is floored at 0.05, so the estimate never exceeds
                // 30.
                double rUtil = TryDouble(res, "max_utilization", out double mu) && mu > 0 ? mu : Math.Round(1.5 / Math.Max(0.05, gFs), 3);
                return ("控制安全係數 FS", Math.Round(gFs, 3), Math.Round(rUtil, 3));
            }

            if (TryObj(res, "swc", out JsonElement swc))
            {
                if (swc.TryGetProperty("slopes", out var slopes) && slopes.ValueKind == JsonValueKind.Array && slopes.GetArrayLength() > 0)
                {
                    // The slope with the smallest governing FS wins; its own min_fs replaces the
                    // default of 1.5 when positive, and its name, or "S1", goes into the label.
                    double minF = double.PositiveInfinity; double reqA = 1.5; string name = "邊坡穩定 FS";
                    foreach (var s in slopes.EnumerateArray())
                    {
                        if (s.TryGetProperty("governing", out var gov) && TryDouble(gov, "fs", out double f) && f < minF)
                        {
                            minF = f;
                            reqA = TryDouble(s, "min_fs", out double r) && r > 0 ? r : 1.5;
                            name = $"邊坡 FS（{(s.TryGetProperty("name", out var nm) ? nm.GetString() : "S1")}）";
                        }
                    }
                    // Utilization here is required FS divided by actual FS, for example 1.5 / 1.2
                    // = 1.25. A near-zero FS is reported as 9.99 instead of dividing.
                    if (double.IsFinite(minF)) return (name, minF, Math.Round(minF <= 1e-6 ? 9.99 : reqA / minF, 3));
                }
                if (swc.TryGetProperty("walls", out var walls) && walls.ValueKind == JsonValueKind.Array && walls.GetArrayLength() > 0)
                {
                    // Only the first wall and the first dam are inspected. Within that wall, the
                    // smallest sliding or overturning FS over all its cases governs.
                    // Each wall entry is a pair: the wall's name, then the array of its cases.
                    var wCase = walls[0];
                    if (wCase.ValueKind == JsonValueKind.Array && wCase.GetArrayLength() > 1 && wCase[1] is { ValueKind: JsonValueKind.Array } cases && cases.GetArrayLength() > 0)
                    {
                        double worstF = double.PositiveInfinity;
                        foreach (var c in cases.EnumerateArray())
                        {
                            if (TryDouble(c, "fs_sliding", out double fs)) worstF = Math.Min(worstF, fs);
                            if (TryDouble(c, "fs_overturning", out double fo)) worstF = Math.Min(worstF, fo);
                        }
                        if (double.IsFinite(worstF)) return ("擋土牆最小安全係數 FS", worstF, Math.Round(1.5 / Math.Max(0.05, worstF), 3));
                    }
                }
                if (swc.TryGetProperty("check_dams", out var dams) && dams.ValueKind == JsonValueKind.Array && dams.GetArrayLength() > 0)
                {
                    var dCase = dams[0];
                    // Only the sliding FS of the first case of the first dam is read.
                    if (dCase.TryGetProperty("cases", out var cases) && cases.ValueKind == JsonValueKind.Array && cases.GetArrayLength() > 0 && TryDouble(cases[0], "fs_sliding", out double df)) return ("防砂壩滑動 FS", df, Math.Round(1.5 / Math.Max(0.05, df), 3));
                }
            }

            if (TryObj(res, "outflow", out JsonElement outflow))
            {
                // For detention volume the required factor is 1.0, so utilization is 1 / FS.
                if (TryObj(outflow, "volume_check", out JsonElement vol) && TryDouble(vol, "safety_factor", out double vFs)) return ("滯洪容積安全係數 FS", vFs, Math.Round(1.0 / Math.Max(0.05, vFs), 3));
                if (outflow.TryGetProperty("routed", out var routed) && routed.ValueKind == JsonValueKind.Array && routed.GetArrayLength() > 0)
                {
                    // Only the last routed entry counts, and it needs a pre-development peak above
                    // 1e-6. Its "FS" slot gets Qpre / Qpost and its utilization slot gets Qpost /
                    // Qpre.
                    var last = routed[routed.GetArrayLength() - 1];
                    if (TryObj(last, "result", out JsonElement rEl) && TryDouble(rEl, "peak_outflow_cms", out double peak) && TryDouble(last, "pre_peak_cms", out double preP) && preP > 1e-6)
                    {
                        double ratio = peak / preP;
                        return ("洪峰削減控制比 Qpost/Qpre", Math.Round(preP / Math.Max(1e-6, peak), 3), Math.Round(ratio, 3));
                    }
                }
            }
        }

        // Fallback when results gave nothing: the check row with the highest demand-to-capacity
        // ratio governs. Rows without both a value and a non-zero limit are skipped.
        if (checks is { Count: > 0 })
        {
            double worstUtil = 0.0; double reqR = 1.5; string nameStr = "結構控制檢核";
            foreach (var ch in checks)
            {
                if (ch.Value.HasValue && ch.Limit.HasValue && Math.Abs(ch.Limit.Value) > 1e-9)
                {
                    // For "ge"/"gt" checks a larger value is better, so utilization is limit /
                    // value (value 1.2 against limit 1.5 gives 1.25). Other operators use value /
                    // limit (80 against 100 gives 0.8).
                    double u = ch.Op is "ge" or "gt" ? ch.Limit.Value / Math.Max(1e-6, ch.Value.Value) : ch.Value.Value / ch.Limit.Value;
                    if (u > worstUtil)
                    {
                        worstUtil = u;
                        // For "ge"/"gt" rows the reported factor is the checked value itself. For
                        // other rows it is limit / value, or 1.0 when the value is near zero.
                        reqR = ch.Op is "ge" or "gt" ? ch.Value.Value : (ch.Value.Value > 1e-6 ? ch.Limit.Value / ch.Value.Value : 1.0);
                        nameStr = string.IsNullOrWhiteSpace(ch.Item) ? ch.DisplayGroup : ch.DisplayItem;
                    }
                }
            }
            // Only a strictly positive worst ratio is returned; otherwise the code drops through
            // to the fixed default of FS 1.5 and utilization 0.67.
            if (worstUtil > 0.0) return (nameStr, Math.Round(reqR, 3), Math.Round(worstUtil, 3));
        }

        return ("綜合安全係數 FS", 1.5, 0.67);
    }

    /// <summary>
    /// Adds quantities from every source it finds instead of choosing one: solver results, then the
    /// structures described in the working JSON. Each structure type uses defaults for missing
    /// dimensions and fixed ratios to derive rebar and earthwork from concrete volume.
    /// </summary>
    private static (double Conc, double Rebar, double Earth, double? TotalCost, double? TotalCarbon) ExtractQuantitiesCostAndCarbon(JsonElement? results, JsonNode? wj)
    {
        double conc = 0.0, rebar = 0.0, earth = 0.0;
        double? cost = null, carbon = null;

        if (results is { ValueKind: JsonValueKind.Object } res)
        {
            if (TryObj(res, "terrain", out JsonElement terr) && TryObj(terr, "cut_fill", out JsonElement cf))
            {
                // Cut and fill are taken as absolute values, so a negative sign convention still
                // adds volume.
                if (TryDouble(cf, "cut_m3", out double cut)) earth += Math.Abs(cut);
                if (TryDouble(cf, "fill_m3", out double fill)) earth += Math.Abs(fill);
            }

            if (TryObj(res, "outflow", out JsonElement out_))
            {
                if (TryObj(out_, "volume_check", out JsonElement volC) && TryDouble(volC, "capacity_m3", out double cap) && cap > 0)
                {
                    // A detention capacity of 1000 m³ adds 1150 m³ of earth and 1000^(2/3) × 1.45
                    // = 145 m³ of concrete. Rebar is 11 percent of the running concrete total,
                    // here 15.95 t.
                    earth += cap * 1.15;
                    conc += Math.Pow(cap, 2.0 / 3.0) * 1.45;
                    rebar += conc * 0.11;
                }
            }

            if (TryObj(res, "quantities", out JsonElement qs))
            {
                if (TryDouble(qs, "concrete_m3", out double c)) conc += Math.Max(0.0, c);
                if (TryDouble(qs, "rebar_ton", out double rbn)) rebar += Math.Max(0.0, rbn);
                // An explicit earthwork_m3 takes precedence; excavation and fill are added only
                // when it is absent.
                if (TryDouble(qs, "earthwork_m3", out double e)) earth += Math.Max(0.0, e);
                else
                {
                    if (TryDouble(qs, "excavation_m3", out double exc)) earth += Math.Abs(exc);
                    if (TryDouble(qs, "fill_m3", out double fl)) earth += Math.Abs(fl);
                }
            }

            // External carbon and cost totals are passed back unchanged; ExtractSnapshot uses them
            // only when they are positive.
            if (TryObj(res, "carbon", out JsonElement carEl) && TryDouble(carEl, "total_tco2e", out double tc)) carbon = tc;
            if (TryObj(res, "cost", out JsonElement costEl) && TryDouble(costEl, "total_twd", out double tw)) cost = tw;
        }

        // Structures are read from the editable input tree, not from results, so unsolved or
        // edited designs still get quantities.
        if (wj is JsonObject rootObj && rootObj["swc"] is JsonObject swcObj)
        {
            if (swcObj["walls"] is JsonArray walls)
            {
                foreach (var w in walls.OfType<JsonObject>())
                {
                    double l = JNum(w, "length_m", 20.0);
                    if (w["section"] is JsonObject sec)
                    {
                        double h = JNum(sec, "height_m", 4.0);
                        double bt = JNum(sec, "base_thickness_m", 0.55);
                        double toe = JNum(sec, "toe_m", 0.8);
                        double heel = JNum(sec, "heel_m", 1.6);
                        double ts = JNum(sec, "stem_top_m", 0.3);
                        double bs = JNum(sec, "stem_bottom_m", 0.5);
                        // Base width is toe + stem bottom + heel. With every default: base 2.9 m,
                        // stem height 3.45 m and volume (2.9 × 0.55 + 0.4 × 3.45) × 20 = 59.5 m³.
                        // Rebar is 6.25 t and earth is 2.9 × 4 × 0.65 × 20 = 150.8 m³.
                        double @base = toe + bs + heel;
                        // The stem height is floored at 0.5 m, so a wall no taller than its base
                        // slab still gets stem concrete.
                        double stemH = Math.Max(0.5, h - bt);
                        double vol = (@base * bt + 0.5 * (ts + bs) * stemH) * l;
                        conc += vol;
                        rebar += vol * 0.105;
                        earth += @base * h * 0.65 * l;
                    }
                }
            }

            if (swcObj["check_dams"] is JsonArray dams)
            {
                foreach (var d in dams.OfType<JsonObject>())
                {
                    double w = JNum(d, "width_m", 18.0);
                    // Dimensions are read from a nested "body" object when present, else from the
                    // dam entry itself. dam_height_m falls back to height_m, then to 5 m.
                    var body = d["body"] as JsonObject ?? d;
                    double dh = JNum(body, "dam_height_m", JNum(d, "height_m", 5.0));
                    double cr = JNum(body, "crest_m", 1.5);
                    // The trapezoid widens from crest by 0.75 per metre of height. With defaults:
                    // base 5.25, volume 0.5 × 6.75 × 5 × 18 = 303.75 m³.
                    double bas = cr + dh * 0.75;
                    double vol = 0.5 * (cr + bas) * dh * w;
                    conc += vol;
                    rebar += vol * 0.045;
                    earth += bas * 1.5 * w;
                }
            }

            if (swcObj["culverts"] is JsonArray culverts)
            {
                foreach (var c in culverts.OfType<JsonObject>())
                {
                    double l = JNum(c, "length_m", 30.0);
                    // Each dimension accepts a clear_* key first and a plain key second. The
                    // bottom slab defaults to wall thickness plus 0.05.
                    double iw = JNum(c, "clear_width_m", JNum(c, "width_m", 2.5));
                    double ih = JNum(c, "clear_height_m", JNum(c, "height_m", 2.2));
                    double t = JNum(c, "wall_m", JNum(c, "thickness_m", 0.3));
                    double ts = JNum(c, "top_slab_m", t);
                    double bs = JNum(c, "bottom_slab_m", t + 0.05);
                    double ex = (iw + 2.0 * t) * (ih + ts + bs);
                    double innerC = iw * ih;
                    // Concrete is the outer box minus the opening, floored at 0.2 m² per metre.
                    // With defaults: 3.1 × 2.85 − 5.5 = 3.335, times 30 m = 100.05 m³.
                    double vol = Math.Max(0.2, ex - innerC) * l;
                    conc += vol;
                    rebar += vol * 0.135;
                    earth += ex * 1.35 * l;
                }
            }

            if (swcObj["tanks"] is JsonArray tanks)
            {
                foreach (var tk in tanks.OfType<JsonObject>())
                {
                    double l = JNum(tk, "length_m", 12.0);
                    double w = JNum(tk, "width_m", 8.0);
                    double h = JNum(tk, "height_m", JNum(tk, "depth_m", 3.5));
                    double t = JNum(tk, "wall_m", 0.3);
                    double bs = JNum(tk, "base_m", 0.4);
                    // Base slab over the outer footprint plus four walls of height h. Earthwork is
                    // the plan area padded by 1.5 m in each direction times total depth.
                    double vol = ((l + 2.0 * t) * (w + 2.0 * t) * bs) + (2.0 * (l + w + 2.0 * t) * h * t);
                    conc += vol;
                    rebar += vol * 0.125;
                    earth += (l + 1.5) * (w + 1.5) * (h + bs);
                }
            }

            if (swcObj["excavations"] is JsonArray excs)
            {
                foreach (var e in excs.OfType<JsonObject>())
                {
                    double per = JNum(e, "perimeter_m", 80.0);
                    double ar = JNum(e, "area_m2", 400.0);
                    double ln = JNum(e, "wall_length_m", 18.0);
                    double th = JNum(e, "wall_thickness_m", 0.8);
                    double d = JNum(e, "depth_m", 9.5);
                    // Retaining-wall concrete is perimeter × wall length × thickness. Earthwork is
                    // plan area × depth, for example 400 × 9.5 = 3800 m³ with defaults.
                    double vol = per * ln * th;
                    conc += vol;
                    rebar += vol * 0.145;
                    earth += ar * d;
                }
            }

            if (swcObj["slopes"] is JsonArray slopes)
            {
                foreach (var s in slopes.OfType<JsonObject>())
                {
                    if (s["profile"] is JsonArray prof && prof.Count >= 2)
                    {
                        // Profile points are [station, elevation] pairs; shorter entries are
                        // dropped and a null coordinate reads as 0.
                        var pts = prof.OfType<JsonArray>().Where(a => a.Count >= 2).Select(a => (Station: a[0]?.GetValue<double>() ?? 0, Elev: a[1]?.GetValue<double>() ?? 0)).ToList();
                        if (pts.Count >= 2)
                        {
                            double minS = pts.Min(p => p.Elev);
                            double area = 0.0;
                            // Trapezoidal area of the profile above its lowest point. Example:
                            // (0,10) to (10,20) gives 0.5 × (0 + 10) × 10 = 50. That times 15 ×
                            // 0.18 adds 135 m³ of earth, and the 10 m horizontal span adds 10 × 15
                            // × 0.12 = 18 m³ of concrete.
                            for (int i = 1; i < pts.Count; i++) area += 0.5 * (pts[i - 1].Elev - minS + (pts[i].Elev - minS)) * Math.Abs(pts[i].Station - pts[i - 1].Station);
                            earth += area * 15.0 * 0.18;
                            double slopeConc = Math.Abs(pts[pts.Count - 1].Station - pts[0].Station) * 15.0 * 0.12;
                            conc += slopeConc;
                            rebar += slopeConc * 0.06;
                        }
                    }
                    if (s["supports"] is JsonArray sups)
                    {
                        foreach (var sp in sups.OfType<JsonObject>())
                        {
                            double l = JNum(sp, "length_m", 12.0);
                            // Each support adds per-metre rebar and concrete scaled by a fixed
                            // factor of 8; a support without length_m counts as 12 m.
                            rebar += l * 0.045 * 8.0;
                            conc += l * 0.03 * 8.0;
                        }
                    }
                }
            }
        }

        // When every source yields near-zero totals, fixed placeholder quantities are used so the
        // snapshot never shows an all-zero design.
        if (conc < 0.01 && rebar < 0.001 && earth < 0.1) { conc = 42.0; rebar = 4.6; earth = 185.0; }
        return (conc, rebar, earth, cost, carbon);
    }

    /// <summary>三方案多維度比選比較表。</summary>
    public static string GenerateReportComparisonMarkdown(IReadOnlyList<PinnedScenarioSnapshot> snapshots)
    {
        // The first snapshot is the baseline for every carbon comparison; an empty or null list
        // produces an empty string.
        if (snapshots == null || snapshots.Count == 0) return "";
        var baseSnap = snapshots[0];
        var sb = new StringBuilder();
        sb.AppendLine("## 多方案工程經濟與減碳綜合比選表");
        sb.AppendLine();
        sb.AppendLine($"本章節由「三方案釘選並排決策台」自動彙整產出（基準方案：**{baseSnap.SlotLabel} — {baseSnap.CustomName}**），綜合比較各設計方案之安全裕度、主要工料數量、三幣工程總造價與全生命週期蘊含碳排量（LCA）：");
        sb.AppendLine();
        sb.Append("| 評估指標項目 |");
        foreach (var s in snapshots) sb.Append($" {s.SlotLabel}（{s.CustomName}） |");
        sb.AppendLine();
        // Markdown alignment row: the label column is left-aligned, and one right-aligned column
        // is emitted per snapshot.
        sb.Append("| :--- |"); foreach (var _ in snapshots) sb.Append(" ---: |"); sb.AppendLine();

        // Writes one table row, with the title cell followed by cellFn applied to each snapshot in
        // input order.
        void Row(string title, Func<PinnedScenarioSnapshot, string> cellFn)
        {
            sb.Append($"| {title} |");
            foreach (var s in snapshots) sb.Append($" {cellFn(s)} |");
            sb.AppendLine();
        }

        Row("核心安全係數／控制指標", s => $"{s.GoverningMetricName} = **{s.GoverningSafetyFactor:0.000}**");
        // Utilization is shown as a percentage, so 0.75 prints as 75.0%, next to the pass and fail
        // counts.
        Row("最大控制利用率（DCR）", s => $"{s.GoverningUtilizationRatio * 100.0:0.0}%（{s.OkCheckCount} 符合 / {s.NgCheckCount} 不符合）");
        Row("結構混凝土數量（m³）", s => $"{s.ConcreteM3:N1} m³");
        Row("鋼筋加工組立量（t）", s => $"{s.RebarTon:N2} t");
        Row("挖填土方作業量（m³）", s => $"{s.EarthworkM3:N1} m³");
        Row("工程總造價（新臺幣 TWD）", s => $"NT$ {s.CostTwd:N0}");
        Row("工程總造價（美元 USD）", s => $"US$ {s.CostUsd:N0}");
        Row("工程總造價（日圓 JPY）", s => $"¥ {s.CostJpy:N0}");
        Row("全生命週期總碳排（tCO₂e）", s =>
        {
            // The baseline cell is found by reference, so a later snapshot with identical values
            // is still compared against it.
            if (ReferenceEquals(s, baseSnap)) return $"**{s.LifecycleCarbonTonCo2e:N2} tCO₂e**（比較基準）";
            double red = s.CarbonReductionPercentVs(baseSnap);
            // A negative reduction means the scenario emits more than the baseline and is shown as
            // an increase with its absolute value.
            string d = red >= 0 ? $"減碳 {red:0.0}%" : $"增碳 {Math.Abs(red):0.0}%";
            return $"**{s.LifecycleCarbonTonCo2e:N2} tCO₂e**（{d}）";
        });

        sb.AppendLine();
        // Recommendation: among snapshots with no failing checks, lowest carbon, then lowest TWD
        // cost. If every snapshot has a failure, the one with the highest governing factor is
        // chosen.
        var recommended = snapshots.Where(s => s.NgCheckCount == 0).OrderBy(s => s.LifecycleCarbonTonCo2e).ThenBy(s => s.CostTwd).FirstOrDefault() ?? snapshots.OrderByDescending(s => s.GoverningSafetyFactor).First();
        double recRed = recommended.CarbonReductionPercentVs(baseSnap);
        // Reductions of 0.05 percent or less, including the baseline itself, get the generic
        // balance wording.
        string recLabel = recRed > 0.05 ? $"相較於基準方案可減少 **{recRed:0.0}%** 全生命週期碳排放量" : "具備最佳之安全與經濟綜合平衡表現";
        sb.AppendLine($"> **綜合比選建議結論**：經安全檢核、工程造價與淨零減碳效益交叉比對，建議優先採行「**{recommended.SlotLabel}（{recommended.CustomName}）**」，其核心安全指標為 {recommended.GoverningSafetyFactor:0.000}，預估總造價 NT$ {recommended.CostTwd:N0}（US$ {recommended.CostUsd:N0}／¥ {recommended.CostJpy:N0}），{recLabel}。");

        return sb.ToString();
    }

    /// <summary>
    /// Builds up to 12 deduplicated candidates for the scan, preferring parameters from the list
    /// and walking the working JSON only when fewer than three qualify. The top five by priority
    /// start selected.
    /// </summary>
    public static List<TornadoCandidateParam> DiscoverCandidateParameters(IReadOnlyList<ParamItem> allParams, JsonNode? workingJson)
    {
        var candidates = new List<TornadoCandidateParam>();

        // Only numeric parameters with a non-zero value qualify, since a zero base would make
        // every ±% variation identical.
        foreach (var p in allParams.Where(x => x.Kind == ParamKind.Number && x.Number.HasValue && Math.Abs(x.Number.Value) > 1e-6))
        {
            string pf = p.Path.ToLowerInvariant();
            string tag = ClassifyModule(pf);
            // A path must match a module keyword. Coordinate-like suffixes (.x, .y, .e, .n) and
            // paths mentioning return_period or grid are excluded.
            if (tag.Length == 0 || pf.EndsWith(".x") || pf.EndsWith(".y") || pf.EndsWith(".e") || pf.EndsWith(".n") || pf.Contains("return_period") || pf.Contains("grid")) continue;
            candidates.Add(new TornadoCandidateParam { ModuleCategory = tag, Path = p.Path, Label = TornadoText.ParamLabel(tag, p.DisplayLabel), BaseValue = p.Number!.Value, Unit = p.Unit ?? "", IsSelected = false });
        }

        // The tree walk appends to the same list, so entries from the list come first when
        // duplicates are removed below.
        if (candidates.Count < 3 && workingJson is JsonObject wo) CollectJsonNumericLeaves(wo, "", candidates);

        // Duplicate paths keep their first entry; OrderBy is stable, so equal scores keep
        // discovery order before the cut to 12.
        var ranked = candidates.GroupBy(x => x.Path).Select(g => g.First()).OrderBy(x => PriorityScore(x.Path)).Take(12).ToList();
        int autoSelectCount = Math.Min(5, ranked.Count);
        for (int i = 0; i < autoSelectCount; i++) ranked[i].IsSelected = true;
        return ranked;
    }

    /// <summary>
    /// The first matching keyword decides, so order matters: a path containing both "slope" and
    /// "wall" is classed as slope. "swc." is the catch-all for other entries under that block, and
    /// anything else returns empty, which excludes it.
    /// </summary>
    private static string ClassifyModule(string pathLower)
    {
        if (pathLower.Contains("slope")) return TornadoText.ModSlope;
        if (pathLower.Contains("wall") || pathLower.Contains("check_dam") || pathLower.Contains("gabion") || pathLower.Contains("mse")) return TornadoText.ModWall;
        if (pathLower.Contains("excav") || pathLower.Contains("brace") || pathLower.Contains("diaphragm")) return TornadoText.ModExcavation;
        if (pathLower.Contains("pile") || pathLower.Contains("foundation")) return TornadoText.ModPile;
        if (pathLower.Contains("outflow") || pathLower.Contains("pond") || pathLower.Contains("detention") || pathLower.Contains("basin") || pathLower.Contains("runoff")) return TornadoText.ModOutflow;
        if (pathLower.Contains("scour") || pathLower.Contains("pier") || pathLower.Contains("bridge")) return TornadoText.ModScour;
        if (pathLower.Contains("swc.")) return TornadoText.ModGeoSwc;
        return "";
    }

    /// <summary>
    /// Lower scores rank first. Matching is by substring, so "swc.walls.0.section.heel_m" scores 3
    /// and "cn" matches any path containing those two letters.
    /// </summary>
    private static int PriorityScore(string path)
    {
        string pl = path.ToLowerInvariant();
        if (pl.Contains("phi") || pl.Contains("friction")) return 1;
        if (pl.Contains("c_kpa") || pl.Contains("cohesion")) return 2;
        if (pl.Contains("heel") || pl.Contains("height") || pl.Contains("wall_length")) return 3;
        if (pl.Contains("cn") || pl.Contains("impervious") || pl.Contains("orifice") || pl.Contains("diameter") || pl.Contains("pier_width")) return 4;
        if (pl.Contains("unit_weight") || pl.Contains("kh") || pl.Contains("velocity") || pl.Contains("d50")) return 5;
        return 10;
    }

    /// <summary>
    /// Depth-first walk that builds dotted paths, with array indices as segments, for example
    /// "swc.walls.0.length_m". Each finite, non-zero numeric leaf under a classified path is added.
    /// </summary>
    private static void CollectJsonNumericLeaves(JsonNode node, string prefix, List<TornadoCandidateParam> sink)
    {
        if (node is JsonObject jo)
        {
            foreach (var kv in jo)
            {
                string p = string.IsNullOrEmpty(prefix) ? kv.Key : prefix + "." + kv.Key;
                if (kv.Value != null) CollectJsonNumericLeaves(kv.Value, p, sink);
            }
        }
        else if (node is JsonArray ja)
        {
            // Only the first four elements of each array are visited, which limits growth on long
            // arrays.
            for (int i = 0; i < Math.Min(ja.Count, 4); i++) CollectJsonNumericLeaves(ja[i]!, $"{prefix}.{i}", sink);
        }
        else if (node is JsonValue jv && jv.TryGetValue<double>(out double d) && Math.Abs(d) > 1e-6 && double.IsFinite(d))
        {
            string pl = prefix.ToLowerInvariant();
            string tag = ClassifyModule(pl);
            // Leaves whose last segment is ".0" or ".1" are skipped; the label is the last path
            // segment.
            if (tag.Length > 0 && !prefix.EndsWith(".0") && !prefix.EndsWith(".1"))
                sink.Add(new TornadoCandidateParam { ModuleCategory = tag, Path = prefix, Label = TornadoText.ParamLabel(tag, prefix.Split('.').Last()), BaseValue = d, Unit = "", IsSelected = false });
        }
    }

    /// <summary>
    /// Up to six selected parameters are scanned. Without a custom evaluator, each evaluation runs
    /// the native solver with the base overrides plus one changed path. Cancellation is honoured by
    /// Task.Run and by the parallel loop.
    /// </summary>
    public static async Task<TornadoScanReport> RunTornadoScanAsync(string baseToml, string baseDir, JsonObject baseSetOverrides, IReadOnlyList<TornadoCandidateParam> selectedParams, Func<IReadOnlyDictionary<string, double>, (string, string, double)>? customEvaluator = null, CancellationToken ct = default)
    {
        var chosen = selectedParams.Where(p => p.IsSelected).Take(6).ToList();
        if (chosen.Count == 0) throw new InvalidOperationException(TornadoText.NeedSelection);

        return await Task.Run(async () =>
        {
            // The baseline uses no extra override. If it fails or is non-finite, 1.0 is used so
            // swings and fallbacks still have a reference.
            var baseEval = Evaluate(null, null);
            double baseVal = double.IsFinite(baseEval.OutValue) ? baseEval.OutValue : 1.0;
            var bag = new System.Collections.Concurrent.ConcurrentBag<TornadoBarResult>();

            // Between 2 and 4 parameters are evaluated at once, whatever the core count.
            var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 4), CancellationToken = ct };

            await Parallel.ForEachAsync(chosen, opts, (param, token) =>
            {
                token.ThrowIfCancellationRequested();
                double v = param.BaseValue;
                // A failed or non-finite run at any step is replaced by the baseline value, so it
                // adds no swing.
                double r80 = SafeEval(Evaluate(param.Path, v * 0.8).OutValue, baseVal);
                double r90 = SafeEval(Evaluate(param.Path, v * 0.9).OutValue, baseVal);
                double r110 = SafeEval(Evaluate(param.Path, v * 1.1).OutValue, baseVal);
                double r120 = SafeEval(Evaluate(param.Path, v * 1.2).OutValue, baseVal);

                // Swing spans the baseline and all four varied outputs. Example: base 1.5 with
                // outputs 1.2, 1.35, 1.6 and 1.7 gives 1.7 − 1.2 = 0.5.
                double max = Math.Max(baseVal, Math.Max(Math.Max(r80, r90), Math.Max(r110, r120)));
                double min = Math.Min(baseVal, Math.Min(Math.Min(r80, r90), Math.Min(r110, r120)));
                double swing = max - min;

                bag.Add(new TornadoBarResult(param.Path, param.Label, v, param.Unit, baseVal, r80, r90, r110, r120, swing, false));
                return ValueTask.CompletedTask;
            });

            // Largest swing first, with ties broken by ordinal label so the order does not depend
            // on which parallel task finished first. Only the first bar is flagged as top
            // controlling.
            var ordered = bag.OrderByDescending(x => x.SwingAbs).ThenBy(x => x.Label, StringComparer.Ordinal).Select((x, idx) => x with { IsTopControllingFactor = idx == 0 }).ToList();
            string modsLabel = string.Join("／", chosen.Select(c => c.ModuleCategory).Distinct());
            var topItem = ordered.FirstOrDefault();
            // The top-factor text uses the lower and higher of the −20% and +20% outputs, not the
            // overall min and max.
            string topFactor = topItem != null ? TornadoText.TopFactor(topItem.Label, topItem.SwingAbs, Math.Min(topItem.OutputMinus20Pct, topItem.OutputPlus20Pct), Math.Max(topItem.OutputMinus20Pct, topItem.OutputPlus20Pct)) : TornadoText.ScanDone;

            return new TornadoScanReport(modsLabel, baseEval.OutName, baseEval.Unit, baseVal, ordered, topFactor);

            string BuildOverridesForPath(string? extraPath, double? extraVal)
            {
                // The shared base overrides are deep-cloned per call, so concurrent evaluations
                // never write into the same object.
                var setDict = (JsonObject)baseSetOverrides.DeepClone();
                if (extraPath is not null && extraVal is not null) setDict[extraPath] = extraVal.Value;
                // The solver receives {"set": {...}, "unset": [...]}; the three listed sections
                // are removed from each run.
                var root = new JsonObject { ["set"] = setDict, ["unset"] = new JsonArray { "scenarios", "sweeps", "flood2d" } };
                return root.ToJsonString();
            }

            (string OutName, string Unit, double OutValue) Evaluate(string? extraPath, double? extraVal)
            {
                // A custom evaluator gets every chosen path at its base value, with only the
                // varied path replaced.
                if (customEvaluator != null)
                {
                    var dict = chosen.ToDictionary(p => p.Path, p => p.BaseValue);
                    if (extraPath != null && extraVal != null) dict[extraPath] = extraVal.Value;
                    return customEvaluator(dict);
                }
                string resultJson = Native.Run(baseToml, baseDir, BuildOverridesForPath(extraPath, extraVal), null);
                using var doc = JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                // A response without a true "ok" yields NaN, which SafeEval later swaps for the
                // baseline value.
                if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return ("核心安全係數", "", double.NaN);
                var resultsEl = root.GetProperty("results");
                var checks = root.TryGetProperty("checks", out var checksEl) ? MainWindow.BuildChecks(checksEl) : new List<CheckRow>();
                // The solver output goes through the same governing-factor logic as the snapshots,
                // and only the factor is returned as the scan output.
                var (govM, govFs, _) = ExtractGoverningSafetyAndUtilization(resultsEl, checks);
                return (govM, "", govFs);
            }
        }, ct);
    }

    /// <summary>
    /// Each module key returns fully selected presets and a closed-form evaluator that reads every
    /// preset path from the dictionary. Any unknown key, including a null one, gets the slope
    /// preset.
    /// </summary>
    public static (List<TornadoCandidateParam> Presets, Func<IReadOnlyDictionary<string, double>, (string, string, double)> Evaluator) CreateBuiltInModulePreset(string moduleKey)
    {
        switch (moduleKey)
        {
            case "excavation":
                var excPresets = new List<TornadoCandidateParam>
                {
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModExcavation, Path = "excav.wall_length_m", Label = TornadoText.ParamLabel(TornadoText.ModExcavation, TornadoText.ExcWallLength), BaseValue = 20.0, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModExcavation, Path = "excav.depth_m", Label = TornadoText.ParamLabel(TornadoText.ModExcavation, TornadoText.ExcDepth), BaseValue = 10.5, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModExcavation, Path = "excav.soil_su_kpa", Label = TornadoText.ParamLabel(TornadoText.ModExcavation, TornadoText.ExcSu), BaseValue = 48.0, Unit = "kPa", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModExcavation, Path = "excav.unit_weight", Label = TornadoText.ParamLabel(TornadoText.ModExcavation, TornadoText.ExcUnitWeight), BaseValue = 19.0, Unit = "kN/m³", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModExcavation, Path = "excav.surcharge_kpa", Label = TornadoText.ParamLabel(TornadoText.ModExcavation, TornadoText.ExcSurcharge), BaseValue = 15.0, Unit = "kPa", IsSelected = true }
                };
                (string, string, double) excFunc(IReadOnlyDictionary<string, double> d)
                {
                    double len = d["excav.wall_length_m"]; double dep = d["excav.depth_m"]; double su = d["excav.soil_su_kpa"]; double gamma = d["excav.unit_weight"]; double surcharge = d["excav.surcharge_kpa"];
                    double penetration = Math.Max(0.2, len - dep);
                    // Base case: penetration 20 − 10.5 = 9.5; 5.7 × 48 × (1 + 0.22 × 0.905) =
                    // 328.0 against 19 × 10.5 + 15 = 214.5 gives FS ≈ 1.53.
                    double fs = 5.7 * su * (1.0 + 0.22 * (penetration / Math.Max(1.0, dep))) / Math.Max(1.0, gamma * dep + surcharge);
                    return ("深開挖抗隆起安全係數 FS", "", fs);
                }
                return (excPresets, excFunc);

            case "pile":
                var pilePresets = new List<TornadoCandidateParam>
                {
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModPile, Path = "pile.length_m", Label = TornadoText.ParamLabel(TornadoText.ModPile, TornadoText.PileLength), BaseValue = 28.0, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModPile, Path = "pile.diameter_m", Label = TornadoText.ParamLabel(TornadoText.ModPile, TornadoText.PileDiameter), BaseValue = 1.2, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModPile, Path = "pile.spt_n_avg", Label = TornadoText.ParamLabel(TornadoText.ModPile, TornadoText.PileSptN), BaseValue = 22.0, Unit = TornadoText.UnitBlows, IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModPile, Path = "pile.axial_load_kn", Label = TornadoText.ParamLabel(TornadoText.ModPile, TornadoText.PileAxial), BaseValue = 2600.0, Unit = "kN", IsSelected = true }
                };
                (string, string, double) pileFunc(IReadOnlyDictionary<string, double> d)
                {
                    double len = d["pile.length_m"]; double dia = d["pile.diameter_m"]; double n = d["pile.spt_n_avg"]; double load = d["pile.axial_load_kn"];
                    // Skin resistance is the shaft area times 3.3N and end bearing is the tip area
                    // times 120N. Base case: 7663 + 2986 = 10649 kN over a 2600 kN load gives FS ≈
                    // 4.10.
                    double rSkinT = Math.PI * dia * len * (3.3 * n); double rEnd = Math.PI * dia * dia * 0.25 * (120.0 * n);
                    double fs = (rSkinT + rEnd) / Math.Max(1.0, load);
                    return ("基樁軸向承載安全係數 FS", "", fs);
                }
                return (pilePresets, pileFunc);

            case "scour":
                var scourPresets = new List<TornadoCandidateParam>
                {
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModScour, Path = "scour.pier_width_m", Label = TornadoText.ParamLabel(TornadoText.ModScour, TornadoText.ScourPierWidth), BaseValue = 2.4, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModScour, Path = "scour.velocity_mps", Label = TornadoText.ParamLabel(TornadoText.ModScour, TornadoText.ScourVelocity), BaseValue = 4.2, Unit = "m/s", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModScour, Path = "scour.flow_depth_m", Label = TornadoText.ParamLabel(TornadoText.ModScour, TornadoText.ScourDepth), BaseValue = 5.5, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModScour, Path = "scour.foundation_depth_m", Label = TornadoText.ParamLabel(TornadoText.ModScour, TornadoText.ScourFoundation), BaseValue = 9.0, Unit = "m", IsSelected = true }
                };
                (string, string, double) scourFunc(IReadOnlyDictionary<string, double> d)
                {
                    double bWidth = d["scour.pier_width_m"]; double v = d["scour.velocity_mps"]; double h = d["scour.flow_depth_m"]; double df = d["scour.foundation_depth_m"];
                    // Froude number of the approach flow, with depth floored at 0.1 m. Base case:
                    // 4.2 / √(9.81 × 5.5) ≈ 0.572.
                    double fr = v / Math.Sqrt(9.81 * Math.Max(0.1, h));
                    // Base case: 2 × 5.5 × 0.436^0.65 × 0.572^0.43 ≈ 11 × 0.583 × 0.786 ≈ 5.04 m.
                    // The foundation depth of 9 m then gives a ratio of about 1.79.
                    double ys = 2.0 * h * Math.Pow(bWidth / Math.Max(0.1, h), 0.65) * Math.Pow(Math.Max(0.01, fr), 0.43);
                    double fs = df / Math.Max(0.1, ys);
                    return ("橋墩抗沖刷埋深安全比 Df/ys", "", fs);
                }
                return (scourPresets, scourFunc);

            case "wall":
                var wallPresets = new List<TornadoCandidateParam>
                {
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModWall, Path = "wall.heel_m", Label = TornadoText.ParamLabel(TornadoText.ModWall, TornadoText.WallHeel), BaseValue = 2.1, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModWall, Path = "wall.height_m", Label = TornadoText.ParamLabel(TornadoText.ModWall, TornadoText.WallHeight), BaseValue = 5.0, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModWall, Path = "wall.phi_deg", Label = TornadoText.ParamLabel(TornadoText.ModWall, TornadoText.WallPhi), BaseValue = 32.0, Unit = "°", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModWall, Path = "wall.base_mu", Label = TornadoText.ParamLabel(TornadoText.ModWall, TornadoText.WallMu), BaseValue = 0.55, Unit = "", IsSelected = true }
                };
                (string, string, double) wallFunc(IReadOnlyDictionary<string, double> d)
                {
                    double heel = d["wall.heel_m"]; double h = d["wall.height_m"]; double phi = d["wall.phi_deg"] * Math.PI / 180.0; double mu = d["wall.base_mu"];
                    // Rankine active coefficient tan²(45° − φ/2); φ = 32° gives about 0.307.
                    double ka = Math.Pow(Math.Tan(Math.PI / 4.0 - phi / 2.0), 2.0);
                    double pa = 0.5 * 18.5 * h * h * ka;
                    // Resisting weight is soil over the heel plus concrete in a base and stem of
                    // fixed proportions, with unit weights 18.5 and 24, times base friction. Base
                    // case: 295.8 × 0.55 / 71.1 ≈ 2.29.
                    double fs = (heel * h * 18.5 + ((heel + 1.2) * 0.6 + h * 0.45) * 24.0) * mu / Math.Max(1.0, pa);
                    return ("擋土牆抗滑動安全係數 FS", "", fs);
                }
                return (wallPresets, wallFunc);

            case "outflow":
                var outPresets = new List<TornadoCandidateParam>
                {
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModOutflow, Path = "outflow.pond_capacity_m3", Label = TornadoText.ParamLabel(TornadoText.ModOutflow, TornadoText.OutPondVolume), BaseValue = 3600.0, Unit = "m³", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModOutflow, Path = "outflow.post_cn", Label = TornadoText.ParamLabel(TornadoText.ModOutflow, TornadoText.OutCn), BaseValue = 86.0, Unit = "", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModOutflow, Path = "outflow.orifice_d_m", Label = TornadoText.ParamLabel(TornadoText.ModOutflow, TornadoText.OutOrifice), BaseValue = 0.45, Unit = "m", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModOutflow, Path = "outflow.area_ha", Label = TornadoText.ParamLabel(TornadoText.ModOutflow, TornadoText.OutArea), BaseValue = 4.5, Unit = "ha", IsSelected = true }
                };
                (string, string, double) outFunc(IReadOnlyDictionary<string, double> d)
                {
                    double vol = d["outflow.pond_capacity_m3"]; double cn = Math.Clamp(d["outflow.post_cn"], 35.0, 99.0); double od = d["outflow.orifice_d_m"]; double area = d["outflow.area_ha"];
                    // SCS curve-number runoff depth in mm for a fixed 220 mm storm, with S =
                    // 25400/CN − 254. CN 86 gives S ≈ 41.35 and Q ≈ 211.7² / 253.1 ≈ 177 mm; CN is
                    // clamped to 35–99 first.
                    double q = Math.Pow(Math.Max(1.0, 220.0 - 0.2 * (25400.0 / cn - 254.0)), 2.0) / (220.0 + 0.8 * (25400.0 / cn - 254.0));
                    // One millimetre over one hectare is 10 m³. The 0.42 factor and the orifice
                    // term reduce it: 4.5 × 10 × 177 × 0.42 × 0.901 ≈ 3016 m³, so a 3600 m³ pond
                    // gives FS ≈ 1.19.
                    double vReq = area * 10.0 * q * 0.42 * (1.0 - 0.22 * od);
                    double fs = vol / Math.Max(10.0, vReq);
                    return ("滯洪池容積安全係數 V/Vreq", "", fs);
                }
                return (outPresets, outFunc);

            default:
                var slopePresets = new List<TornadoCandidateParam>
                {
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModSlope, Path = "slope.phi_deg", Label = TornadoText.ParamLabel(TornadoText.ModSlope, TornadoText.SlopePhi), BaseValue = 30.0, Unit = "°", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModSlope, Path = "slope.c_kpa", Label = TornadoText.ParamLabel(TornadoText.ModSlope, TornadoText.SlopeC), BaseValue = 18.0, Unit = "kPa", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModSlope, Path = "slope.slope_angle_deg", Label = TornadoText.ParamLabel(TornadoText.ModSlope, TornadoText.SlopeAngle), BaseValue = 36.0, Unit = "°", IsSelected = true },
                    new TornadoCandidateParam { ModuleCategory = TornadoText.ModSlope, Path = "slope.ru", Label = TornadoText.ParamLabel(TornadoText.ModSlope, TornadoText.SlopeRu), BaseValue = 0.22, Unit = "", IsSelected = true }
                };
                (string, string, double) slopeFunc(IReadOnlyDictionary<string, double> d)
                {
                    // Slope angle is clamped to 8–80° and ru to 0–0.65. Soil thickness and unit
                    // weight are fixed below.
                    double phiRad = d["slope.phi_deg"] * Math.PI / 180.0; double c = d["slope.c_kpa"]; double slopeRad = Math.Clamp(d["slope.slope_angle_deg"], 8.0, 80.0) * Math.PI / 180.0; double ru = Math.Clamp(d["slope.ru"], 0.0, 0.65);
                    double thickness = 6.0; double gamma = 19.2;
                    // Infinite-slope form with pore-pressure ratio. Base case: (18 + 115.2 × 0.655
                    // × 0.78 × 0.577) / (115.2 × 0.588 × 0.809) ≈ 51.96 / 54.78 ≈ 0.95.
                    double fs = (c + gamma * thickness * Math.Cos(slopeRad) * Math.Cos(slopeRad) * (1.0 - ru) * Math.Tan(phiRad)) / Math.Max(1.0, gamma * thickness * Math.Sin(slopeRad) * Math.Cos(slopeRad));
                    return ("邊坡穩定安全係數 FS", "", fs);
                }
                return (slopePresets, slopeFunc);
        }
    }

    /// <summary>
    /// Replaces NaN and infinities with the fallback; finite values, including negatives, pass
    /// through.
    /// </summary>
    private static double SafeEval(double v, double fallback)
    {
        if (!double.IsFinite(v)) return fallback;
        return v;
    }

    private static bool TryObj(JsonElement parent, string key, out JsonElement child)
    {
        child = default;
        // True only when the parent is an object and the key holds an object; child is default
        // otherwise.
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out child) && child.ValueKind == JsonValueKind.Object;
    }

    private static bool TryDouble(JsonElement el, string key, out double val)
    {
        val = 0.0;
        // Only JSON numbers that read as finite doubles count; strings, nulls and missing keys
        // leave val at 0 and return false.
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Number)
        {
            if (x.TryGetDouble(out double d) && double.IsFinite(d)) { val = d; return true; }
        }
        return false;
    }

    private static double JNum(JsonObject obj, string key, double defVal)
    {
        // A missing key, or a value that does not read as a finite double, yields the supplied
        // default, which is how every structure dimension gets its fallback.
        if (obj[key] is JsonValue v && v.TryGetValue<double>(out double d) && double.IsFinite(d)) return d;
        return defVal;
    }
}
