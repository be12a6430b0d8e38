// Stand-in for the calculation core hy_ffi.dll: a run's geotechnical results (liquefaction, single
// piles, pile groups, excavations) under results.geotech and their rows in the run's checks. The
// engines' physics is not rebuilt; each value comes from the project's input by the plain rules below
// (γw = 9.81 kN/m³; σv from the layers' gamma_t above the water table and gamma_sat below it):
//  - liquefaction (geotech.liquefaction, each [[geotech.boreholes]] test below gwt_m, not kind =
//    "clay", within 20 m): cases minor / design / mce where true, amax/g = a_design_g or 0.4·sds
//    (minor: design / 3.5, mce: a_mce_g or 0.4·sms); without sds, SDS and SMS from the seismic lookup
//    of the place (county, township, li, vs30, fault_distances) as hy_seismic_json gives them;
//    CSR = 0.65·amax/g·σv/σ'v·(1 − 0.015z);
//    (N1)60cs = N·er_pct/60·min(1.7, √(100/σ'v)) + ΔN(FC) (0 at FC ≤ 5, 5 at FC ≥ 35, else
//    exp(1.76 − 190/FC²)); CRR = 0.0882·√(N/1.7) (+ 1.6e-6·(N − 14)^4.5 from N = 14), or NCEER's
//    1/(34 − N) + N/135 + 50/(10N + 45)² − 1/200 (2 from N = 30) when method = "nceer";
//    FL = CRR·MSF/CSR, MSF = 10^2.24/Mw^2.56 (mw_design, 7.0); PL = Σ (1 − FL)·(10 − 0.5z)·dz over
//    each test's interval (top_m/bottom_m, else halfway to its neighbours). Checks FL ≥ 1, PL ≤ pl_limit (5).
//  - single piles ([[geotech.piles]], N and kind of the nearest test of the borehole it names, the
//    first without a name; a name that is no borehole's fails the run): skin friction
//    sand 5N ≤ 200 kPa bored (2N ≤ 100 driven), clay 10N ≤ 150 kPa, times the liquefaction factor
//    (FL ≤ 1/3: 0, ≤ 2/3: 1/3, < 1: 2/3) when liquefaction_reduction; end bearing 100N ≤ 3000 kPa
//    bored (300N ≤ 15000 driven); Qa = (Qs + Qb)/3. Lateral (Chang): kh = 2800·N/0.3·(D/0.3)^-0.75
//    (×2 for h_seismic_kn), N the mean along the pile, β = (kh·D/4EI)^¼, head displacement
//    H/(4EIβ³) fixed, H/(2EIβ³) + M/(2EIβ²) free ≤ y_allow_cm (1.5). A vertical_kn checks ≤ Qa.
//  - pile groups ([[geotech.pile_groups]]): Converse-Labarre E = 1 − θ·((n−1)m + (m−1)n)/(90mn),
//    θ = atan(D/s) in degrees; vertical_kn ≤ E·m·n·Qa, horizontal_kn/(m·n) by the pile's lateral rule.
//  - excavations ([[geotech.excavations]], each stage): basal heave (su at the bottom) 5.7·su/(σv + q)
//    ≥ 1.2; push-in about the lowest strut, passive inside / active outside from Rankine (Kp, Ka;
//    su layers σv ∓ 2·√(1 + adhesion_ratio)·su, total stress) ≥ 1.5; boiling (no su at the bottom) 2γ'D/(γw·Δh) ≥ 1.5;
//    uplift (aquifer_top_m, aquifer_head_m) Σγsat·t/(γw·head) ≥ 1.2.
#include "core.h"

#include <algorithm>
#include <array>
#include <cmath>
#include <cstdio>
#include <map>
#include <tuple>

