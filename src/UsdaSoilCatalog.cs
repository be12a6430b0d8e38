/*
 * Holds a fixed table of twelve soil textures with hydraulic parameters, plus a name lookup and a
 * retention and conductivity function. Lookup accepts a key, a Chinese name or an English name, in
 * several spellings. Evaluate turns a suction head and a parameter set into effective saturation,
 * water content and relative conductivity. The chart control calls Evaluate for every sample and
 * reads entry 3 from this table as a fallback label.
 */
namespace HydroStudio;

/// <summary>
/// USDA 12 種土壤質地（Rawls 1982 / Rawls & Brakensiek 1985 / USDA SCS 1993）。
/// Ks 在本目錄一律以 **cm/hr** 儲存（原文），以 <c>Key</c> 作為識別鍵。
/// </summary>
public sealed record UsdaSoilTexture(
    string Key,
    string DisplayZh,
    string DisplayEn,
    string DisplayJa,
    double KsCmPerHr,
    double ThetaR,
    double ThetaS,
    double AlphaPerM,
    double VgN)
{
    /// <summary>內部 m/s</summary>
    public double KsMPerS => KsCmPerHr / 360000.0;

    /// <summary>給使用者看的 mm/hr（cm/hr ×10）</summary>
    public double KsMmPerHr => KsCmPerHr * 10.0;

    /// <summary>下拉 / UI 顯示標籤（跟語系）。</summary>
    public string ComboLabel =>
        UiI18n.Pick($"{DisplayZh} ({DisplayEn})", DisplayEn, $"{DisplayJa} ({DisplayEn})");
}

/// <summary>
/// The chart control relies on index 3 being loam, so the order of All matters.
/// </summary>
public static class UsdaSoilCatalog
{
    /// <summary>
    /// 完整 12 種質地。
    /// </summary>
    public static readonly IReadOnlyList<UsdaSoilTexture> All = new[]
    {
        new UsdaSoilTexture("sand",             "砂土",       "Sand",            "砂土",             29.7,    0.045, 0.43, 14.5,  2.68),
        new UsdaSoilTexture("loamy_sand",       "壤質砂土",   "Loamy Sand",      "壌質砂土",         14.59,   0.057, 0.41, 12.4,  2.28),
        new UsdaSoilTexture("sandy_loam",       "砂質壤土",   "Sandy Loam",      "砂壌土",           4.42,    0.065, 0.41, 7.5,   1.89),
        new UsdaSoilTexture("loam",             "壤土",       "Loam",            "壌土",             1.04,    0.078, 0.43, 3.6,   1.56),
        new UsdaSoilTexture("silt_loam",        "坋質壤土",   "Silt Loam",       "シルト質壌土",     0.45,    0.067, 0.45, 2.0,   1.41),
        new UsdaSoilTexture("silt",             "坋土",       "Silt",            "シルト",           0.25,    0.034, 0.46, 1.6,   1.37),
        new UsdaSoilTexture("sandy_clay_loam",  "砂質黏壤土", "Sandy Clay Loam", "砂質埴壌土",       1.31,    0.100, 0.39, 5.9,   1.48),
        new UsdaSoilTexture("clay_loam",        "黏壤土",     "Clay Loam",       "埴壌土",           0.26,    0.095, 0.41, 1.9,   1.31),
        new UsdaSoilTexture("silty_clay_loam",  "坋質黏壤土", "Silty Clay Loam", "シルト質埴壌土",   0.07,    0.089, 0.43, 1.0,   1.23),
        new UsdaSoilTexture("sandy_clay",       "砂質黏土",   "Sandy Clay",      "砂質埴土",         0.12,    0.100, 0.38, 2.7,   1.23),
        new UsdaSoilTexture("silty_clay",       "坋質黏土",   "Silty Clay",      "シルト質埴土",     0.02,    0.070, 0.36, 0.5,   1.09),
        new UsdaSoilTexture("clay",             "黏土",       "Clay",            "埴土",             0.20,    0.068, 0.38, 0.8,   1.09),
    };

