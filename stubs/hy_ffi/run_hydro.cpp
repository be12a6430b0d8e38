// Stand-in for the calculation core hy_ffi.dll: a run's hydrology results (outflow, 2D flood,
// scenarios and sweeps, checks, quantities) and the report's markdown. The engines' physics is not
// rebuilt; each value comes from the project's input by the plain rules below (g = 9.81 m/s²):
//  - rainfall i (mm/hr) for a return period T: outflow.horner[] {return_period, a, b, c} gives
//    i = a / (t + b)^c at t = tc (min); outflow.rainfall[] {return_period, i_mm_hr} gives i as is.
//  - runoff coefficient C: outflow.c_pre / c_post (or pre.c / post.c); else a curve number
//    (cn_pre / cn_post, pre.cn / post.cn, pre_cn / post_cn, cn) read as C = CN / 100; else 0.5 / 0.9.
//  - tc (min): outflow.tc_hr × 60, or pre/post.tc_min, or the sum over the segments of pre/post.tc
//    ({length_m, slope_pct}) of Kirpich's tc = 0.0195 · L^0.77 · S^-0.385 (L m, S m/m), at least 5;
//    else 10.
//  - peak Q = C · i · A / 360 (m³/s, A in ha), triangular hydrograph rising for tc and falling for
//    tc, sampled every outflow.dt_s (60 s) over max(180 min, 4 · tc).
//  - pond (outflow.pond): prism storage V(h) = L·W·h + z·(L+W)·h² + 4/3·z²·h³
//    (storage.length_m, width_m, side_slope), or a [elevation, area] curve, or area_m2 · h;
//    orifice Q = cd · A · √(2g · (stage − centre)), below its top Q = cd · A · f · √(g · (stage − invert))
//    with f the wetted fraction of its rise; weir Q = cw · L · (stage − crest)^1.5;
//    level-pool routing S += (I − O) · dt in ten substeps, storage above top_elev spills over.
//  - volume check: available = V(top − freeboard) − V(initial), used = max storage − V(initial) of
//    the 10-year event (else the largest), FS = available / used ≥ outflow.detention_fs (1.2).
//  - orifice sizing: d = √(4 · Qpre / (π · cd · √(2g · H))), H = top − freeboard − orifice invert,
//    the smallest over the return periods governs.
//  - open channels (ditches, receiving water): Manning normal depth Q = A · R^(2/3) · √S / n;
//    ditch Q = C · i · A / 360 from rational {area_ha, c, tc_min, return_period, i_mm_hr} plus the
//    ditches named in `from` (a name that is no ditch's fails the run); without i_mm_hr, i of the
//    return period's row of swc.rainfall (its horner_station's rows included; a note when the
//    station gives none), then of outflow, else
//    i = (P / (25.29 + 0.094 P))² from swc.rainfall.annual_rainfall_mm. Checks: normal depth ≤
//    ditch_depth_m − freeboard_m (0) and velocity ≤ max_velocity_mps (by lining: concrete 6, wet
//    masonry 5, gabion 4, grass 2).
//  - culverts: inlet control HW = D/2 + (q / (0.6 A))² / 2g; outlet control
//    HW = max(TW, D) + (1 + ke + 2g·n²·L / R^(4/3)) · V² / 2g above the outlet invert (ke 0.5);
//    checks HW/D ≤ hw_d_max (1.2) and HW ≤ allowable_hw_elev.
//  - 2D flood cases pre/post: SCS excess Q = (P − 0.2S)² / (P + 0.8S), S = 25400 / CN − 254, of
//    the cumulative rain_mm_hr, leaving the site area at once; a flux line carries it × the share of
//    the site_polygon's perimeter that its path spans on the boundary or across the site (all of
//    it without a polygon); sewer nodes share it equally, a link carries all that enters upstream
//    of it, head = invert + D · Q / Qfull (at most the rim); outflow.pond routes it when there is
//    one; offsite depth =
//    (n · q / √S)^0.6 with q = the site's (or pond's) peak / √area, S = flood2d.slope (0.01); the
//    post case fails (a check row) when it is deeper than pre by more than increase_tolerance_m (0).
//  - slopes and walls: checks of the section results (governing FS ≥ min_fs, each wall case's own).
//  - scenarios and sweeps: the project again with their set/unset; metrics of the 10-year (else
//    the last) routed event, detention FS, lowest slope FS, offsite depth and the NG count; a
//    scenario path that resolves to nothing (a set path's table or element, an unset path) gives
//    the row an error naming it.
#include "core.h"

#include <algorithm>
#include <array>
#include <cmath>
#include <functional>
#include <map>
#include <set>
#include <sstream>

namespace hy {

namespace {

constexpr double kG = 9.81;
constexpr double kPi = 3.14159265358979323846;
using T3 = std::array<std::string, 3>;  // zh, en, ja

bool has_num(const json& j, const std::string& key) {
    const json* v = j.is_object() ? find(j, key) : nullptr;
    return v && v->is_number();
}
// The i-th number of a point [x, y, …]; 0 when it is missing.
double xy(const json& p, size_t i) { return p.is_array() && p.size() > i && p[i].is_number() ? p[i].get<double>() : 0; }
double r3(double v) { return std::round(v * 1000) / 1000; }
std::string fmt(double v, int digits = 3) {
    std::ostringstream os;
    os.setf(std::ios::fixed);
    os.precision(digits);
    os << v;
    return os.str();
}
double vmax(const std::vector<double>& v) { return v.empty() ? 0 : *std::max_element(v.begin(), v.end()); }
json rounded(const std::vector<double>& v) {
    json a = json::array();
    for (double x : v) a.push_back(r3(x));
    return a;
}

json check(bool ok, const std::string& code, const std::string& category, const T3& group, const T3& item,
           const T3& detail, double value, const std::string& op, double limit, const std::string& unit,
           const std::vector<std::string>& paths) {
    return {{"verdict", ok ? "OK" : "NG"}, {"group", group[0]}, {"item", item[0]}, {"detail", detail[0]},
            {"group_en", group[1]}, {"item_en", item[1]}, {"detail_en", detail[1]},
            {"group_ja", group[2]}, {"item_ja", item[2]}, {"detail_ja", detail[2]},
            {"code", code}, {"category", category}, {"value", r3(value)}, {"op", op}, {"limit", r3(limit)},
            {"unit", unit}, {"paths", paths}};
}
T3 cmp_text(double v, const std::string& op, double limit, const std::string& unit) {
    std::string s = fmt(v) + (op == "ge" ? " ≥ " : " ≤ ") + fmt(limit) + (unit.empty() ? "" : " " + unit);
    return {s, s, s};
}

// ---- rainfall and runoff ---------------------------------------------------------------------
struct Rain {
    int rp = 0;
    double a = 0, b = 0, c = 0, i = -1;
    double at(double tmin) const { return i >= 0 ? i : a / std::pow(std::max(tmin + b, 1e-6), c); }
};

std::vector<Rain> rains(const json& of) {
    std::map<int, Rain> byRp;
    for (auto& h : arr(of, "horner")) {
        Rain r{(int)num(h, "return_period", 0), num(h, "a", 0), num(h, "b", 0), num(h, "c", 0)};
        if (r.rp > 0) byRp[r.rp] = r;
    }
    for (auto& h : arr(of, "rainfall")) {
        Rain r{(int)num(h, "return_period", 0)};
        r.i = num(h, "i_mm_hr", 0);
        if (r.rp > 0) byRp[r.rp] = r;
    }
    std::vector<Rain> out;
    for (auto& [rp, r] : byRp) out.push_back(r);
    return out;
}

double runoff_c(const json& of, const std::string& side) {
    for (auto k : {"c_" + side, side + ".c"})
        if (has_num(of, k)) return num(of, k, 0);
    for (auto k : {"cn_" + side, side + ".cn", side + "_cn", std::string("cn")})
        if (has_num(of, k)) return num(of, k, 0) / 100.0;
    return side == "pre" ? 0.5 : 0.9;
}

double kirpich(double lengthM, double slopePct) {
    return 0.0195 * std::pow(std::max(lengthM, 0.0), 0.77) * std::pow(std::max(slopePct / 100.0, 1e-4), -0.385);
}

double tc_min(const json& of, const std::string& side) {
    if (has_num(of, "tc_hr")) return num(of, "tc_hr", 0) * 60;
    if (has_num(of, side + ".tc_min")) return num(of, side + ".tc_min", 10);
    double t = 0;
    for (auto& [k, seg] : obj(of, side + ".tc").items())
        if (seg.is_object()) t += kirpich(num(seg, "length_m", 0), num(seg, "slope_pct", 1));
    return t > 0 ? std::max(t, 5.0) : 10;
}

// Triangular hydrograph: rises to qp at tc, back to 0 at 2 tc.
std::vector<double> triangle(double qp, double tc, double dtMin, size_t n) {
    std::vector<double> q(n);
    for (size_t k = 0; k < n; ++k) {
        double t = k * dtMin;
        q[k] = t <= tc ? qp * t / tc : t <= 2 * tc ? qp * (2 * tc - t) / tc : 0;
    }
    return q;
}

// ---- ponds -----------------------------------------------------------------------------------
struct Outlet {
    std::string type, name, shape;
    double invert = 0, d = 0, w = 0, h = 0, cd = 0.6, crest = 0, length = 0, cw = 1.84;
    double area() const { return shape == "rectangular" ? w * h : kPi * d * d / 4; }
    double centre() const { return invert + (shape == "rectangular" ? h : d) / 2; }
    double q(double stage) const {
        if (type == "weir") return stage > crest ? cw * length * std::pow(stage - crest, 1.5) : 0;
        double rise = shape == "rectangular" ? h : d, f = std::min(1.0, (stage - invert) / std::max(rise, 1e-6));
        if (stage <= invert) return 0;
        return f < 1 ? cd * area() * f * std::sqrt(kG * (stage - invert)) : cd * area() * std::sqrt(2 * kG * (stage - centre()));
    }
};

struct Pond {
    std::string name, path;
    double bottom = 0, top = 0, freeboard = 0, initDepth = 0, L = 0, W = 0, z = 0, area = 0;
    std::vector<std::pair<double, double>> curve;  // elevation, area
    std::vector<Outlet> outlets;