namespace hy {

namespace {

constexpr double kGw = 9.81, kPi = 3.14159265358979323846;
using T3 = std::array<std::string, 3>;  // zh, en, ja

double r3(double v) { return std::round(v * 1000) / 1000; }
std::string fmt(double v, int digits = 3) {
    char b[64];
    std::snprintf(b, sizeof b, "%.*f", digits, v);
    return b;
}
// A check row in the shape that run_hydro.cpp writes.
json check(double value, const std::string& op, double limit, const std::string& unit, const std::string& code,
           const T3& group, const T3& item, const std::vector<std::string>& paths) {
    bool ok = op == "ge" ? value >= limit : value <= limit;
    std::string d = fmt(value) + (op == "ge" ? " ≥ " : " ≤ ") + fmt(limit) + (unit.empty() ? "" : " " + unit);
    return {{"verdict", ok ? "OK" : "NG"}, {"group", group[0]}, {"item", item[0]}, {"detail", d},
            {"group_en", group[1]}, {"item_en", item[1]}, {"detail_en", d},
            {"group_ja", group[2]}, {"item_ja", item[2]}, {"detail_ja", d},
            {"code", code}, {"category", "geotech"}, {"value", r3(value)}, {"op", op}, {"limit", r3(limit)},
            {"unit", unit}, {"paths", paths}};
}

// The layer at depth z (the last one goes on below its bottom) and the total vertical stress there.
const json& layer_at(const json& layers, double z) {
    for (auto& l : layers) if (num(l, "bottom_m", 0) >= z) return l;
    static const json none = json::object();
    return layers.empty() ? none : layers.back();
}
double sigma_v(const json& layers, double gwt, double z, double q = 0) {
    double s = q, dz = 0.05;
    for (double t = 0; t < z - 1e-9; t += dz) {
        double h = std::min(dz, z - t), m = t + h / 2;
        const json& l = layer_at(layers, m);
        s += (m > gwt ? num(l, "gamma_sat", num(l, "gamma_t", 19)) : num(l, "gamma_t", 18)) * h;
    }
    return s;
}

// The borehole's test nearest to depth z.
const json& nearest_test(const json& bh, double z) {
    static const json none = json::object();
    const json* best = &none;
    for (auto& t : arr(bh, "tests"))
        if (best == &none || std::abs(num(t, "depth_m", 0) - z) < std::abs(num(*best, "depth_m", 0) - z)) best = &t;
    return *best;
}

const T3 kLiq = {"土壤液化", "Liquefaction", "液状化"}, kPile = {"基樁", "Piles", "杭"},
         kExc = {"深開挖", "Excavations", "掘削"};

// ---- liquefaction: results.geotech.liquefaction[] {borehole, case, a_g, pl, tests[]} -------------
// Fills fls[borehole name][test index] with the design case's FL (or the first case's).
json liquefaction(const json& doc, json& checks, std::map<std::string, std::vector<double>>& fls) {
    const json* lq = find(doc, "geotech.liquefaction");
    json out = json::array();
    if (!lq || !lq->is_object()) return out;
    // Without sds, SDS and SMS come from the seismic lookup (refdata.cpp) of the place: county,
    // township, li, vs30, fault_distances; when it gives none, its reason is the rows' note.
    json sp = json::object();
    std::string note;
    if (!find(*lq, "sds") && !text(*lq, "county").empty()) {
        json s = seismic_lookup(text(*lq, "county"), text(*lq, "township"), text(*lq, "li"), num(*lq, "vs30", NAN),
                                arr(*lq, "fault_distances"));
        sp = obj(s, "spectrum");
        if (sp.empty()) note = s.value("ok", false) ? "地震係數查表須 vs30（geotech.liquefaction.vs30）" : s.value("error", "");
    }
    double sds = num(*lq, "sds", num(sp, "sds", 0)), sms = num(*lq, "sms", num(sp, "sms", 0));
    double aD = num(*lq, "a_design_g", 0.4 * sds), mw = num(*lq, "mw_design", 7.0);
    double msf = std::pow(10, 2.24) / std::pow(mw, 2.56), plMax = num(*lq, "pl_limit", 5);
    bool nceer = text(*lq, "method") == "nceer";
    std::vector<std::tuple<std::string, T3, double>> cases;
    if (lq->value("minor", false)) cases.push_back({"minor", {"中小度地震", "moderate earthquake", "中小地震"}, aD / 3.5});
    if (lq->value("design", true)) cases.push_back({"design", {"設計地震", "design earthquake", "設計地震"}, aD});
    if (lq->value("mce", false)) cases.push_back({"mce", {"最大考量地震", "maximum considered earthquake", "最大考慮地震"}, num(*lq, "a_mce_g", 0.4 * sms)});
    const json& bhs = arr(doc, "geotech.boreholes");
    for (size_t b = 0; b < bhs.size(); ++b) {
        const json& bh = bhs[b];
        const json& tests = arr(bh, "tests");
        const json& layers = arr(bh, "layers");
        std::string name = text(bh, "name", "BH-" + std::to_string(b + 1)), bp = "geotech.boreholes." + std::to_string(b);
        double gwt = num(bh, "gwt_m", 0), er = num(bh, "er_pct", 60), deep = layers.empty() ? 20 : num(layers.back(), "bottom_m", 20);
        for (auto& [code, label, a] : cases) {
            double pl = 0;
            json rows = json::array();
            std::vector<double> caseFl;
            for (size_t k = 0; k < tests.size(); ++k) {
                const json& t = tests[k];
                double z = num(t, "depth_m", 0), fl = 1e9;
                double top = num(t, "top_m", k == 0 ? 0 : (z + num(tests[k - 1], "depth_m", 0)) / 2);
                double bot = num(t, "bottom_m", k + 1 == tests.size() ? deep : (z + num(tests[k + 1], "depth_m", 0)) / 2);
                json row = {{"depth_m", z}, {"n", num(t, "n", 0)}};
                if (z > gwt && z <= 20 && text(t, "kind") != "clay") {
                    double sv = sigma_v(layers, gwt, z), sve = sv - kGw * (z - gwt), fc = num(t, "fc_pct", 0);
                    double n1 = num(t, "n", 0) * er / 60 * std::min(1.7, std::sqrt(100 / sve)) + (fc <= 5 ? 0 : fc >= 35 ? 5 : std::exp(1.76 - 190 / (fc * fc)));
                    double crr = nceer ? (n1 < 30 ? 1 / (34 - n1) + n1 / 135 + 50 / std::pow(10 * n1 + 45, 2) - 1.0 / 200 : 2)
                                       : 0.0882 * std::sqrt(n1 / 1.7) + (n1 < 14 ? 0 : 1.6e-6 * std::pow(n1 - 14, 4.5));
                    double csr = 0.65 * a * sv / sve * (1 - 0.015 * z);
                    fl = csr > 0 ? crr * msf / csr : 1e9;
                    for (double s = std::max({top, gwt, 0.0}) + 0.05; s < std::min(bot, 20.0); s += 0.1)
                        if (fl < 1) pl += (1 - fl) * (10 - 0.5 * s) * 0.1;
                    row.update({{"sigma_v_kpa", r3(sv)}, {"sigma_v_eff_kpa", r3(sve)}, {"n1_60cs", r3(n1)}, {"csr", r3(csr)}, {"crr", r3(crr)}, {"fl", r3(fl)}});
                    std::string zt = " z=" + fmt(z, 1) + " m FL";
                    checks.push_back(check(fl, "ge", 1.0, "", "geotech.liquefaction.fl." + code, kLiq,
                                           {name + zt + "（" + label[0] + "）", name + zt + " (" + label[1] + ")", name + zt + "（" + label[2] + "）"},
                                           {bp + ".tests." + std::to_string(k), "geotech.liquefaction"}));
                }
                caseFl.push_back(fl);
                rows.push_back(row);
            }
            if (code == "design" || !fls.count(name)) fls[name] = caseFl;
            checks.push_back(check(pl, "le", plMax, "", "geotech.liquefaction.pl." + code, kLiq,
                                   {name + " PL（" + label[0] + "）", name + " PL (" + label[1] + ")", name + " PL（" + label[2] + "）"},
                                   {bp, "geotech.liquefaction"}));
            out.push_back({{"borehole", name}, {"case", code}, {"a_g", r3(a)}, {"msf", r3(msf)}, {"pl", r3(pl)}, {"tests", rows}});
            if (!note.empty()) out.back()["note"] = note;
        }
    }
    return out;
}

// ---- piles -----------------------------------------------------------------------------------
struct Pile { double qa = 0, kh = 0, ei = 0, d = 1, yAllow = 1.5; bool fixed = true; };

// Head displacement (cm) under H (kN) and M (kN·m) by Chang's rule.
double head_cm(const Pile& p, double h, double m, bool seismic) {
    double kh = p.kh * (seismic ? 2 : 1), beta = std::pow(kh * p.d / (4 * p.ei), 0.25);
    return 100 * (p.fixed ? h / (4 * p.ei * std::pow(beta, 3)) : h / (2 * p.ei * std::pow(beta, 3)) + m / (2 * p.ei * beta * beta));
}

Pile pile_capacity(const json& pl, const json& doc, const std::map<std::string, std::vector<double>>& fls, json& row) {
    Pile p;
    p.d = num(pl, "diameter_m", 1.0);
    p.ei = num(pl, "ec_mpa", 25000) * 1000 * kPi * std::pow(p.d, 4) / 64;
    p.fixed = pl.value("fixed_head", true);
    p.yAllow = num(pl, "y_allow_cm", 1.5);
    const json* bh = nullptr;
    for (auto& b : arr(doc, "geotech.boreholes")) if (text(b, "name") == text(pl, "borehole")) bh = &b;
    if (!bh && !text(pl, "borehole").empty())
        throw std::runtime_error("基樁 " + row["name"].get<std::string>() + "：找不到鑽孔「" + text(pl, "borehole") + "」");
    if (!bh && !arr(doc, "geotech.boreholes").empty()) bh = &arr(doc, "geotech.boreholes")[0];
    if (!bh || arr(*bh, "tests").empty()) return p;
    bool bored = text(pl, "kind", "bored") != "driven";
    double head = num(pl, "head_m", 0), len = num(pl, "length_m", 10), qs = 0, nSum = 0, dz = 0.1;
    auto it = fls.find(text(*bh, "name"));
    for (double z = head + dz / 2; z < head + len; z += dz) {
        const json& t = nearest_test(*bh, z);
        double n = num(t, "n", 0), fs = text(t, "kind") == "clay" ? std::min(10 * n, 150.0) : bored ? std::min(5 * n, 200.0) : std::min(2 * n, 100.0);
        size_t k = &t - &arr(*bh, "tests")[0];
        double fl = it != fls.end() && k < it->second.size() ? it->second[k] : 1e9;
        if (pl.value("liquefaction_reduction", false)) fs *= fl <= 1.0 / 3 ? 0 : fl <= 2.0 / 3 ? 1.0 / 3 : fl < 1 ? 2.0 / 3 : 1;
        qs += fs * kPi * p.d * dz;
        nSum += n * dz;
    }
    double nTip = num(nearest_test(*bh, head + len), "n", 0), nMean = nSum / len;
    double qb = (bored ? std::min(100 * nTip, 3000.0) : std::min(300 * nTip, 15000.0)) * kPi * p.d * p.d / 4;
    p.qa = (qs + qb) / 3;
    p.kh = 2800 * nMean / 0.3 * std::pow(p.d / 0.3, -0.75);
    row.update({{"skin_kn", r3(qs)}, {"end_kn", r3(qb)}, {"ultimate_kn", r3(qs + qb)}, {"allowable_kn", r3(p.qa)},
                {"n_mean", r3(nMean)}, {"kh_kn_m3", r3(p.kh)}});
    return p;
}

// ---- excavations: FS of one stage -------------------------------------------------------------
json excavation_stage(const json& ex, const json& st) {
    const json& layers = arr(ex, "layers");
    double h = num(st, "depth_m", 0), strut = num(st, "strut_m", 0), tip = num(ex, "wall_tip_m", h), gwt = num(ex, "gwt_m", 0);
    double win = num(st, "wt_in_m", h), q = num(ex, "surcharge_kpa", 0), dz = 0.05, ma = 0, mp = 0;
    double cu = 2 * std::sqrt(1 + num(ex, "adhesion_ratio", 0));  // su layers: σv ∓ 2·√(1 + cw/c)·su
    for (double z = strut + dz / 2; z < tip; z += dz) {
        const json& l = layer_at(layers, z);
        double su = num(l, "su_kpa", 0), phi = num(l, "phi_deg", 0) * kPi / 180, c = num(l, "c_kpa", 0);
        double ka = std::pow(std::tan(kPi / 4 - phi / 2), 2), kp = 1 / ka;
        double sv = sigma_v(layers, gwt, z, q), u = kGw * std::max(0.0, z - gwt);
        double pa = su > 0 ? sv - cu * su : ka * (sv - u) - 2 * c * std::sqrt(ka) + u;
        ma += std::max(0.0, pa) * (z - strut) * dz;
        if (z <= h) continue;
        double svi = sigma_v(layers, gwt, z) - sigma_v(layers, gwt, h), ui = kGw * std::max(0.0, z - std::max(win, h));
        double pp = su > 0 ? svi + cu * su : kp * (svi - ui) + 2 * c * std::sqrt(kp) + ui;
        mp += pp * (z - strut) * dz;
    }
    const json& bottom = layer_at(layers, h + 0.01);
    double su = num(bottom, "su_kpa", 0), sv = sigma_v(layers, gwt, h, q);
    json r = {{"depth_m", h}, {"fs_push_in", r3(ma > 0 ? mp / ma : 99)}};
    if (su > 0) r["fs_heave"] = r3(5.7 * su / sv);
    else if (win > gwt) r["fs_boiling"] = r3(2 * (num(bottom, "gamma_sat", 19) - kGw) * (tip - h) / (kGw * (win - gwt)));
    if (double top = num(ex, "aquifer_top_m", 0); top > h)
        r["fs_uplift"] = r3((sigma_v(layers, 0, top) - sigma_v(layers, 0, h)) / (kGw * std::max(0.01, top - num(ex, "aquifer_head_m", 0))));
    return r;
}

}  // namespace

void add_geotech_results(const json& doc, json& env) try {
    if (!env["results"].is_object() || !find(doc, "geotech")) return;
    json& checks = env["checks"];
    json& geo = env["results"]["geotech"];
    std::map<std::string, std::vector<double>> fls;
    if (json lq = liquefaction(doc, checks, fls); !lq.empty()) geo["liquefaction"] = lq;
    std::map<std::string, Pile> piles;
    const json& pls = arr(doc, "geotech.piles");
    for (size_t k = 0; k < pls.size(); ++k) {
        const json& pl = pls[k];
        std::string name = text(pl, "name", "P" + std::to_string(k + 1)), path = "geotech.piles." + std::to_string(k);
        json row = {{"name", name}, {"borehole", text(pl, "borehole")}};
        Pile p = piles[name] = pile_capacity(pl, doc, fls, row);
        if (p.kh <= 0) continue;
        for (auto [key, seismic] : {std::pair{"h_kn", false}, std::pair{"h_seismic_kn", true}}) {
            if (num(pl, key, -1) < 0) continue;
            double y = head_cm(p, num(pl, key, 0), num(pl, "mt_knm", 0), seismic);
            row[seismic ? "head_seismic_cm" : "head_cm"] = r3(y);
            T3 c = seismic ? T3{"地震時", "seismic", "地震時"} : T3{"常時", "normal", "常時"};
            checks.push_back(check(y, "le", p.yAllow, "cm", std::string("geotech.pile.lateral.") + (seismic ? "seismic" : "normal"), kPile,
                                   {name + " 樁頭位移（" + c[0] + "）", name + " head displacement (" + c[1] + ")", name + " 杭頭変位（" + c[2] + "）"}, {path}));
        }
        if (num(pl, "vertical_kn", -1) >= 0)
            checks.push_back(check(num(pl, "vertical_kn", 0), "le", p.qa, "kN", "geotech.pile.axial", kPile,
                                   {name + " 軸向承載", name + " axial capacity", name + " 鉛直支持力"}, {path}));
        geo["piles"].push_back(row);
    }
    const json& gps = arr(doc, "geotech.pile_groups");
    for (size_t k = 0; k < gps.size(); ++k) {
        const json& g = gps[k];
        auto it = piles.find(text(g, "pile"));
        if (it == piles.end() || it->second.kh <= 0) continue;
        const Pile& p = it->second;
        std::string name = text(g, "name", "G" + std::to_string(k + 1)), path = "geotech.pile_groups." + std::to_string(k);
        double m = num(g, "rows", 1), n = num(g, "cols", 1), s = num(g, "spacing_m", 3 * p.d);
        double e = 1 - std::atan(p.d / s) * 180 / kPi * ((n - 1) * m + (m - 1) * n) / (90 * m * n), cap = e * m * n * p.qa;
        double y = head_cm(p, num(g, "horizontal_kn", 0) / (m * n), 0, false);
        geo["pile_groups"].push_back({{"name", name}, {"pile", it->first}, {"piles", m * n}, {"efficiency", r3(e)},
                                      {"capacity_kn", r3(cap)}, {"vertical_kn", num(g, "vertical_kn", 0)}, {"head_cm", r3(y)}});
        checks.push_back(check(num(g, "vertical_kn", 0), "le", cap, "kN", "geotech.pile_group.axial", kPile,
                               {name + " 群樁垂直承載", name + " group vertical capacity", name + " 群杭鉛直支持力"}, {path}));
        checks.push_back(check(y, "le", p.yAllow, "cm", "geotech.pile_group.lateral", kPile,
                               {name + " 單樁樁頭位移", name + " pile head displacement", name + " 杭頭変位"}, {path}));
    }
    const json& exs = arr(doc, "geotech.excavations");
    for (size_t k = 0; k < exs.size(); ++k) {
        std::string name = text(exs[k], "name", "E" + std::to_string(k + 1));
        const json& stages = arr(exs[k], "stages");
        for (size_t s = 0; s < stages.size(); ++s) {
            json r = excavation_stage(exs[k], stages[s]);
            std::string path = "geotech.excavations." + std::to_string(k), at = " H=" + fmt(num(r, "depth_m", 0), 1) + " m ";
            static const std::vector<std::tuple<std::string, double, T3>> kinds = {
                {"push_in", 1.5, {"貫入深度", "push-in", "根入れ"}}, {"heave", 1.2, {"隆起", "basal heave", "ヒービング"}},
                {"boiling", 1.5, {"砂湧", "boiling", "ボイリング"}}, {"uplift", 1.2, {"上舉", "uplift", "盤ぶくれ"}}};
            for (auto& [kind, lim, label] : kinds)
                if (r.contains("fs_" + kind))
                    checks.push_back(check(num(r, "fs_" + kind, 0), "ge", lim, "", "geotech.excavation." + kind, kExc,
                                           {name + at + label[0], name + at + label[1], name + at + label[2]},
                                           {path + ".stages." + std::to_string(s), path + ".layers"}));
            json row = {{"name", name}, {"stage", s + 1}};
            row.update(r);
            geo["excavations"].push_back(row);
        }
    }
    if (geo.empty()) env["results"].erase("geotech");
} catch (const std::exception& e) {
    env["ok"] = false;
    env["error"] = e.what();
}

}  // namespace hy