    /// <summary>
    /// Builds a new list on every access.
    /// </summary>
    public static List<string> TextureKeys => All.Select(t => t.Key).ToList();

    public static UsdaSoilTexture? Lookup(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Normalizes hyphens and spaces to underscores, so "Sandy-Loam" and "sandy loam" both
        // become "sandy_loam".
        var key = raw.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        foreach (var t in All)
        {
            // The Chinese display name must match exactly after trimming; the English name is
            // compared ignoring case.
            if (t.Key == key || t.DisplayZh == raw.Trim() ||
                string.Equals(t.DisplayEn, raw.Trim(), StringComparison.OrdinalIgnoreCase))
                return t;
        }
        // Handles forms written with no separators, such as "SandyLoam", which lower-case to
        // "sandyloam". Any other unmatched input returns null.
        return key switch
        {
            "sandyloam" => All.First(x => x.Key == "sandy_loam"),
            "loamysand" => All.First(x => x.Key == "loamy_sand"),
            "siltloam" => All.First(x => x.Key == "silt_loam"),
            "sandyclayloam" => All.First(x => x.Key == "sandy_clay_loam"),
            "clayloam" => All.First(x => x.Key == "clay_loam"),
            "siltyclayloam" => All.First(x => x.Key == "silty_clay_loam"),
            "sandyclay" => All.First(x => x.Key == "sandy_clay"),
            "siltyclay" => All.First(x => x.Key == "silty_clay"),
            _ => null,
        };
    }

    /// <summary>
    /// 依 |ψ|（m 正值）計算相對有效含水量 Se、體積含水量 θ 與相對導水率 kr。
    /// 公式：van Genuchten (1980) Mualem 型；Gardner 為指數簡化。
    /// </summary>
    public static (double Se, double Theta, double Kr) Evaluate(
        double suctionHeadM,
        double thetaR,
        double thetaS,
        double alphaPerM,
        double vgN,
        bool isGardner = false)
    {
        // Negative suction is treated as zero, which falls into the saturated case.
        var psi = Math.Max(0.0, suctionHeadM);
        var r = Math.Clamp(thetaR, 0.0, 0.6);
        // Evaluate applies its own wider clamps, so it stays usable for callers that have not
        // clamped the parameters. θs is kept at least 0.01 above θr.
        var s = Math.Max(r + 0.01, Math.Clamp(thetaS, 0.05, 0.85));
        var alpha = Math.Max(1e-4, alphaPerM);
        // At or near zero suction the soil is saturated: Se is 1, θ equals θs and kr is 1.
        if (psi <= 1e-12)
            return (1.0, s, 1.0);

        double se, theta, kr;
        if (isGardner)
        {
            // In the exponential model, kr is taken as equal to Se and then floored at 1e-5.
            se = Math.Exp(-alpha * psi);
            theta = r + (s - r) * se;
            kr = Math.Clamp(se, 1e-5, 1.0);
            return (se, theta, kr);
        }

        var n = Math.Max(1.01, vgN);
        var m = 1.0 - 1.0 / n;
        // The retention curve uses Se = (1 + (αψ)^n)^-m. For loam at ψ = 1 m, (3.6)^1.56 ≈ 7.37
        // and m ≈ 0.359, so Se ≈ 8.37^-0.359 ≈ 0.466 and θ ≈ 0.078 + 0.352·0.466 ≈ 0.242.
        var x = Math.Pow(alpha * psi, n);
        se = Math.Pow(1.0 + x, -m);
        theta = r + (s - r) * se;
        var se23 = Math.Pow(Math.Clamp(se, 0.0, 1.0), 1.0 / m);
        var inner = 1.0 - Math.Pow(Math.Max(0.0, 1.0 - se23), m);
        // Relative conductivity is computed as kr = √Se·[1 − (1 − Se^(1/m))^m]².
        kr = Math.Sqrt(Math.Max(0.0, se)) * inner * inner;
        // A NaN or infinite result becomes 1e-5. The floor matches the lower limit of the chart's
        // kr axis.
        kr = Math.Clamp(double.IsFinite(kr) ? kr : 1e-5, 1e-5, 1.0);
        return (se, theta, kr);
    }
}