    double volume(double stage) const {
        double h = std::max(0.0, stage - bottom);
        if (curve.size() >= 2) {
            double v = 0;
            for (size_t k = 1; k < curve.size(); ++k) {
                double e0 = curve[k - 1].first, e1 = curve[k].first;
                if (stage <= e0 || e1 <= e0) continue;
                double e = std::min(stage, e1), a1 = curve[k - 1].second + (curve[k].second - curve[k - 1].second) * (e - e0) / (e1 - e0);
                v += (curve[k - 1].second + a1) / 2 * (e - e0);
            }
            return v;
        }
        if (L > 0 && W > 0) return L * W * h + z * (L + W) * h * h + 4.0 / 3.0 * z * z * h * h * h;
        return area * h;
    }
    double stage_of(double v) const {
        double lo = bottom, hi = top;
        for (int k = 0; k < 50; ++k) {
            double mid = (lo + hi) / 2;
            (volume(mid) < v ? lo : hi) = mid;
        }
        return (lo + hi) / 2;
    }
    double outflow(double stage) const {
        double q = 0;
        for (auto& o : outlets) q += o.q(stage);
        return q;
    }
    const Outlet* orifice(const std::string& name) const {
        for (auto& o : outlets)
            if (o.type != "weir" && (name.empty() || o.name == name)) return &o;
        return name.empty() ? nullptr : orifice("");
    }
};

Pond read_pond(const json& p, const std::string& path) {
    Pond k;
    k.path = path;
    k.name = text(p, "name", path);
    k.bottom = num(p, "bottom_elev", 0);
    k.top = num(p, "top_elev", k.bottom + 2);
    k.freeboard = num(p, "freeboard_m", 0);
    k.initDepth = num(p, "initial_depth_m", 0);
    auto dim = [&](const char* key) { return has_num(p, key) ? num(p, key, 0) : num(p, std::string("storage.") + key, 0); };
    k.L = dim("length_m");
    k.W = dim("width_m");
    k.z = dim("side_slope");
    k.area = dim("area_m2");
    for (auto& e : arr(p, "storage.curve"))
        if (e.is_array() && e.size() >= 2 && e[0].is_number() && e[1].is_number()) k.curve.emplace_back(e[0].get<double>(), e[1].get<double>());
    for (auto& o : arr(p, "outlets")) {
        Outlet x;
        x.type = text(o, "type", text(o, "kind", "orifice"));
        x.name = text(o, "name");
        x.shape = text(o, "shape", "circular");
        x.invert = num(o, "invert_elev", k.bottom);
        x.d = num(o, "diameter_m", 0);
        x.w = num(o, "width_m", 0);
        x.h = num(o, "height_m", 0);
        x.cd = num(o, "cd", 0.6);
        x.crest = num(o, "crest_elev", k.top);
        x.length = num(o, "length_m", 0);
        x.cw = num(o, "cw", 1.84);
        k.outlets.push_back(x);
    }
    return k;
}

struct Routed {
    std::vector<double> out, stage, spill;
    double peak = 0, tPeakMin = 0, maxStage = 0, maxVolume = 0, spillM3 = 0, wetS = 0;
    bool overtopped = false;
};

Routed route(const Pond& p, const std::vector<double>& in, double dtS) {
    Routed r;
    double vTop = p.volume(p.top), s = p.volume(p.bottom + p.initDepth);
    double stage = p.stage_of(s);
    r.maxVolume = s;
    r.maxStage = stage;
    const int sub = 10;
    double h = dtS / sub;
    for (size_t k = 0; k < in.size(); ++k) {
        double spill = 0, o = 0;
        for (int m = 0; m < sub; ++m) {
            o = std::min(p.outflow(stage), in[k] + s / h);
            s = std::max(0.0, s + (in[k] - o) * h);
            spill = 0;
            if (s > vTop) { spill = (s - vTop) / h; s = vTop; r.overtopped = true; }
            stage = p.stage_of(s);
        }
        r.out.push_back(o + spill);
        r.spill.push_back(spill);
        r.stage.push_back(stage);
        r.spillM3 += spill * dtS;
        if (stage > p.bottom + 0.01) r.wetS += dtS;
        if (o + spill > r.peak) { r.peak = o + spill; r.tPeakMin = k * dtS / 60; }
        r.maxStage = std::max(r.maxStage, stage);
        r.maxVolume = std::max(r.maxVolume, s);
    }
    return r;
}

// ---- open channels ---------------------------------------------------------------------------
struct Flow { double depth = 0, area = 0, velocity = 0, froude = 0; };

// Area, wetted perimeter and top width of a section at depth y.
std::array<double, 3> section_apt(const json& sec, double y) {
    std::string shape = text(sec, "shape", "rectangular");
    if (shape == "circular") {
        double d = num(sec, "diameter", num(sec, "diameter_m", 1)), yy = std::min(y, d * 0.999);
        double th = 2 * std::acos(1 - 2 * yy / d);
        return {d * d / 8 * (th - std::sin(th)), d * th / 2, d * std::sin(th / 2)};
    }
    if (shape == "trapezoidal") {
        double b = num(sec, "bottom_width", 0), zl = num(sec, "side_slope_left", 0), zr = num(sec, "side_slope_right", 0);
        return {b * y + (zl + zr) / 2 * y * y, b + y * (std::sqrt(1 + zl * zl) + std::sqrt(1 + zr * zr)), b + (zl + zr) * y};
    }
    double b = num(sec, "width", num(sec, "bottom_width", 1));
    return {b * y, b + 2 * y, b};
}

Flow normal_flow(const json& sec, double n, double slope, double q) {
    Flow f;
    if (q <= 0) return f;
    auto qOf = [&](double y) {
        auto [a, p, t] = section_apt(sec, y);
        return p > 0 ? a * std::pow(a / p, 2.0 / 3.0) * std::sqrt(std::max(slope, 1e-6)) / std::max(n, 1e-4) : 0;
    };
    double lo = 0, hi = 0.1;
    while (qOf(hi) < q && hi < 100) hi *= 2;
    for (int k = 0; k < 60; ++k) {
        double mid = (lo + hi) / 2;
        (qOf(mid) < q ? lo : hi) = mid;
    }
    auto [a, p, t] = section_apt(sec, hi);
    f.depth = hi;
    f.area = a;
    f.velocity = a > 0 ? q / a : 0;
    f.froude = a > 0 && t > 0 ? f.velocity / std::sqrt(kG * a / t) : 0;
    return f;
}

// ---- the parts of the results ----------------------------------------------------------------
struct Ctx {
    const json& doc;
    json& results;
    json& checks;
    json notes = json::array();
};

// outflow: runoff, routing, volume check, orifice sizing, receiving water; pond_optimize.
void add_outflow(Ctx& c) {
    const json& of = obj(c.doc, "outflow");
    if (of.empty()) return;
    double areaHa = num(of, "area_ha", 0), dtS = num(of, "dt_s", 60), dtMin = dtS / 60;
    double cPre = runoff_c(of, "pre"), cPost = runoff_c(of, "post");
    double tcPre = tc_min(of, "pre"), tcPost = tc_min(of, "post");
    size_t n = (size_t)std::ceil(std::max(180.0, 4 * std::max(tcPre, tcPost)) / dtMin) + 1;
    auto rs = rains(of);
    json notes = json::array();
    if (rs.empty()) notes.push_back("未輸入降雨強度（outflow.horner），無法計算逕流");
    if (areaHa <= 0) notes.push_back("未輸入集水面積（outflow.area_ha）");

    bool hasPond = of.contains("pond") && of["pond"].is_object();
    Pond pond = hasPond ? read_pond(of["pond"], "outflow.pond") : Pond{};
    double fsReq = num(of, "detention_fs", 1.2);
    json runoff = json::array(), routedA = json::array();
    std::map<int, std::vector<double>> postQ;
    std::map<int, double> prePeak, outPeak;
    const Rain* design = nullptr;
    for (auto& r : rs) if (r.rp == 10) design = &r;
    if (!design && !rs.empty()) design = &rs.back();
    Routed designRoute;
    for (auto& r : rs) {
        double iPre = r.at(tcPre), iPost = r.at(tcPost);
        double qPre = cPre * iPre * areaHa / 360, qPost = cPost * iPost * areaHa / 360;
        auto pre = triangle(qPre, tcPre, dtMin, n), post = triangle(qPost, tcPost, dtMin, n);
        postQ[r.rp] = post;
        prePeak[r.rp] = qPre;
        runoff.push_back({{"return_period", r.rp}, {"t_rp", r.rp},
                          {"pre", {{"c", cPre}, {"tc_min", r3(tcPre)}, {"i_mm_hr", r3(iPre)}, {"peak_cms", r3(qPre)}, {"flow", {{"dt_s", dtS}, {"values", rounded(pre)}}}}},
                          {"post", {{"c", cPost}, {"tc_min", r3(tcPost)}, {"i_mm_hr", r3(iPost)}, {"peak_cms", r3(qPost)}, {"flow", {{"dt_s", dtS}, {"values", rounded(post)}}}}}});
        if (!hasPond) continue;
        Routed ro = route(pond, post, dtS);
        outPeak[r.rp] = ro.peak;
        if (&r == design) designRoute = ro;
        bool pass = ro.peak <= qPre + 1e-9;
        routedA.push_back({{"return_period", r.rp}, {"t_rp", r.rp}, {"pass", pass}, {"pre_peak_cms", r3(qPre)}, {"post_peak_cms", r3(qPost)},
                           {"result", {{"outflow_cms", rounded(ro.out)}, {"stage_elev", rounded(ro.stage)}, {"peak_outflow_cms", r3(ro.peak)},
                                       {"time_of_peak_outflow_min", r3(ro.tPeakMin)}, {"max_stage_elev", r3(ro.maxStage)},
                                       {"max_storage_m3", r3(ro.maxVolume)}, {"overtopped", ro.overtopped}}}});
        std::string rp = std::to_string(r.rp);
        c.checks.push_back(check(pass, "outflow.peak." + rp, "outflow",
                                 {"出流管制", "Runoff control", "流出抑制"},
                                 {"T=" + rp + " 年滯洪後洪峰", "T=" + rp + " yr peak after detention", "T=" + rp + " 年 調整後ピーク"},
                                 cmp_text(ro.peak, "le", qPre, "cms"), ro.peak, "le", qPre, "cms",
                                 {"outflow.pond.outlets", "outflow.area_ha"}));
        if (!pass) notes.push_back("T=" + rp + " 年滯洪後洪峰 " + fmt(ro.peak) + " cms 超過開發前 " + fmt(qPre) + " cms");
    }
    json out = {{"area_ha", areaHa}, {"runoff", runoff}, {"routed", routedA}};
    if (!hasPond) notes.push_back("未設滯洪池（outflow.pond），出流未經演算");
    if (hasPond && design) {
        double v0 = pond.volume(pond.bottom + pond.initDepth), cap = pond.volume(pond.top);
        double avail = pond.volume(pond.top - pond.freeboard) - v0, used = designRoute.maxVolume - v0;
        double sf = used > 1e-9 ? avail / used : 99.0;
        bool pass = sf >= fsReq && !designRoute.overtopped;
        out["volume_check"] = {{"capacity_m3", r3(cap)}, {"available_m3", r3(avail)}, {"initial_storage_m3", r3(v0)},
                               {"used_10yr_m3", r3(used)}, {"return_period", design->rp}, {"safety_factor", r3(sf)},
                               {"required_fs", fsReq}, {"overtopped", designRoute.overtopped}, {"pass", pass}};
        c.checks.push_back(check(pass, "outflow.detention_fs", "outflow", {"出流管制", "Runoff control", "流出抑制"},
                                 {"滯洪體積安全係數", "Detention volume safety factor", "洪水調節容量の安全率"},
                                 cmp_text(sf, "ge", fsReq, ""), sf, "ge", fsReq, "",
                                 {"outflow.pond.top_elev", "outflow.pond.storage", "outflow.detention_fs"}));
        double freeboard = pond.top - designRoute.maxStage;
        bool fbOk = freeboard >= pond.freeboard - 1e-9 && !designRoute.overtopped;
        c.checks.push_back(check(fbOk, "outflow.pond.freeboard", "outflow", {"出流管制", "Runoff control", "流出抑制"},
                                 {"滯洪池出水高", "Pond freeboard", "調整池の余裕高"},
                                 cmp_text(freeboard, "ge", pond.freeboard, "m"), freeboard, "ge", pond.freeboard, "m",
                                 {"outflow.pond.top_elev", "outflow.pond.freeboard_m"}));
        if (designRoute.overtopped) notes.push_back("滯洪池溢頂（T=" + std::to_string(design->rp) + " 年）");
        if (const Outlet* o = pond.orifice(text(of, "size_orifice")); o && !rs.empty()) {
            double head = std::max(pond.top - pond.freeboard - o->invert, 0.01), best = 1e9;
            int gov = 0;
            for (auto& r : rs) {
                double d = std::sqrt(4 * prePeak[r.rp] / (kPi * o->cd * std::sqrt(2 * kG * head)));
                if (d < best) { best = d; gov = r.rp; }
            }
            out["orifice_sizing"] = {{"outlet", o->name}, {"diameter_m", r3(best)}, {"governing_return_period", gov},
                                     {"design_head_m", r3(head)}, {"q_allow_cms", r3(prePeak[gov])}};
        }
    }
    // Receiving water: Manning normal depth at each section for every return period's release.
    const json& rc = obj(of, "receiving_channel");
    if (!arr(rc, "sections").empty()) {
        json recv = json::array();
        for (auto& r : rs) {
            double q = (outPeak.count(r.rp) ? outPeak[r.rp] : vmax(postQ[r.rp])) + num(rc, "base_q_cms", 0);
            json rows = json::array();
            const json& secs = arr(rc, "sections");
            for (size_t k = 0; k < secs.size(); ++k) {
                const json& s = secs[k];
                double inv = num(s, "invert_elev", 0), slope = num(s, "slope", num(rc, "slope", 0));
                if (slope <= 0 && k > 0 && num(s, "reach_length_m", 0) > 0)
                    slope = std::abs(num(secs[k - 1], "invert_elev", 0) - inv) / num(s, "reach_length_m", 1);
                Flow f = normal_flow(obj(s, "section"), num(s, "n", num(rc, "n", 0.035)), slope > 0 ? slope : 0.001, q);
                rows.push_back({{"id", text(s, "id", "XS" + std::to_string(k + 1))}, {"invert_elev", inv}, {"wsel", r3(inv + f.depth)},
                                {"depth_m", r3(f.depth)}, {"velocity_mps", r3(f.velocity)}, {"q_cms", r3(q)}});
            }
            recv.push_back({{"return_period", r.rp}, {"flood_elev", rows.empty() ? 0.0 : rows[0]["wsel"].get<double>()}, {"profile", {{"rows", rows}}}});
        }
        out["receiving"] = recv;
    }
    out["notes"] = notes;
    c.results["outflow"] = out;

    // Pond optimiser: every depth × bottom width × bottom length of outflow.optimize, its orifice
    // sized for the allowed release at full depth; the cheapest (excavated volume × cost_per_m3)
    // whose routed peak stays under the allowed release without overtopping is best.
    const json& opt = obj(of, "optimize");
    if (!opt.empty() && hasPond && !rs.empty()) {
        int rp = (int)num(opt, "return_period", design->rp);
        if (!postQ.count(rp)) rp = design->rp;
        double qa = prePeak[rp], unit = num(opt, "cost_per_m3", 1);
        auto list = [&](const char* key, double def) {
            std::vector<double> v;
            for (auto& x : arr(opt, key)) if (x.is_number()) v.push_back(x.get<double>());
            if (v.empty()) v.push_back(def);
            return v;
        };
        json cands = json::array(), best, bestRoute;
        double bestCost = 1e300;
        for (double d : list("depths_m", pond.top - pond.bottom))
            for (double w : list("bottom_widths_m", pond.W > 0 ? pond.W : 10))
                for (double l : list("bottom_lengths_m", pond.L > 0 ? pond.L : 10)) {
                    Pond p = pond;
                    p.curve.clear();
                    p.L = l; p.W = w; p.top = p.bottom + d; p.freeboard = 0; p.initDepth = 0;
                    Outlet o;
                    o.invert = p.bottom;
                    o.d = std::sqrt(4 * qa / (kPi * o.cd * std::sqrt(2 * kG * std::max(d, 0.01))));
                    p.outlets = {o};
                    Routed ro = route(p, postQ[rp], dtS);
                    bool feasible = ro.peak <= qa * 1.001 && !ro.overtopped;
                    double cost = p.volume(p.top) * unit;
                    json cj = {{"depth_m", d}, {"bottom_width_m", w}, {"bottom_length_m", l}, {"orifice_diameter_m", r3(o.d)},
                               {"cost", r3(cost)}, {"peak_outflow_cms", r3(ro.peak)}, {"feasible", feasible}};
                    cands.push_back(cj);
                    double rank = cost + (feasible ? 0 : 1e200);
                    if (rank < bestCost) {
                        bestCost = rank; best = cj;
                        bestRoute = {{"dt_s", dtS}, {"inflow_cms", rounded(postQ[rp])}, {"outflow_cms", rounded(ro.out)}, {"stage_elev", rounded(ro.stage)}};
                    }
                }
        c.results["pond_optimize"] = {{"return_period", rp},
                                      {"result", {{"q_allow_cms", r3(qa)}, {"best", best}, {"best_routing", bestRoute},
                                                  {"candidates", cands}, {"evaluations", cands.size()}}}};
    }
}

// Design intensity for a ditch or other rational-method element: its i_mm_hr, else the rows of its
// return period in swc.rainfall (a picked station's included), then in outflow, else from the annual
// rainfall. `note` tells when swc.rainfall's picked station gave no row for that return period.
double rational_i(const json& doc, const json& rat, double tc, std::string& note) {
    if (has_num(rat, "i_mm_hr")) return num(rat, "i_mm_hr", 0);
    int rp = (int)num(rat, "return_period", 0);
    for (auto& r : rains(obj(doc, "swc.rainfall")))
        if (r.rp == rp) return r.at(tc);
    if (const json& st = obj(doc, "swc.rainfall.horner_station"); !st.empty())
        note = "查無雨量站 " + text(st, "near.id", text(st, "id")) + " 之 " + std::to_string(rp) + " 年 Horner 係數（swc.rainfall.horner_station）";
    for (auto& r : rains(obj(doc, "outflow")))
        if (r.rp == rp) return r.at(tc);
    double p = num(doc, "swc.rainfall.annual_rainfall_mm", 0);
    return p > 0 ? std::pow(p / (25.29 + 0.094 * p), 2) : 0;
}

// Ditches and culverts of swc: hydraulics for the checks (and the chart rows when the section
// results do not carry them already).
void add_ditches_culverts(Ctx& c) {
    json ditchRows = json::array(), culvRows = json::array();
    const json& ditches = arr(c.doc, "swc.ditches");
    // Each ditch's own flow, then with the flows of the ditches its `from` names, whatever their
    // order in the file (a ditch already on the way up adds nothing again).
    std::vector<double> own(ditches.size());
    std::vector<std::string> notes(ditches.size());
    for (size_t k = 0; k < ditches.size(); ++k) {
        const json& rat = obj(ditches[k], "rational");
        own[k] = has_num(ditches[k], "design_q_cms")
                     ? num(ditches[k], "design_q_cms", 0)
                     : num(rat, "c", 0) * rational_i(c.doc, rat, num(rat, "tc_min", 10), notes[k]) * num(rat, "area_ha", 0) / 360;
    }
    std::vector<bool> onWay(ditches.size());
    std::function<double(size_t)> total = [&](size_t k) {
        onWay[k] = true;
        double q = own[k];
        for (auto& up : arr(ditches[k], "from"))
            if (up.is_string()) {
                std::string u = up.get<std::string>();
                auto o = std::find_if(ditches.begin(), ditches.end(), [&](const json& x) { return text(x, "name") == u; });
                if (o == ditches.end())
                    throw std::runtime_error("排水溝 " + text(ditches[k], "name", "#" + std::to_string(k + 1)) + "：上游溝段「" + u + "」不存在");
                if (!onWay[o - ditches.begin()]) q += total(o - ditches.begin());
            }
        onWay[k] = false;
        return q;
    };
    // Lining defaults of the largest velocity (m/s); a ditch's max_velocity_mps overrides them.
    static const std::map<std::string, double> vmaxLining = {{"concrete", 6.0}, {"reinforced_concrete", 6.0},
                                                             {"wet_masonry", 5.0}, {"gabion", 4.0}, {"grass", 2.0}};
    for (size_t k = 0; k < ditches.size(); ++k) {
        const json& d = ditches[k];
        std::string name = text(d, "name", "#" + std::to_string(k + 1)), path = "swc.ditches." + std::to_string(k);
        double q = total(k);
        Flow f = normal_flow(obj(d, "section"), num(d, "n", 0.015), num(d, "slope", 0.01), q);
        double depth = num(d, "ditch_depth_m", std::max(0.3, f.depth * 1.5)), fb = num(d, "freeboard_m", 0);
        std::string lining = text(d, "lining.type", "concrete");
        double vlim = num(d, "max_velocity_mps", vmaxLining.count(lining) ? vmaxLining.at(lining) : 6.0);
        bool depthOk = f.depth <= depth - fb, velOk = f.velocity <= vlim;
        T3 grp = {"排水溝", "Ditches", "排水路"};
        c.checks.push_back(check(depthOk, "swc.ditch.depth", "ditch", grp, {name + " 通水深", name + " flow depth", name + " 水深"},
                                 cmp_text(f.depth, "le", depth - fb, "m"), f.depth, "le", depth - fb, "m",
                                 {path + ".ditch_depth_m", path + ".section", path + ".slope"}));
        c.checks.push_back(check(velOk, "swc.ditch.velocity", "ditch", grp, {name + " 流速", name + " velocity", name + " 流速"},
                                 cmp_text(f.velocity, "le", vlim, "m/s"), f.velocity, "le", vlim, "m/s",
                                 {path + ".slope", path + ".lining"}));
        json row = {{"name", name}, {"design_q_cms", r3(q)}, {"normal_depth_m", r3(f.depth)}, {"velocity_mps", r3(f.velocity)},
                    {"froude", r3(f.froude)}, {"ditch_depth_m", depth},
                    {"checks", json::array({{{"item", "depth"}, {"pass", depthOk}, {"value", r3(f.depth)}, {"limit", depth - fb}},
                                            {{"item", "velocity"}, {"pass", velOk}, {"value", r3(f.velocity)}, {"limit", vlim}}})}};
        if (!notes[k].empty()) row["note"] = notes[k];
        ditchRows.push_back(json::array({row}));
    }
    const json& culverts = arr(c.doc, "swc.culverts");
    for (size_t k = 0; k < culverts.size(); ++k) {
        const json& cv = culverts[k];
        std::string name = text(cv, "name", "#" + std::to_string(k + 1)), path = "swc.culverts." + std::to_string(k);
        const json& b = obj(cv, "barrel");
        bool box = text(b, "shape", "box") == "box";
        double D = box ? num(b, "rise_m", 1) : num(b, "diameter_m", 1), span = num(b, "span_m", 1);
        if (D <= 0 || span <= 0) continue;
        double A = box ? span * D : kPi * D * D / 4, P = box ? 2 * (span + D) : kPi * D, R = A / P;
        double q = num(cv, "design_q_cms", 0) / std::max(1.0, num(cv, "barrels", 1));
        double len = num(cv, "length_m", 0), nn = num(cv, "n", 0.013), ke = num(cv, "ke", 0.5);
        double zi = num(cv, "inlet_invert_elev", 0), zo = num(cv, "outlet_invert_elev", zi), tw = num(cv, "tailwater_depth_m", 0);
        double v = q / A, hv = v * v / (2 * kG), hf = 2 * kG * nn * nn * len / std::pow(R, 4.0 / 3.0) * hv;
        double inletHw = zi + D / 2 + std::pow(q / (0.6 * A), 2) / (2 * kG);
        double outletHw = zo + std::max(tw, D) + (1 + ke) * hv + hf;
        double hw = std::max(inletHw, outletHw), hwd = (hw - zi) / D, hwdMax = num(cv, "hw_d_max", 1.2);
        T3 grp = {"涵洞", "Culverts", "カルバート"};
        c.checks.push_back(check(hwd <= hwdMax, "swc.culvert.hw_d", "culvert", grp, {name + " 上游水深比 HW/D", name + " HW/D", name + " HW/D"},
                                 cmp_text(hwd, "le", hwdMax, ""), hwd, "le", hwdMax, "", {path + ".barrel", path + ".design_q_cms"}));
        if (has_num(cv, "allowable_hw_elev")) {
            double lim = num(cv, "allowable_hw_elev", 0);
            c.checks.push_back(check(hw <= lim, "swc.culvert.headwater", "culvert", grp,
                                     {name + " 上游水位", name + " headwater elevation", name + " 上流水位"},
                                     cmp_text(hw, "le", lim, "m"), hw, "le", lim, "m", {path + ".allowable_hw_elev", path + ".barrel"}));
        }
        double hglOut = zo + std::max(tw, D);
        culvRows.push_back({{"name", name}, {"control", inletHw >= outletHw ? "inlet" : "outlet"}, {"headwater_elev", r3(hw)},
                            {"design_q_cms", num(cv, "design_q_cms", 0)}, {"hw_d", r3(hwd)}, {"outlet_velocity_mps", r3(v)},
                            {"outlet_velocity_basis", "Q / A (full barrel)"},
                            {"profile", {{"length_m", len}, {"inlet_invert_elev", zi}, {"outlet_invert_elev", zo},
                                         {"inlet_crown_elev", zi + D}, {"outlet_crown_elev", zo + D},
                                         {"inlet_control_elev", r3(inletHw)}, {"outlet_control_elev", r3(outletHw)},
                                         {"tailwater_elev", zo + tw},
                                         {"hgl", json::array({json::array({0.0, r3(hglOut + hf)}), json::array({len, r3(hglOut)})})},
                                         {"egl", json::array({json::array({0.0, r3(hglOut + hf + hv)}), json::array({len, r3(hglOut + hv)})})}}}});
    }
    // The section results own results.swc; they are filled in here only where they lack them.
    if (ditchRows.empty() && culvRows.empty()) return;
    if (!c.results.contains("swc")) c.results["swc"] = {{"slopes", json::array()}, {"ditches", json::array()}};
    if (c.results["swc"].is_object()) {
        json& swc = c.results["swc"];
        if (!ditchRows.empty() && (!swc.contains("ditches") || swc["ditches"].empty())) swc["ditches"] = ditchRows;
        if (!culvRows.empty() && (!swc.contains("culverts") || swc["culverts"].empty())) swc["culverts"] = culvRows;
    }
}

// Checks of the slopes' and walls' results that the section stand-in put into results.swc.
void add_swc_result_checks(Ctx& c) {
    const json& swc = obj(c.results, "swc");
    const json& slopes = arr(swc, "slopes");
    for (size_t k = 0; k < slopes.size(); ++k) {
        const json& s = slopes[k];
        if (!has_num(s, "governing.fs")) continue;
        double fs = num(s, "governing.fs", 0), req = num(s, "min_fs", 1.5);
        std::string name = text(s, "name", "#" + std::to_string(k + 1));
        std::string code = "swc.slope." + text(s, "stage", "permanent") + "." + text(s, "case", "normal");
        c.checks.push_back(check(fs >= req, code, "slope", {"邊坡穩定", "Slope stability", "斜面安定"},
                                 {name + " 安全係數", name + " safety factor", name + " 安全率"},
                                 cmp_text(fs, "ge", req, ""), fs, "ge", req, "", {"swc.slopes." + std::to_string(k)}));
    }
    // Walls are [name, cases] pairs, gabion walls {name, cases}, MSE walls {name, design}; each case
    // (or design) carries its own checks {item, value, op, limit, pass}.
    auto part = [&](const json& checks, const std::string& name, const std::string& cname, const std::string& code,
                    const std::string& path, const T3& grp) {
        static const std::vector<std::pair<std::string, std::string>> keys = {
            {"滑動", "sliding"}, {"傾倒", "overturning"}, {"偏心", "eccentricity"}, {"承載", "bearing"}, {"抗拉", "tension"}, {"抗拔", "pullout"}};
        std::string kind = cname.find("地震") != std::string::npos ? "seismic" : "normal";
        for (auto& ch : checks) {
            std::string item = text(ch, "item"), op = text(ch, "op") == ">=" ? "ge" : "le", key = "check";
            for (auto& [zh, en] : keys) if (item.find(zh) != std::string::npos) { key = en; break; }
            double v = num(ch, "value", 0), lim = num(ch, "limit", 0);
            T3 it = {name + "（" + cname + "）" + item, name + " (" + kind + ") " + key, name + "（" + cname + "）" + item};
            c.checks.push_back(check(ch.value("pass", false), code + "." + key + "." + kind, "wall", grp, it,
                                     cmp_text(v, op, lim, ""), v, op, lim, "", {path}));
        }
    };
    const json& walls = arr(swc, "walls");
    for (size_t k = 0; k < walls.size(); ++k) {
        const json& w = walls[k];
        if (!w.is_array() || w.size() < 2 || !w[1].is_array()) continue;
        std::string name = w[0].is_string() ? w[0].get<std::string>() : "#" + std::to_string(k + 1);
        for (auto& cs : w[1])
            part(arr(cs, "checks"), name, text(cs, "case", "常時"), "swc.wall", "swc.walls." + std::to_string(k), {"擋土牆", "Retaining walls", "擁壁"});
    }
    const json& gabions = arr(swc, "gabion_walls");
    for (size_t k = 0; k < gabions.size(); ++k)
        for (auto& cs : arr(gabions[k], "cases"))
            part(arr(cs, "checks"), text(gabions[k], "name"), text(cs, "case", "常時"), "swc.gabion", "swc.gabion_walls." + std::to_string(k),
                 {"蛇籠擋土牆", "Gabion walls", "ふとん籠擁壁"});
    const json& mses = arr(swc, "mse_walls");
    for (size_t k = 0; k < mses.size(); ++k)
        part(arr(mses[k], "design.checks"), text(mses[k], "name"), "常時", "swc.mse", "swc.mse_walls." + std::to_string(k),
             {"加勁擋土牆", "MSE walls", "補強土壁"});
}

// ---- 2D flood --------------------------------------------------------------------------------
double polygon_area(const json& poly) {
    double a = 0;
    for (size_t k = 0; k < poly.size(); ++k) {
        const json& p = poly[k];
        const json& q = poly[(k + 1) % poly.size()];
        a += xy(p, 0) * xy(q, 1) - xy(q, 0) * xy(p, 1);
    }
    return std::abs(a) / 2;
}

double nearest_z(const json& doc, const json& at) {
    double best = 1e300, z = 0;
    if (!at.is_array() || at.size() < 2) return z;
    for (auto& p : arr(doc, "terrain.points"))
        if (p.is_array() && p.size() >= 3) {
            double d = std::hypot(xy(p, 0) - xy(at, 0), xy(p, 1) - xy(at, 1));
            if (d < best) { best = d; z = xy(p, 2); }
        }
    return z;
}

// The share of a site's perimeter that a flux line's path spans: only the parts of its steps that
// lie on the polygon's boundary (within 0.01 m) or inside it count; each part's ends go to their
// nearest points on the boundary and the part adds the boundary between them (the shorter way
// round). 0 for a path that meets the site nowhere; 1 without a polygon.
double boundary_share(const json& poly, const json& path) {
    size_t m = poly.size();
    std::vector<double> cum{0};  // perimeter distance at each vertex
    for (size_t k = 0; k < m; ++k)
        cum.push_back(cum.back() + std::hypot(xy(poly[(k + 1) % m], 0) - xy(poly[k], 0), xy(poly[(k + 1) % m], 1) - xy(poly[k], 1)));
    double per = cum.back();
    if (m < 3 || per <= 0) return 1;
    auto along = [&](const json& p, double* dist = nullptr) {
        double best = 1e300, at = 0;
        for (size_t k = 0; k < m; ++k) {
            double ax = xy(poly[k], 0), ay = xy(poly[k], 1), dx = xy(poly[(k + 1) % m], 0) - ax, dy = xy(poly[(k + 1) % m], 1) - ay;
            double l2 = dx * dx + dy * dy, t = l2 > 0 ? std::clamp(((xy(p, 0) - ax) * dx + (xy(p, 1) - ay) * dy) / l2, 0.0, 1.0) : 0;
            double d = std::hypot(ax + t * dx - xy(p, 0), ay + t * dy - xy(p, 1));
            if (d < best) { best = d; at = cum[k] + t * (cum[k + 1] - cum[k]); }
        }
        if (dist) *dist = best;
        return at;
    };
    auto inside = [&](const json& p) {
        bool in = false;
        for (size_t k = 0, j = m - 1; k < m; j = k++)
            if ((xy(poly[k], 1) > xy(p, 1)) != (xy(poly[j], 1) > xy(p, 1)) &&
                xy(p, 0) < xy(poly[j], 0) + (xy(p, 1) - xy(poly[j], 1)) * (xy(poly[k], 0) - xy(poly[j], 0)) / (xy(poly[k], 1) - xy(poly[j], 1)))
                in = !in;
        return in;
    };
    double span = 0;
    for (size_t k = 1; k < path.size(); ++k) {
        double x0 = xy(path[k - 1], 0), y0 = xy(path[k - 1], 1), dx = xy(path[k], 0) - x0, dy = xy(path[k], 1) - y0, l2 = dx * dx + dy * dy;
        auto at = [&](double t) { return json::array({x0 + t * dx, y0 + t * dy}); };
        // Where the step can meet or leave the boundary: its ends, its crossings with the edges'
        // lines and its nearest points to the vertices.
        std::vector<double> ts{0, 1};
        for (size_t e = 0; e < m; ++e) {
            double ax = xy(poly[e], 0), ay = xy(poly[e], 1), ex = xy(poly[(e + 1) % m], 0) - ax, ey = xy(poly[(e + 1) % m], 1) - ay;
            if (double den = dx * ey - dy * ex; den != 0) ts.push_back(std::clamp(((ax - x0) * ey - (ay - y0) * ex) / den, 0.0, 1.0));
            if (l2 > 0) ts.push_back(std::clamp(((ax - x0) * dx + (ay - y0) * dy) / l2, 0.0, 1.0));
        }
        std::sort(ts.begin(), ts.end());
        for (size_t i = 1; i < ts.size(); ++i) {
            if (ts[i] <= ts[i - 1]) continue;
            json mid = at((ts[i - 1] + ts[i]) / 2);
            double off;
            along(mid, &off);
            if (off > 0.01 && !inside(mid)) continue;
            double d = std::fabs(along(at(ts[i])) - along(at(ts[i - 1])));
            span += std::min(d, per - d);
        }
    }
    return std::min(span / per, 1.0);
}

void add_flood2d(Ctx& c) {
    const json& fl = obj(c.doc, "flood2d");
    if (fl.empty()) return;
    double area = polygon_area(arr(fl, "site_polygon"));
    if (area <= 0) area = num(fl, "area_m2", num(c.doc, "outflow.area_ha", 0) * 1e4);
    std::vector<double> rain;
    for (auto& v : arr(fl, "rain_mm_hr")) if (v.is_number()) rain.push_back(v.get<double>());
    double rainDt = num(fl, "rain_dt_min", 10), stepMin = num(fl, "output_interval_min", 5);
    double duration = num(fl, "duration_hr", rain.size() * rainDt / 60) * 60;
    size_t n = (size_t)std::floor(duration / stepMin) + 1;
    double slope = num(fl, "slope", 0.01), tol = num(fl, "increase_tolerance_m", 0);

    // The sewer network's geometry, shared by both cases.
    const json& nodesIn = arr(fl, "network.nodes");
    const json& linksIn = arr(fl, "network.links");
    std::map<std::string, size_t> nodeIx;
    std::vector<double> rim, invert;
    for (size_t k = 0; k < nodesIn.size(); ++k) {
        const json& nd = nodesIn[k];
        nodeIx[text(nd, "id")] = k;
        double r = has_num(nd, "rim") ? num(nd, "rim", 0) : nearest_z(c.doc, nd.value("at", json()));
        rim.push_back(r);
        invert.push_back(has_num(nd, "invert_elev") ? num(nd, "invert_elev", 0) : r - num(nd, "depth_m", 1.5));
    }
    struct Link { std::string id, from, to; size_t f, t; double len, d, qfull; };
    std::vector<Link> links;
    for (auto& l : linksIn) {
        Link x{text(l, "id"), text(l, "from"), text(l, "to"), 0, 0, 0, 0, 0};
        if (!nodeIx.count(x.from) || !nodeIx.count(x.to)) continue;
        x.f = nodeIx[x.from]; x.t = nodeIx[x.to];
        const json &a = nodesIn[x.f].value("at", json()), &b = nodesIn[x.t].value("at", json());
        double dist = a.is_array() && b.is_array() && a.size() >= 2 && b.size() >= 2
                          ? std::hypot(xy(a, 0) - xy(b, 0), xy(a, 1) - xy(b, 1)) : 50;
        x.len = num(l, "length_m", dist);
        x.d = num(l, "diameter_m", num(l, "rise_m", 0.6));
        double s = std::max((invert[x.f] - invert[x.t]) / std::max(x.len, 1e-6), 0.001);
        x.qfull = kPi * x.d * x.d / 4 * std::pow(x.d / 4, 2.0 / 3.0) * std::sqrt(s) / num(l, "n", 0.013);
        links.push_back(x);
    }
    // Share of the site's flow that each link carries: its upstream inlet nodes over all inlets.
    std::vector<bool> inlet(nodesIn.size());
    size_t inlets = 0;
    for (size_t k = 0; k < nodesIn.size(); ++k)
        if (text(nodesIn[k], "kind") != "outfall") { inlet[k] = true; ++inlets; }
    std::vector<double> share;
    for (auto& l : links) {
        std::set<size_t> seen;
        std::function<void(size_t)> up = [&](size_t node) {
            if (!seen.insert(node).second) return;
            for (auto& m : links) if (m.t == node) up(m.f);
        };
        up(l.f);
        size_t cnt = 0;
        for (size_t s : seen) cnt += inlet[s];
        share.push_back(inlets ? (double)cnt / inlets : 0);
    }

    bool hasPond = c.doc.contains("outflow") && obj(c.doc, "outflow").contains("pond");
    Pond pond = hasPond ? read_pond(c.doc["outflow"]["pond"], "outflow.pond") : Pond{};
    json cases = json::array();
    std::vector<double> depths;
    for (auto key : {"pre", "post"}) {
        std::string k = key;
        double cn = num(fl, k + ".cn", num(fl, "cn", k == "pre" ? 70 : 90)), manning = num(fl, k + ".manning_n", num(fl, "manning_n", 0.035));
        double S = 25400 / std::max(cn, 1.0) - 254, p = 0;
        auto excess = [&](double P) { return P > 0.2 * S ? (P - 0.2 * S) * (P - 0.2 * S) / (P + 0.8 * S) : 0; };
        std::vector<double> q(n), tS(n);
        for (size_t s = 0; s < n; ++s) {
            double t0 = s == 0 ? 0 : (s - 1) * stepMin, t1 = s * stepMin, p0 = p;
            for (double t = t0; t < t1 - 1e-9; t += 1) {  // 1-minute rain accumulation
                size_t ri = (size_t)(t / rainDt);
                if (ri < rain.size()) p += rain[ri] / 60;
            }
            q[s] = s == 0 ? 0 : (excess(p) - excess(p0)) / 1000 * area / (stepMin * 60);
            tS[s] = t1 * 60;
        }
        std::string name = k == "pre" ? "開發前" : "開發後";
        json flux = json::array();
        size_t fi = 0;
        for (auto& line : arr(fl, "flux_lines")) {
            double part = boundary_share(arr(fl, "site_polygon"), arr(line, "path")), vol = 0, pk = 0, tp = 0;
            std::vector<double> lq(n);
            for (size_t s = 0; s < n; ++s) { lq[s] = q[s] * part; vol += lq[s] * stepMin * 60; if (lq[s] > pk) { pk = lq[s]; tp = tS[s]; } }
            flux.push_back({{"name", text(line, "name", "#" + std::to_string(++fi))}, {"t_s", std::vector<double>(tS.begin() + 1, tS.end())},
                            {"q_cms", rounded(std::vector<double>(lq.begin() + 1, lq.end()))},
                            {"peak_cms", r3(pk)}, {"t_peak_s", tp}, {"net_volume_m3", r3(vol)}});
        }
        json ponds = json::array();
        double qOut = vmax(q);
        if (hasPond) {
            Routed ro = route(pond, q, stepMin * 60);
            qOut = ro.peak;
            std::vector<double> o(n);
            for (size_t s = 0; s < n; ++s) o[s] = ro.out[s] - ro.spill[s];
            ponds.push_back({{"name", pond.name}, {"t_storm_s", tS}, {"inflow_cms", rounded(q)}, {"outflow_cms", rounded(o)},
                             {"overflow_cms", rounded(ro.spill)}, {"stage_elev", rounded(ro.stage)}, {"peak_outflow_cms", r3(ro.peak)},
                             {"max_stage_elev", r3(ro.maxStage)}, {"overflow_m3", r3(ro.spillM3)}, {"submerged_s", ro.wetS}});
        }
        double depth = area > 0 ? std::pow(manning * qOut / std::sqrt(area) / std::sqrt(slope), 0.6) : 0;
        depths.push_back(depth);
        json cj = {{"key", k}, {"name", name}, {"offsite_max_depth_m", r3(depth)}, {"peak_cms", r3(vmax(q))},
                   {"flux_lines", flux}, {"ponds", ponds}};
        if (!nodesIn.empty()) {
            std::vector<double> tMin(n);
            for (size_t s = 0; s < n; ++s) tMin[s] = s * stepMin;
            json heads = json::array(), qs = json::array(), nodesOut = json::array(), linksOut = json::array();
            std::vector<std::vector<double>> lq;
            for (size_t li = 0; li < links.size(); ++li) {
                std::vector<double> v(n);
                for (size_t s = 0; s < n; ++s) v[s] = q[s] * share[li];
                lq.push_back(v);
                qs.push_back(rounded(v));
                linksOut.push_back({{"id", links[li].id}, {"from", links[li].from}, {"to", links[li].to}, {"z_from", r3(invert[links[li].f])},
                                    {"z_to", r3(invert[links[li].t])}, {"rise_m", links[li].d}, {"length_m", r3(links[li].len)},
                                    {"q_full_cms", r3(links[li].qfull)}, {"max_q_cms", r3(vmax(v))}});
            }
            for (size_t k2 = 0; k2 < nodesIn.size(); ++k2) {
                int li = -1;
                for (size_t m = 0; m < links.size() && li < 0; ++m) if (links[m].f == k2) li = (int)m;
                for (size_t m = 0; m < links.size() && li < 0; ++m) if (links[m].t == k2) li = (int)m;
                std::vector<double> h(n, invert[k2]);
                if (li >= 0)
                    for (size_t s = 0; s < n; ++s)
                        h[s] = std::min(rim[k2], invert[k2] + links[li].d * lq[li][s] / std::max(links[li].qfull, 1e-9));
                heads.push_back(rounded(h));
                nodesOut.push_back({{"id", text(nodesIn[k2], "id")}, {"rim", r3(rim[k2])}, {"invert_elev", r3(invert[k2])}, {"max_head", r3(vmax(h))}});
            }
            cj["network"] = {{"nodes", nodesOut}, {"links", linksOut}, {"series", {{"t_min", tMin}, {"head", heads}, {"q", qs}}}};
        }
        cases.push_back(cj);
    }
    double inc = depths[1] - depths[0];
    json f2 = {{"site_area_m2", r3(area)}, {"cases", cases},
               {"comparisons", json::array({{{"case", "開發後"}, {"max_increase_m", r3(inc)}, {"tolerance_m", tol},
                                              {"increased_area_m2", inc > 0 ? r3(area) : 0.0}, {"pass", inc <= tol}}})},
               {"notes", json::array()}};
    if (has_num(fl, "return_period")) f2["return_period"] = (int)num(fl, "return_period", 0);
    c.results["flood2d"] = f2;
    c.checks.push_back(check(inc <= tol, "flood2d.offsite_increase", "flood2d", {"二維淹水", "2D flood", "二次元氾濫"},
                             {"開發後場外最大水深增加", "Off-site max depth increase after development", "開発後の敷地外最大水深増加"},
                             cmp_text(inc, "le", tol, "m"), inc, "le", tol, "m",
                             {"flood2d.increase_tolerance_m", "flood2d.post.cn", "flood2d.rain_mm_hr"}));
}

// ---- quantities ------------------------------------------------------------------------------
void add_quantities(Ctx& c) {
    json q = json::object();
    auto put = [&](const char* key, const std::string& label, double v, const char* unit) {
        if (v > 0) q[key] = {{"label", label}, {"value", r3(v)}, {"unit", unit}};
    };
    auto sum = [&](const char* path, const char* key) {
        double s = 0;
        for (auto& e : arr(c.doc, path)) s += num(e, key, 0);
        return s;
    };
    put("catchment_area_ha", "集水面積", num(c.doc, "outflow.area_ha", 0), "ha");
    if (c.doc.contains("outflow") && obj(c.doc, "outflow").contains("pond")) {
        Pond p = read_pond(c.doc["outflow"]["pond"], "outflow.pond");
        put("pond_volume_m3", "滯洪池容量", p.volume(p.top), "m³");
        put("pond_excavation_m3", "滯洪池開挖", p.volume(p.top), "m³");
    }
    double swcPonds = 0;
    for (auto& e : arr(c.doc, "swc.ponds")) { Pond p = read_pond(e, ""); swcPonds += p.volume(p.top); }
    put("swc_pond_volume_m3", "水保滯洪沉砂池容量", swcPonds, "m³");
    put("ditch_length_m", "排水溝長度", sum("swc.ditches", "length_m"), "m");
    put("culvert_length_m", "涵洞長度", sum("swc.culverts", "length_m"), "m");
    put("wall_length_m", "擋土牆長度", sum("swc.walls", "length_m"), "m");
    put("site_area_m2", "基地面積", polygon_area(arr(c.doc, "flood2d.site_polygon")), "m²");
    double pipes = 0;
    if (c.results.contains("flood2d"))
        for (auto& cs : c.results["flood2d"]["cases"]) {
            for (auto& l : arr(cs, "network.links")) pipes += num(l, "length_m", 0);
            break;
        }
    put("pipe_length_m", "雨水下水道管長", pipes, "m");
    c.results["quantities"] = q;
}

// ---- scenarios and sweeps --------------------------------------------------------------------
// The metrics of one run of the project with overrides {set, unset}.
json run_metrics(const json& doc, const json& overrides) {
    json ov = overrides;
    if (!ov.contains("unset") || !ov["unset"].is_array()) ov["unset"] = json::array();
    ov["unset"].push_back("scenarios");
    ov["unset"].push_back("sweeps");
    json d = apply_overrides(doc, ov.dump());
    json env = {{"results", {{"input", d}}}, {"checks", json::array()}};
    add_section_results(d, env);
    add_geotech_results(d, env);
    add_hydro_results(d, env);
    json m = json::object();
    const json& r = env["results"];
    for (auto& rt : arr(r, "outflow.routed"))
        if (rt.value("return_period", 0) == 10 || &rt == &arr(r, "outflow.routed").back()) {
            m["post_peak_cms"] = rt["post_peak_cms"];
            m["outflow_peak_cms"] = rt["result"]["peak_outflow_cms"];
            break;
        }
    if (has_num(r, "outflow.volume_check.safety_factor")) m["detention_fs"] = num(r, "outflow.volume_check.safety_factor", 0);
    double minFs = 1e300;
    for (auto& s : arr(r, "swc.slopes")) minFs = std::min(minFs, num(s, "governing.fs", 1e300));
    if (minFs < 1e300) m["min_slope_fs"] = r3(minFs);
    if (r.contains("flood2d")) m["offsite_depth_m"] = r["flood2d"]["cases"].back()["offsite_max_depth_m"];
    int ng = 0;
    for (auto& ch : env["checks"]) ng += ch.value("verdict", "") == "NG";
    m["ng_checks"] = ng;
    return m;
}

// The first path of a scenario that resolves to nothing in the project: a set path whose table (or
// list element) is not there, an unset path that is not there; "" when all resolve.
std::string unresolved(const json& doc, const json& s) {
    for (auto& [p, v] : obj(s, "set").items()) {
        auto segs = split_path(p);
        const json* up = segs.empty() ? nullptr : walk(const_cast<json&>(doc), segs, segs.size() - 1, false);
        if (!up || !(up->is_object() || (up->is_array() && is_index(segs.back()) && std::stoul(segs.back()) < up->size()))) return p;
    }
    for (auto& p : arr(s, "unset"))
        if (!p.is_string() || !find(doc, p.get<std::string>())) return scalar_text(p);
    return "";
}

void add_scenarios_sweeps(Ctx& c) {
    json scen = json::array(), sweeps = json::array();
    size_t k = 0;
    for (auto& s : arr(c.doc, "scenarios")) {
        json row = {{"name", text(s, "name", "#" + std::to_string(++k))}};
        try {
            if (std::string p = unresolved(c.doc, s); !p.empty()) throw std::runtime_error("path not found: " + p);
            row["metrics"] = run_metrics(c.doc, {{"set", obj(s, "set")}, {"unset", arr(s, "unset")}});
        } catch (const std::exception& e) {
            row["error"] = e.what();
        }
        scen.push_back(row);
    }
    for (auto& s : arr(c.doc, "sweeps")) {
        std::string path = text(s, "path");
        json values = json::array(), metrics = json::object();
        for (auto& v : arr(s, "values")) {
            if (!v.is_number()) continue;
            json m;
            try { m = run_metrics(c.doc, {{"set", {{path, v}}}}); } catch (const std::exception&) { continue; }
            values.push_back(v);
            for (auto& [key, val] : m.items())
                if (val.is_number()) metrics[key].push_back(val);
        }
        // Only metrics that every value gave stay, so each series matches the values.
        json full = json::object();
        for (auto& [key, val] : metrics.items()) if (val.size() == values.size()) full[key] = val;
        sweeps.push_back({{"name", text(s, "name", path)}, {"path", path}, {"values", values}, {"metrics", full}});
    }
    if (!scen.empty()) c.results["scenarios"] = scen;
    if (!sweeps.empty()) c.results["sweeps"] = sweeps;
}

// ---- report ------------------------------------------------------------------------------------
std::string cell(const json& v) {
    if (v.is_number_float()) return fmt(v.get<double>());
    if (v.is_boolean()) return v.get<bool>() ? "yes" : "no";
    return scalar_text(v);
}

// A table of the scalar fields (and one level of nested scalars) of each object of a list.
std::string table_of(const json& items) {
    std::vector<std::string> cols;
    std::vector<std::vector<std::pair<std::string, json>>> rows;
    // A [name, cases] pair (walls) gives a row per case; a list (ditches) its first row.
    json flat = json::array();
    for (auto& it : items) {
        if (it.is_array() && it.size() == 2 && it[0].is_string() && it[1].is_array()) {
            for (auto& cs : it[1]) if (cs.is_object()) { json o = {{"name", it[0]}}; o.update(cs); flat.push_back(o); }
        } else {
            flat.push_back(it.is_array() && !it.empty() ? it[0] : it);
        }
    }
    for (auto& o : flat) {
        if (!o.is_object()) continue;
        std::vector<std::pair<std::string, json>> row;
        for (auto& [k, v] : o.items()) {
            if (v.is_object()) {
                for (auto& [k2, v2] : v.items()) if (v2.is_primitive()) row.emplace_back(k + "." + k2, v2);
            } else if (v.is_primitive()) {
                row.emplace_back(k, v);
            }
        }
        for (auto& [k, v] : row)
            if (cols.size() < 10 && std::find(cols.begin(), cols.end(), k) == cols.end()) cols.push_back(k);
        rows.push_back(row);
    }
    if (cols.empty()) return "";
    std::ostringstream md;
    md << "|";
    for (auto& col : cols) md << " " << col << " |";
    md << "\n|";
    for (size_t k = 0; k < cols.size(); ++k) md << "---|";
    md << "\n";
    for (auto& row : rows) {
        md << "|";
        for (auto& col : cols) {
            auto it = std::find_if(row.begin(), row.end(), [&](auto& p) { return p.first == col; });
            md << " " << (it == row.end() ? "" : cell(it->second)) << " |";
        }
        md << "\n";
    }
    return md.str();
}

}  // namespace

void add_hydro_results(const json& doc, json& env) {
    if (!env["results"].is_object()) return;
    Ctx c{doc, env["results"], env["checks"]};
    try {
        add_outflow(c);
        add_flood2d(c);
        add_ditches_culverts(c);
        add_swc_result_checks(c);
        add_quantities(c);
        add_scenarios_sweeps(c);
    } catch (const std::exception& e) {
        env["ok"] = false;
        env["error"] = e.what();
    }
}

// The report: [report].title, a "##" chapter for each part of the results (only those whose
// title holds one of [report].chapters when it names any), numbered in order.
void write_report_markdown(const json& doc, json& env) {
    const json& r = env["results"];
    std::vector<std::pair<std::string, std::string>> chapters;
    auto add = [&](const std::string& title, const std::string& body) { if (!body.empty()) chapters.emplace_back(title, body); };

    int ok = 0, ng = 0;
    std::ostringstream sum, all;
    for (auto& ch : env["checks"]) (ch.value("verdict", "") == "NG" ? ng : ok)++;
    sum << "Checks: " << ok << " OK, " << ng << " NG.\n\n";
    for (auto& ch : env["checks"])
        if (ch.value("verdict", "") == "NG") sum << "- NG " << ch.value("group_en", "") << " | " << ch.value("item_en", "") << ": " << ch.value("detail_en", "") << "\n";
    add("Summary", sum.str());

    if (const json& of = obj(r, "outflow"); !of.empty()) {
        std::ostringstream md;
        md << "Catchment area " << fmt(num(of, "area_ha", 0)) << " ha.\n\n| T (yr) | Pre peak (cms) | Post peak (cms) | After detention (cms) | Max stage (m) | Pass |\n|---|---|---|---|---|---|\n";
        for (auto& ro : arr(of, "runoff")) {
            int rp = ro.value("return_period", 0);
            md << "| " << rp << " | " << fmt(num(ro, "pre.peak_cms", 0)) << " | " << fmt(num(ro, "post.peak_cms", 0)) << " |";
            bool found = false;
            for (auto& rt : arr(of, "routed"))
                if (rt.value("return_period", 0) == rp) {
                    md << " " << fmt(num(rt, "result.peak_outflow_cms", 0)) << " | " << fmt(num(rt, "result.max_stage_elev", 0)) << " | "
                       << (rt.value("pass", false) ? "OK" : "NG") << " |\n";
                    found = true;
                }
            if (!found) md << " | | |\n";
        }
        if (const json& vc = obj(of, "volume_check"); !vc.empty())
            md << "\nDetention volume: available " << fmt(num(vc, "available_m3", 0), 1) << " m³, used " << fmt(num(vc, "used_10yr_m3", 0), 1)
               << " m³, FS " << fmt(num(vc, "safety_factor", 0)) << ".\n";
        if (const json& os = obj(of, "orifice_sizing"); !os.empty())
            md << "\nOrifice " << text(os, "outlet") << ": diameter " << fmt(num(os, "diameter_m", 0)) << " m (T = " << os.value("governing_return_period", 0) << " yr).\n";
        if (!arr(of, "receiving").empty()) md << "\n### Receiving water\n\n" << table_of(arr(of["receiving"][0], "profile.rows"));
        for (auto& n : arr(of, "notes")) md << "\n- " << scalar_text(n);
        add("Outflow control", md.str() + "\n");
    }
    if (const json& po = obj(r, "pond_optimize"); !po.empty())
        add("Pond optimisation", table_of(json::array({obj(po, "result.best")})));
    if (const json& fl = obj(r, "flood2d"); !fl.empty()) {
        std::string body = table_of(arr(fl, "cases"));
        if (!arr(fl, "comparisons").empty()) body += "\n" + table_of(arr(fl, "comparisons"));
        add("2D flood", body);
    }
    for (auto& [key, part] : obj(r, "swc").items())
        if (part.is_array() && !part.empty()) add("SWC " + key, table_of(part));
    for (auto& [key, part] : obj(r, "geotech").items())
        if (part.is_array() && !part.empty()) add("Geotech " + key, table_of(part));
    // Other areas' parts (check dams, …) as plain tables.
    static const std::set<std::string> known = {"project", "input", "params", "outflow", "pond_optimize", "flood2d", "swc", "geotech",
                                                "terrain", "scenarios", "sweeps", "quantities"};
    for (auto& [key, part] : r.items())
        if (!known.count(key) && !part.empty() && (part.is_array() || part.is_object()))
            add(key, table_of(part.is_array() ? part : json::array({part})));
    if (const json& tr = obj(r, "terrain"); !tr.empty()) {
        std::ostringstream md;
        for (auto& [key, part] : tr.items())
            if (part.is_object()) md << "### " << key << "\n\n" << table_of(json::array({part})) << "\n";
        add("Terrain", md.str());
    }
    if (!arr(r, "scenarios").empty()) {
        json rows = json::array();
        for (auto& s : r["scenarios"]) {
            json row = {{"name", s.value("name", "")}};
            for (auto& [k, v] : obj(s, "metrics").items()) row[k] = v;
            rows.push_back(row);
        }
        add("Scenarios", table_of(rows));
    }
    if (!arr(r, "sweeps").empty()) {
        std::ostringstream md;
        for (auto& s : r["sweeps"]) md << "- " << s.value("name", "") << " (" << s.value("path", "") << "): " << s["values"].size() << " values\n";
        add("Sweeps", md.str());
    }
    if (const json& q = obj(r, "quantities"); !q.empty()) {
        std::ostringstream md;
        md << "| Quantity | Value | Unit |\n|---|---|---|\n";
        for (auto& [k, v] : q.items()) md << "| " << text(v, "label") << " (" << k << ") | " << fmt(num(v, "value", 0)) << " | " << text(v, "unit") << " |\n";
        add("Quantities", md.str());
    }
    if (!env["checks"].empty()) {
        all << "| Verdict | Group | Item | Detail |\n|---|---|---|---|\n";
        for (auto& ch : env["checks"])
            all << "| " << ch.value("verdict", "") << " | " << ch.value("group_en", "") << " | " << ch.value("item_en", "") << " | " << ch.value("detail_en", "") << " |\n";
        add("Check details", all.str());
    }
    std::ostringstream params;
    params << "| Parameter | Value |\n|---|---|\n";
    for (auto& p : arr(r, "params")) params << "| " << p.value("path", "") << " | " << p.value("value", "") << " |\n";
    add("Input parameters", params.str());

    std::vector<std::string> wanted;
    for (auto& k : arr(doc, "report.chapters")) if (k.is_string() && !k.get<std::string>().empty()) wanted.push_back(k.get<std::string>());
    auto lower = [](std::string s) { std::transform(s.begin(), s.end(), s.begin(), [](unsigned char ch) { return std::tolower(ch); }); return s; };
    std::ostringstream md;
    md << "# " << text(doc, "report.title", project_name(doc)) << "\n\n";
    int no = 0;
    for (auto& [title, body] : chapters) {
        bool keep = wanted.empty() || std::any_of(wanted.begin(), wanted.end(), [&](auto& w) { return lower(title).find(lower(w)) != std::string::npos; });
        if (keep) md << "## " << ++no << ". " << title << "\n\n" << body << "\n";
    }
    env["markdown"] = md.str();
}

}  // namespace hy
