// Stand-in for the calculation core hy_ffi.dll: a run's sections (slopes, walls, check dams,
// soil profiles, gabion and MSE walls). It answers the run envelope's results.swc.slopes / walls /
// wall_designs, results.check_dams and results.geotech.profiles from the project's own input.
#include "core.h"

#include <algorithm>
#include <cmath>
#include <tuple>

namespace hy {

namespace {

// ---- slopes, walls, check dams, soil profiles ------------------------------------------------
namespace sec {

struct P { double x, z; };
using Line = std::vector<P>;
constexpr double kPi = 3.14159265358979323846, kGw = 9.81;

double num(const json& o, const char* k, double d) {
    if (!o.is_object()) return d;
    auto it = o.find(k);
    return it != o.end() && it->is_number() ? it->get<double>() : d;
}
const json& obj(const json& o, const char* k) {
    static const json empty = json::object();
    if (!o.is_object()) return empty;
    auto it = o.find(k);
    return it != o.end() ? *it : empty;
}
std::string text(const json& o, const char* k, const std::string& d) {
    auto it = o.is_object() ? o.find(k) : o.end();
    return it != o.end() && it->is_string() && !it->get<std::string>().empty() ? it->get<std::string>() : d;
}
Line line(const json& a) {
    Line l;
    if (a.is_array())
        for (auto& p : a)
            if (p.is_array() && p.size() >= 2 && p[0].is_number() && p[1].is_number()) l.push_back({p[0].get<double>(), p[1].get<double>()});
    return l;
}
json to_json(const Line& l) {
    json a = json::array();
    for (auto& p : l) a.push_back({p.x, p.z});
    return a;
}
// The line's height at x, linear between its points and flat past its ends.
double at(const Line& l, double x) {
    if (l.empty()) return -1e300;
    if (x <= l.front().x) return l.front().z;
    for (size_t i = 1; i < l.size(); ++i)
        if (x <= l[i].x) {
            double dx = l[i].x - l[i - 1].x;
            return dx <= 0 ? l[i].z : l[i - 1].z + (l[i].z - l[i - 1].z) * (x - l[i - 1].x) / dx;
        }
    return l.back().z;
}
double rad(double deg) { return deg * kPi / 180; }
json check(const std::string& item, double value, const char* op, double limit) {
    bool pass = std::string(op) == ">=" ? value >= limit : value <= limit;
    return {{"item", item}, {"value", value}, {"op", op}, {"limit", limit}, {"pass", pass}};
}

// ---- slopes: circular trial surfaces in the search box, method of slices ----------------------
struct Soil { std::string name, hatch; double g, gs, c, phi; Line bottom; };

struct Slope {
    Line ground, water;
    std::vector<Soil> layers;  // top down; a layer without a bottom line reaches down without end
    double kh = 0;
    json surcharges = json::array(), supports = json::array();
    double bottom(size_t k, double x) const { return layers[k].bottom.size() >= 2 ? at(layers[k].bottom, x) : -1e300; }
    // The layer at (x, z): the first whose bottom lies below z.
    size_t soil_at(double x, double z) const {
        for (size_t k = 0; k < layers.size(); ++k) if (z > bottom(k, x)) return k;
        return layers.size() - 1;
    }
    // Weight of a unit-wide soil column between zb and zt at x: γ above the water table, γsat below.
    double column(double x, double zb, double zt) const {
        double w = 0, top = zt, zw = water.size() >= 2 ? at(water, x) : -1e300;
        for (size_t k = 0; k < layers.size() && top > zb; ++k) {
            double lo = std::max(zb, bottom(k, x));
            if (top > lo) {
                double wet = std::max(0.0, std::min(top, zw) - lo);
                w += layers[k].gs * wet + layers[k].g * (top - lo - wet);
            }
            top = std::min(top, lo);
        }
        return w;
    }
};

struct Trial { double fs = 0, r = 0, depth = 0; bool ok = false; json slices, supports; Line surface; };

// FS of the circle (xc, zc, r): n slices between the points where it leaves the ground. Ordinary:
// Σ[c·l + (W·cosα − u·l)·tanφ] / ΣW·sinα; simplified Bishop: Σ[c·b + (W − u·b)·tanφ] / mα / ΣW·sinα with
// mα = cosα + sinα·tanφ/FS, iterated. kh adds kh·W about the centre to the driving moment; a support
// that the circle cuts adds its force's component against the slide (and its normal part × tanφ).
Trial trial(const Slope& s, double xc, double zc, double r, int n, bool bishop, bool keep) {
    Trial t;
    t.r = r;
    const Line& g = s.ground;
    double lo = std::max(g.front().x, xc - r + 1e-6), hi = std::min(g.back().x, xc + r - 1e-6);
    if (hi - lo < 0.15) return t;
    auto arc = [&](double x) { return zc - std::sqrt(std::max(0.0, r * r - (x - xc) * (x - xc))); };
    const int M = 200;
    double bestA = 0, bestB = 0, runA = 0;
    bool in = false, cut = false;  // cut: the run reaches an end of the section still under ground
    for (int i = 0; i <= M; ++i) {
        double x = lo + (hi - lo) * i / M;
        bool below = arc(x) < at(g, x) - 1e-6;
        if (below && !in) { runA = x; in = true; cut = i == 0 && lo <= g.front().x + 1e-9; }
        if ((!below || i == M) && in) {
            double runB = below ? x : lo + (hi - lo) * (i - 1) / M;
            cut = cut || (below && hi >= g.back().x - 1e-9);
            if (!cut && runB - runA > bestB - bestA) { bestA = runA; bestB = runB; }
            in = false;
        }
    }
    if (bestB - bestA < 0.15) return t;
    struct Sl { double xl, xr, xm, zb, zt, a, w, u; size_t k; };
    std::vector<Sl> sl;
    double drive = 0, b = (bestB - bestA) / n;
    for (int i = 0; i < n; ++i) {
        double xl = bestA + i * b, xm = xl + b / 2, zt = at(g, xm), zb = arc(xm);
        if (zt <= zb) continue;
        double w = s.column(xm, zb, zt) * b;
        for (auto& q : s.surcharges)
            if (xm >= num(q, "x_from", 1e300) && xm <= num(q, "x_to", -1e300)) w += num(q, "q_kpa", 0) * b;
        double zw = s.water.size() >= 2 ? at(s.water, xm) : -1e300;
        sl.push_back({xl, xl + b, xm, zb, zt, std::asin(std::clamp((xm - xc) / r, -1.0, 1.0)), w,
                      kGw * std::max(0.0, zw - zb), s.soil_at(xm, zb + 1e-6)});
        drive += w * std::sin(sl.back().a);
        t.depth = std::max(t.depth, zt - zb);
    }
    if (sl.empty()) return t;
    double dir = drive < 0 ? -1 : 1;  // the mass slides toward the lower side
    drive = 0;
    for (auto& x : sl) { x.a *= dir; drive += x.w * std::sin(x.a) + s.kh * x.w * (zc - (x.zb + x.zt) / 2) / r; }
    if (drive <= 1e-9) return t;
    // Supports cut by the circle: the point where the bar leaves the circle, the slide direction there.
    double extra = 0;
    t.supports = json::array();
    for (size_t j = 0; j < s.supports.size(); ++j) {
        const json& sp = s.supports[j];
        Line he = line(json::array({obj(sp, "head"), obj(sp, "end")}));
        if (he.size() != 2) continue;
        double force = num(sp, "force_kn_per_m", num(sp, "capacity_kn", 0) / std::max(1e-9, num(sp, "spacing_m", 1)));
        auto inside = [&](P p) { return std::hypot(p.x - xc, p.z - zc) < r; };
        bool crossed = inside(he[0]) != inside(he[1]);
        P at0 = he[0];
        double ts = 0, tn = 0;
        if (crossed) {
            double a0 = 0, a1 = 1;
            for (int it = 0; it < 40; ++it) {
                double m = (a0 + a1) / 2;
                P p{he[0].x + (he[1].x - he[0].x) * m, he[0].z + (he[1].z - he[0].z) * m};
                (inside(p) == inside(he[0]) ? a0 : a1) = m;
            }
            at0 = {he[0].x + (he[1].x - he[0].x) * a0, he[0].z + (he[1].z - he[0].z) * a0};
            double len = std::hypot(he[1].x - he[0].x, he[1].z - he[0].z), rx = (at0.x - xc) / r, rz = (at0.z - zc) / r;
            double dx = (he[1].x - he[0].x) / len, dz = (he[1].z - he[0].z) / len;
            double vx = dir * rz, vz = -dir * rx;  // slide direction at that point
            ts = -force * (dx * vx + dz * vz);
            tn = force * (dx * rx + dz * rz);
            extra += ts + std::max(0.0, tn) * std::tan(rad(s.layers[s.soil_at(at0.x, at0.z)].phi));
        }
        t.supports.push_back({{"name", text(sp, "name", "#" + std::to_string(j + 1))}, {"crossed", crossed},
                              {"x", at0.x}, {"z", at0.z}, {"force_kn_per_m", crossed ? force : 0.0},
                              {"mode", "tension"}, {"governing", "design"}, {"t_s_kn", ts}, {"t_n_kn", tn}});
    }
    auto strength = [&](const Sl& x, double fs) {
        const Soil& so = s.layers[x.k];
        double tf = std::tan(rad(so.phi)), ca = std::cos(x.a), l = b / std::max(0.05, ca);
        if (!bishop) return std::pair{so.c * l + std::max(0.0, x.w * ca - x.u * l) * tf, std::max(0.0, x.w * ca - x.u * l)};
        double ma = std::max(0.2, ca + std::sin(x.a) * tf / fs);
        double s0 = (so.c * b + std::max(0.0, x.w - x.u * b) * tf) / ma;
        return std::pair{s0, tf > 0 ? std::max(0.0, (s0 - so.c * l) / tf) : 0.0};
    };
    double fs = 1.0;
    for (int it = 0; it < (bishop ? 50 : 1); ++it) {
        double res = extra;
        for (auto& x : sl) res += strength(x, fs).first;
        double next = res / drive;
        bool done = std::fabs(next - fs) < 1e-6;
        fs = next;
        if (done) break;
    }
    t.fs = fs;
    t.ok = std::isfinite(fs) && fs > 0;
    if (keep) {
        t.slices = json::array();
        for (auto& x : sl) {
            auto [st, nn] = strength(x, fs);
            t.slices.push_back({{"x_l", x.xl}, {"x_r", x.xr}, {"z_base", x.zb}, {"z_top", x.zt},
                                {"alpha_deg", x.a * 180 / kPi}, {"weight_kn", x.w}, {"pore_kn", x.u * b / std::max(0.05, std::cos(x.a))},
                                {"normal_eff_kn", nn}, {"shear_kn", st / fs}, {"strength_kn", st}, {"soil", s.layers[x.k].name}});
        }
        for (int i = 0; i <= 40; ++i) {
            double x = bestA + (bestB - bestA) * i / 40;
            t.surface.push_back({x, std::min(arc(x), at(g, x))});
        }
    }
    return t;
}

// Required FS by case: 1.2 seismic, 1.1 storm, else 1.5, unless the slope gives min_fs.
double required_fs(const json& s) {
    std::string c = text(s, "case", "normal");
    return num(s, "min_fs", c == "seismic" ? 1.2 : c == "storm" || c == "rain" ? 1.1 : 1.5);
}

json slope_result(const json& in, size_t ix) {
    const json& m = obj(in, "model");
    Slope s;
    s.ground = line(obj(m, "ground"));
    s.water = line(obj(m, "water_table"));
    s.kh = num(m, "kh", num(in, "kh", 0));
    if (obj(m, "surcharges").is_array()) s.surcharges = obj(m, "surcharges");
    if (obj(m, "supports").is_array()) s.supports = obj(m, "supports");
    json bottoms = json::array(), hatches = json::array();
    std::string baseName;
    for (auto& L : obj(m, "layers").is_array() ? obj(m, "layers") : json::array()) {
        const json& so = obj(L, "soil");
        Soil soil{text(so, "name", "土層 " + std::to_string(s.layers.size() + 1)), text(L, "hatch", ""),
                  num(so, "gamma", 18), num(so, "gamma_sat", num(so, "gamma", 18) + 1), num(so, "c", 0), num(so, "phi_deg", 30),
                  line(obj(L, "bottom"))};
        if (soil.bottom.size() >= 2) {
            bottoms.push_back({soil.name, to_json(soil.bottom)});
            hatches.push_back(soil.hatch.empty() ? "soil" : soil.hatch);
        } else baseName = soil.name;
        bool base = soil.bottom.size() < 2;
        s.layers.push_back(soil);
        if (base) { hatches.push_back(s.layers.back().hatch.empty() ? "rock" : s.layers.back().hatch); break; }
    }
    if (s.layers.empty()) s.layers.push_back({"土層 1", "", 18, 19, 0, 30, {}});
    json sups = json::array();
    for (auto& sp : s.supports)
        if (line(json::array({obj(sp, "head"), obj(sp, "end")})).size() == 2) {
            json o = {{"kind", text(sp, "kind", "anchor")}, {"head", obj(sp, "head")}, {"end", obj(sp, "end")},
                      {"bond_length_m", num(sp, "bond_length_m", 0)}};
            if (sp.contains("name")) o["name"] = sp["name"];
            sups.push_back(o);
        }
    json section = {{"ground", to_json(s.ground)}, {"layer_bottoms", bottoms}, {"hatches", hatches},
                    {"water_table", s.water.size() >= 2 ? to_json(s.water) : json()}, {"supports", sups}};
    if (!baseName.empty()) section["base_layer"] = baseName;
    double req = required_fs(in);
    std::string meth = text(in, "method", "bishop");
    bool bishop = meth != "ordinary" && meth != "fellenius";
    json res = {{"name", text(in, "name", "邊坡 " + std::to_string(ix + 1))}, {"stage", text(in, "stage", "permanent")},
                {"case", text(in, "case", "normal")}, {"min_fs", req}, {"section", section}};
    // The search box: centres on an nx × nz grid; radii from the tangent levels z_min…z_max (n of them).
    const json& sr = obj(in, "search");
    double gx0 = s.ground.empty() ? 0 : s.ground.front().x, gx1 = s.ground.empty() ? 1 : s.ground.back().x, gz0 = 1e300, gz1 = -1e300;
    for (auto& p : s.ground) { gz0 = std::min(gz0, p.z); gz1 = std::max(gz1, p.z); }
    double relief = std::max(1.0, gz1 - gz0);
    double xa = num(sr, "xc_min", gx0 + 0.25 * (gx1 - gx0)), xb = num(sr, "xc_max", gx1 - 0.25 * (gx1 - gx0));
    double za = num(sr, "zc_min", gz1 + 0.2 * relief), zb = num(sr, "zc_max", gz1 + 1.5 * relief);
    int nx = std::max(1, (int)num(sr, "nx", 11)), nz = std::max(1, (int)num(sr, "nz", 11));
    const json& rad0 = obj(sr, "radius");
    double ta = num(rad0, "z_min", gz0 - 0.3 * relief), tb = num(rad0, "z_max", gz0 + 0.6 * relief);
    int nr = std::max(1, (int)num(rad0, "n", 6)), ns = std::max(4, (int)num(in, "n_slices", 30));
    double minDepth = num(sr, "min_depth_m", 0);
    json grid = json::array();
    double bx = 0, bz = 0, br = 0, bfs = 1e300;
    if (s.ground.size() >= 2)
        for (int i = 0; i < nx; ++i)
            for (int j = 0; j < nz; ++j) {
                double xc = nx > 1 ? xa + (xb - xa) * i / (nx - 1) : xa, zc = nz > 1 ? za + (zb - za) * j / (nz - 1) : za;
                double f = 1e300, fr = 0;
                for (int k = 0; k < nr; ++k) {
                    double r = zc - (nr > 1 ? ta + (tb - ta) * k / (nr - 1) : ta);
                    if (r <= 0.1) continue;
                    Trial t = trial(s, xc, zc, r, ns, bishop, false);
                    if (t.ok && t.depth >= minDepth && t.fs < f) { f = t.fs; fr = r; }
                }
                json node = {{"xc", xc}, {"zc", zc}, {"fs", f < 1e299 ? json(f) : json()}};
                if (f < 1e299) node["r"] = fr;
                grid.push_back(node);
                if (f < bfs) { bfs = f; bx = xc; bz = zc; br = fr; }
            }
    std::string kind = "圓弧格網搜尋", mname = bishop ? "Bishop" : "Fellenius";
    json analyses = json::array(), gov = {{"kind", kind}, {"method", mname}, {"fs", 0.0}};
    if (bfs < 1e299) {
        Trial t = trial(s, bx, bz, br, ns, bishop, true);
        analyses.push_back({{"kind", kind}, {"method", mname}, {"fs", t.fs}, {"acceptable", t.fs >= req},
                            {"surface", to_json(t.surface)}, {"circle", {{"xc", bx}, {"zc", bz}, {"r", br}}}});
        gov = {{"kind", kind}, {"method", mname}, {"fs", t.fs}, {"circle", {{"xc", bx}, {"zc", bz}, {"r", br}}}, {"slices", t.slices}};
        if (!t.supports.empty()) gov["supports"] = t.supports;
    } else res["notes"] = json::array({"搜尋範圍內無切過地表且有下滑力矩的試算圓弧，請擴大搜尋範圍"});
    res["pass"] = gov["fs"].get<double>() >= req;
    res["governing"] = gov;
    res["analyses"] = analyses;
    res["grid_fs"] = grid;
    if (minDepth > 0) res["min_depth_m"] = minDepth;
    return res;
}

// ---- retaining walls: bodies from the section, Rankine thrust on the heel plane ------------------
struct Body { std::string name; Line poly; double uw; };

bool concrete(const Body& b) {
    auto has = [&](const char* w) { return b.name.find(w) != std::string::npos; };
    return has("混凝土") || has("鋼筋") || has("RC") || has("concrete") || b.uw >= 23.0;
}
// Area and centroid of a polygon.
std::tuple<double, double, double> area(const Line& p) {
    double a = 0, cx = 0, cz = 0;
    for (size_t i = 0; i < p.size(); ++i) {
        const P &u = p[i], &v = p[(i + 1) % p.size()];
        double c = u.x * v.z - v.x * u.z;
        a += c; cx += (u.x + v.x) * c; cz += (u.z + v.z) * c;
    }
    if (std::fabs(a) < 1e-12) return {0, 0, 0};
    return {std::fabs(a) / 2, cx / (3 * a), cz / (3 * a)};
}

std::vector<Body> wall_bodies(const json& w, std::string& kind) {
    const json& sec = obj(w, "section");
    std::vector<Body> out;
    bool parametric = sec.contains("height_m") || sec.contains("type");
    if (!parametric && obj(w, "bodies").is_array() && !obj(w, "bodies").empty()) {
        kind = "custom";
        for (auto& b : obj(w, "bodies")) {
            Line p = line(obj(b, "polygon"));
            if (p.size() >= 3) out.push_back({text(b, "name", "牆體"), p, num(b, "unit_weight", 23.5)});
        }
        return out;
    }
    kind = text(sec, "type", "inverted_t");
    double H = num(sec, "height_m", 4.0), gc = num(sec, "concrete_unit_weight", 24.5), gb = num(obj(w, "backfill"), "gamma", 18);
    if (kind == "gravity") {
        double bw = num(sec, "base_width_m", 2.2), tw = num(sec, "top_width_m", 0.5), n = num(sec, "front_slope", 0.2);
        out.push_back({"混凝土牆身", {{0, 0}, {bw, 0}, {n * H + tw, H}, {n * H, H}}, gc});
        if (n * H + tw < bw) out.push_back({"回填土", {{bw, 0}, {bw, H}, {n * H + tw, H}}, gb});
    } else {
        double toe = kind == "l_shape" ? 0 : num(sec, "toe_m", 0.7), sb = num(sec, "stem_bottom_m", 0.45), st = num(sec, "stem_top_m", 0.30);
        double heel = num(sec, "heel_m", 1.65), t = num(sec, "base_thickness_m", 0.5), B = toe + sb + heel;
        bool front = sec.value("batter_front", false);
        double f0 = toe, f1 = front ? toe + sb - st : toe, b1 = front ? toe + sb : toe + st;
        out.push_back({"RC 底版", {{0, 0}, {B, 0}, {B, t}, {0, t}}, gc});
        out.push_back({"RC 牆身", {{f0, t}, {toe + sb, t}, {b1, H}, {f1, H}}, gc});
        out.push_back({"回填土", {{toe + sb, t}, {B, t}, {B, H}, {b1, H}}, gb});
    }
    double kd = num(w, "key_depth_m", 0);
    if (kd > 0) {
        double kx = num(w, "key_x_m", num(sec, "toe_m", 0.7)), kw = num(w, "key_width_m", 0.4);
        out.push_back({"RC 止滑榫", {{kx, 0}, {kx + kw, 0}, {kx + kw, -kd}, {kx, -kd}}, gc});
    }
    return out;
}

// One case of a wall: weights of the bodies, Rankine Ka (backfill slope β) on the plane through the
// heel, surcharge Ka·q, water γw·(hw − z), passive ½·Kp·γ·d²·reduction in front; sliding μ·ΣV/ΣH,
// overturning about the toe, resultant and base pressure ΣV/B·(1 ± 6e/B) (triangular past B/6).
json wall_case(const json& w, const std::vector<Body>& bodies, bool seismic) {
    const json& bf = obj(w, "backfill");
    double phi = rad(num(bf, "phi_deg", 30)), beta = rad(num(bf, "slope_deg", 0)), g = num(bf, "gamma", 18);
    double cb = std::cos(beta), root = std::sqrt(std::max(0.0, cb * cb - std::cos(phi) * std::cos(phi)));
    double Ka = cb * (cb - root) / (cb + root), q = num(w, "surcharge_kpa", 0), hw = num(w, "water_height_m", 0);
    double xb = 1e300, xc1 = -1e300, xh = -1e300, H = 0;
    for (auto& b : bodies)
        for (auto& p : b.poly) {
            xh = std::max(xh, p.x); H = std::max(H, p.z);
            if (concrete(b)) { xb = std::min(xb, p.x); xc1 = std::max(xc1, p.x); }
        }
    if (xb > 1e299) { xb = 0; xc1 = xh; }
    double B = std::max(1e-6, xc1 - xb);
    const json& sm = obj(w, "seismic");
    double kh = seismic ? num(sm, "kh", 0) : 0, kv = seismic ? num(sm, "kv", 0) : 0;
    double V = 0, Mr = 0, Hs = 0, Mo = 0, soilLo = 1e300, soilHi = -1e300;
    bool soilTop = false;  // backfill reaching the top carries the surcharge
    for (auto& b : bodies) {
        auto [a, cx, cz] = area(b.poly);
        double wt = a * b.uw * (1 - kv);
        V += wt; Mr += wt * (cx - xb);
        Hs += kh * a * b.uw; Mo += kh * a * b.uw * cz;
        if (!concrete(b)) for (auto& p : b.poly) if (p.z >= H - 1e-9) { soilLo = std::min(soilLo, p.x); soilHi = std::max(soilHi, p.x); soilTop = true; }
    }
    if (soilTop && obj(w, "section").value("surcharge_vertical", true)) {
        double wq = q * (soilHi - soilLo);
        V += wq; Mr += wq * ((soilLo + soilHi) / 2 - xb);
    }
    json prof = json::array();
    double Pe = 0, Me = 0, Pq = Ka * q * H, Pw = 0.5 * kGw * hw * hw;
    const int N = 20;
    for (int i = 0; i <= N; ++i) {
        double z = H * i / N, d = H - z;
        double sv = g * d - kGw * std::max(0.0, std::min(d, hw - z));
        prof.push_back({{"z_m", z}, {"earth_kpa", Ka * sv}, {"surcharge_kpa", Ka * q}, {"water_kpa", kGw * std::max(0.0, hw - z)}});
        if (i > 0) {
            double z0 = H * (i - 1) / N, p0 = prof[i - 1]["earth_kpa"], p1 = Ka * sv, f = (p0 + p1) / 2 * (z - z0);
            Pe += f; Me += f * (z0 + z) / 2;
        }
    }
    double ch = std::cos(beta), svb = std::sin(beta);
    Hs += (Pe + Pq) * ch + Pw; Mo += Me * ch + Pq * ch * H / 2 + Pw * hw / 3;
    V += (Pe + Pq) * svb; Mr += (Pe + Pq) * svb * (xh - xb);
    json inc;
    if (seismic && kh > 0) {
        // Mononobe–Okabe increment for a vertical back, δ = 0: ΔP = ½·γ·H²·(1 − kv)·(Kae − Ka).
        double psi = std::atan(kh / (1 - kv)), sp = std::sin(phi) * std::sin(std::max(0.0, phi - beta - psi)) / (std::cos(psi) * cb);
        double Kae = std::pow(std::cos(phi - psi), 2) / (std::cos(psi) * std::pow(1 + std::sqrt(std::max(0.0, sp)), 2));
        double dP = std::max(0.0, 0.5 * g * H * H * (1 - kv) * (Kae - Ka)), hz = num(sm, "increment_height_ratio", 0.6) * H;
        Hs += dP; Mo += dP * hz;
        inc = json::array({dP, hz});
    }
    const json& pa = obj(w, "passive");
    double dp = num(pa, "depth_m", 0) + num(w, "key_depth_m", 0), phiP = rad(num(pa, "phi_deg", 30));
    double Pp = 0.5 * std::pow(std::tan(kPi / 4 + phiP / 2), 2) * num(pa, "gamma", g) * dp * dp * num(pa, "reduction", 0.5);
    double mu = num(w, "base_friction", 0.55);
    double fsS = Hs > 0 ? (mu * V + Pp) / Hs : 99.0, fsO = Mo > 0 ? Mr / Mo : 99.0;
    double x = V > 0 ? (Mr - Mo) / V : B / 2, e = B / 2 - x;
    bool rock = text(w, "foundation", "soil") == "rock";
    double eLim = seismic ? B / 3 : rock ? B / 4 : B / 6, qa = V / B, qmax, qmin;
    json bp;
    if (std::fabs(e) <= B / 6) {
        qmax = qa * (1 + 6 * std::fabs(e) / B); qmin = qa * (1 - 6 * std::fabs(e) / B);
        bp = e >= 0 ? json::array({{0.0, qmax}, {B, qmin}}) : json::array({{0.0, qmin}, {B, qmax}});
    } else {
        double c3 = 3 * std::max(1e-6, B / 2 - std::fabs(e));
        qmax = 2 * V / c3; qmin = 0;
        bp = e >= 0 ? json::array({{0.0, qmax}, {std::min(B, c3), 0.0}, {B, 0.0}}) : json::array({{0.0, 0.0}, {std::max(0.0, B - c3), 0.0}, {B, qmax}});
    }
    json checks = json::array({check("滑動", fsS, ">=", seismic ? 1.2 : 1.5), check("傾倒", fsO, ">=", seismic ? 1.5 : 2.0),
                               check("偏心", std::fabs(e), "<=", eLim)});
    // Bearing: qa as given, else Meyerhof's qu = c·Nc + γ·Df·Nq + ½·γ·B'·Nγ over FS 3 (2 in a quake).
    const json& br = obj(w, "bearing");
    double qallow = num(br, "qa_kpa", num(br, "allowable_kpa", -1));
    if (qallow < 0 && br.contains("soil")) {
        const json& so = obj(br, "soil");
        double f = rad(num(so, "phi_deg", 30)), Nq = std::exp(kPi * std::tan(f)) * std::pow(std::tan(kPi / 4 + f / 2), 2);
        double Nc = f > 1e-6 ? (Nq - 1) / std::tan(f) : 5.14, Ng = (Nq - 1) * std::tan(1.4 * f), Bp = std::max(0.0, B - 2 * std::fabs(e));
        double qu = num(so, "c_kpa", 0) * Nc + num(so, "gamma_above", g) * num(so, "embed_depth_m", 0) * Nq + 0.5 * num(so, "gamma", g) * Bp * Ng;
        qallow = qu / (seismic ? 2 : 3);
    }
    if (qallow >= 0) checks.push_back(check("承載力", qmax, "<=", qallow));
    json c = {{"case", seismic ? "地震時" : "常時"}, {"fs_sliding", fsS}, {"fs_overturning", fsO}, {"eccentricity_m", e},
              {"eccentricity_limit_m", eLim}, {"resultant_x_m", x}, {"q_max_kpa", qmax}, {"q_min_kpa", qmin},
              {"base_pressure", bp}, {"pressure_profile", prof}, {"pressure_incl_deg", num(bf, "slope_deg", 0)},
              {"sum_v_kn", V}, {"sum_h_kn", Hs}, {"ka", Ka}, {"checks", checks}};
    if (!inc.is_null()) c["seismic_increment"] = inc;
    return c;
}

// ---- check dams (t/m units): water and sediment on the upstream face, resultant in the middle third --
json dam_case(const json& d, double ha, double t1, double m1, double m2, double embed, double h, bool flood) {
    double L = t1 + (m1 + m2) * ha, gc = num(d, "concrete_unit_weight", 2.35), gw = 1.0;
    double ce = num(d, "sediment_ce", 0.3), gs = num(d, "sediment_unit_weight", 1.0), hs = std::max(0.0, ha - embed);
    double hw = ha + (flood ? h : 0);
    json forces = json::array();
    double V = 0, Mv = 0, Hh = 0, Mh = 0;
    auto vert = [&](double w, double x) { V += w; Mv += w * x; };
    auto horiz = [&](const char* sym, double f, double arm) {
        Hh += f; Mh += f * arm;
        forces.push_back({{"symbol", sym}, {"h", f}, {"arm", arm}});
    };
    auto [a, cx, cz] = area({{0, 0}, {L, 0}, {L - m1 * ha, ha}, {m2 * ha, ha}});  // the body, heel at x = 0
    (void)cz;
    vert(gc * a, cx);
    vert((gs + gw) * m2 * ha * ha / 2, m2 * ha / 3);  // saturated sediment on the upstream face
    if (flood && h > 0) { vert(gw * h * (t1 + m2 * ha), (m2 * ha + t1) / 2); }
    // water: trapezoid γw·(hw − z) over the dam height
    double pTop = gw * (hw - ha), pBot = gw * hw, pw = (pTop + pBot) / 2 * ha;
    horiz("Pw", pw, pw > 0 ? ha * (2 * pTop + pBot) / (3 * (pTop + pBot)) : 0);
    horiz("Pe", 0.5 * ce * gs * hs * hs, embed + hs / 3);
    double f = num(d, "friction", 0.7);
    double x = V > 0 ? (Mv + Mh) / V : L / 2, e = x - L / 2;
    double mr = V * L - Mv;
    json c = {{"name", flood ? "洪水時" : "平時"}, {"forces", forces}, {"hm", ha}, {"h_bar", hw}, {"x", x}, {"sum_v", V},
              {"sum_h", Hh}, {"e", e}, {"bpu", V / L * (1 - 6 * e / L)}, {"bpd", V / L * (1 + 6 * e / L)},
              {"fs_sliding", Hh > 0 ? f * V / Hh : 99.0}, {"fs_overturning", Mh > 0 ? mr / Mh : 99.0},
              {"middle_third_ok", x >= L / 3 && x <= 2 * L / 3}};
    c["sigma_max"] = std::max(c["bpu"].get<double>(), c["bpd"].get<double>());
    return c;
}

json dam_result(const json& d, size_t ix) {
    double ha = num(d, "dam_height_m", 7.0), he = num(d, "effective_height_m", 5.5), t1 = num(d, "crest_width_m", 2.0);
    double m1 = num(d, "ds_slope", 0.2), m2 = num(d, "us_slope", 0.8), embed = std::max(0.0, ha - he);
    // Overflow depth: as given, else from the design flow (or the peak flow with its allowance,
    // qp·(1 + α)) over the spillway, Q = 1.7·b·h^1.5.
    double h = num(d, "overflow_depth_m", -1), q = num(d, "design_q_cms", num(d, "peak_q_cms", 0) * (1 + num(d, "flow_allowance", 0)));
    if (h < 0 && q > 0) h = std::pow(q / (1.7 * num(d, "spillway_bottom_m", 8.0)), 2.0 / 3);
    json cases = json::array({dam_case(d, ha, t1, m1, m2, embed, 0, false)});
    if (h > 0) cases.push_back(dam_case(d, ha, t1, m1, m2, embed, h, true));
    json body = {{"body", {{"ha", ha}, {"he", he}, {"t1", t1}, {"m1", m1}, {"m2", m2}, {"l", t1 + (m1 + m2) * ha}}},
                 {"embed_m", embed}, {"h_m", std::max(0.0, h)},
                 {"soil", {{"tan_alpha", num(d, "bed_slope", 0.08) * num(d, "deposit_slope_ratio", 0.6667)}}},
                 {"sliding_fs_required", num(d, "sliding_fs_required", 1.5)},
                 {"overturning_fs_required", num(d, "overturning_fs_required", 1.5)}, {"cases", cases}};
    return {{"name", text(d, "name", "防砂壩 " + std::to_string(ix + 1))}, {"body", body}};
}

// ---- soil profiles through the project's boreholes (geotech.profiles[]{name, boreholes[names]}) --
json profile_result(const json& p, const json& bhs, size_t ix) {
    std::vector<const json*> bores;
    const json& names = obj(p, "boreholes");
    for (auto& b : bhs) {
        if (!names.is_array() || names.empty()) { bores.push_back(&b); continue; }
        for (auto& n : names) if (n.is_string() && n == b.value("name", "")) bores.push_back(&b);
    }
    if (names.is_array() && !names.empty()) {  // in the order the profile names them
        std::vector<const json*> ordered;
        for (auto& n : names)
            if (n.is_string() && std::none_of(bhs.begin(), bhs.end(), [&](const json& b) { return n == b.value("name", ""); }))
                throw std::runtime_error("找不到鑽孔「" + n.get<std::string>() + "」");
        for (auto& n : names) for (auto* b : bores) if (n == b->value("name", "")) ordered.push_back(b);
        bores = ordered;
    }
    size_t nu = 0;
    for (auto* b : bores) nu = std::max(nu, obj(*b, "layers").size());
    json units = json::array(), bj = json::array(), bottoms = json::array(), layers = json::array();
    Line ground, water;
    std::vector<double> ss;
    double s = 0;
    for (size_t i = 0; i < bores.size(); ++i) {
        Line loc = line(json::array({obj(*bores[i], "location"), i ? obj(*bores[i - 1], "location") : json()}));
        if (i && loc.size() == 2) s += std::hypot(loc[0].x - loc[1].x, loc[0].z - loc[1].z);
        else if (i) s += 10;
        ss.push_back(s);
        double gz = num(*bores[i], "ground_z", num(*bores[i], "elevation_m", 0));
        ground.push_back({s, gz});
        json bz = json::array();
        for (auto& L : obj(*bores[i], "layers")) bz.push_back(gz - num(L, "bottom_m", 0));
        json o = {{"name", bores[i]->value("name", "BH")}, {"s", s}, {"offset", 0.0}, {"ground_z", gz}, {"bottoms_z", bz}};
        if (bores[i]->contains("gwt_m")) { o["gwt_z"] = gz - num(*bores[i], "gwt_m", 0); water.push_back({s, o["gwt_z"]}); }
        bj.push_back(o);
    }
    for (size_t k = 0; k < nu; ++k) {
        Line bot;
        const json* first = nullptr;
        for (size_t i = 0; i < bores.size(); ++i) {
            const json& ls = obj(*bores[i], "layers");
            if (!ls.is_array() || ls.empty()) continue;
            const json& L = ls[std::min(k, ls.size() - 1)];
            if (!first && k < ls.size()) first = &L;
            bot.push_back({ss[i], ground[i].z - num(L, "bottom_m", 0)});
        }
        const json& L = first ? *first : json::object();
        std::string name = text(L, "name", text(L, "kind", "第 " + std::to_string(k + 1) + " 層"));
        units.push_back(name);
        bottoms.push_back(to_json(bot));
        // φ as given, else from the mean SPT-N of the tests in the layer, φ = 15 + √(20·N) ≤ 45.
        double nsum = 0, nn = 0;
        for (auto* b : bores) {
            const json& ls = obj(*b, "layers");
            if (!ls.is_array() || k >= ls.size()) continue;
            double top = k ? num(ls[k - 1], "bottom_m", 0) : 0, bot = num(ls[k], "bottom_m", 0);
            for (auto& t : obj(*b, "tests"))
                if (num(t, "depth_m", -1) > top && num(t, "depth_m", -1) <= bot) { nsum += num(t, "n", 0); nn++; }
        }
        double phi = num(L, "phi_deg", nn > 0 ? std::min(45.0, 15 + std::sqrt(20 * nsum / nn)) : 30.0);
        json layer = {{"soil", {{"name", name}, {"gamma", num(L, "gamma_t", 18)}, {"gamma_sat", num(L, "gamma_sat", num(L, "gamma_t", 18) + 1)},
                                {"c", num(L, "c", num(L, "c_kpa", 0))}, {"phi_deg", phi}}}};
        if (k + 1 < nu) layer["bottom"] = to_json(bot);
        layers.push_back(layer);
    }
    json prof = {{"ground", to_json(ground)}, {"bottoms", bottoms}, {"bores", bj}, {"length", s}};
    json res = {{"name", text(p, "name", "剖面 " + std::to_string(ix + 1))}, {"units", units}, {"profile", prof}};
    if (water.size() >= 2) prof["water_table"] = to_json(water);
    res["profile"] = prof;
    if (bores.size() >= 2 && nu > 0) {
        res["slope_model"] = {{"ground", to_json(ground)}, {"layers", layers}};
        if (water.size() >= 2) res["slope_model"]["water_table"] = to_json(water);
    }
    return res;
}

}  // namespace sec

void add_slope_wall_dam_results(const json& doc, json& env) {
    json& r = env["results"];
    const json* sl = find(doc, "swc.slopes");
    const json* wl = find(doc, "swc.walls");
    const json* dm = find(doc, "swc.check_dams");
    if ((sl && sl->is_array()) || (wl && wl->is_array())) {
        json& swc = r["swc"];
        swc["slopes"] = json::array();
        if (sl && sl->is_array())
            for (size_t i = 0; i < sl->size(); ++i) swc["slopes"].push_back(sec::slope_result((*sl)[i], i));
        if (wl && wl->is_array()) {
            swc["walls"] = json::array();
            swc["wall_designs"] = json::array();
            for (size_t i = 0; i < wl->size(); ++i) {
                const json& w = (*wl)[i];
                std::string kind;
                auto bodies = sec::wall_bodies(w, kind);
                json cases = json::array({sec::wall_case(w, bodies, false)});
                if (sec::num(sec::obj(w, "seismic"), "kh", 0) > 0) cases.push_back(sec::wall_case(w, bodies, true));
                json bj = json::array();
                for (auto& b : bodies) bj.push_back({{"name", b.name}, {"polygon", sec::to_json(b.poly)}, {"unit_weight", b.uw}});
                std::string name = sec::text(w, "name", "擋土牆 " + std::to_string(i + 1));
                swc["walls"].push_back({name, cases});
                swc["wall_designs"].push_back({{"name", name}, {"geometry", {{"kind", kind}, {"bodies", bj}}}});
            }
        }
    }
    if (dm && dm->is_array()) {
        r["check_dams"] = json::array();
        for (size_t i = 0; i < dm->size(); ++i) r["check_dams"].push_back(sec::dam_result((*dm)[i], i));
    }
    const json* pr = find(doc, "geotech.profiles");
    const json* bh = find(doc, "geotech.boreholes");
    if (pr && pr->is_array() && bh && bh->is_array()) {
        r["geotech"]["profiles"] = json::array();
        for (size_t i = 0; i < pr->size(); ++i) r["geotech"]["profiles"].push_back(sec::profile_result((*pr)[i], *bh, i));
    }
}

// ---- gabion and MSE walls ------------------------------------------------------------------
// Plain Rankine statics for both: Ka = tan²(45° − φ/2); earth thrust ½·Ka·γ·H² at H/3, surcharge
// Ka·q·H at H/2, seismic kh·W at H/2; sliding μ·ΣV/ΣH; overturning about the toe; resultant
// d = (Mr − Mo)/ΣV from the toe, e = B/2 − d, q = ΣV/B·(1 ± 6e/B).
namespace gm {

double ka(double phiDeg) { double t = std::tan((45.0 - phiDeg / 2) * M_PI / 180); return t * t; }
json check(const std::string& item, double value, const char* op, double limit) {
    bool pass = std::string(op) == ">=" ? value >= limit : value <= limit;
    return {{"item", item}, {"value", value}, {"op", op}, {"limit", limit}, {"pass", pass}};
}

struct Box { double x0, x1, y0, y1; };

// The cages at or above level y0 as one block on a base at y0, pushed on its back over its height.
json analyse(const std::vector<Box>& cages, double y0, double gamma, double kaB, double gammaB, double q, double mu, double kh) {
    double W = 0, Mr = 0, lo = 1e300, hi = -1e300, top = y0;
    for (auto& c : cages) {
        if (c.y0 < y0 - 1e-9) continue;
        double w = gamma * (c.x1 - c.x0) * (c.y1 - c.y0);
        W += w; Mr += w * (c.x0 + c.x1) / 2; top = std::max(top, c.y1);
        if (c.y0 <= y0 + 1e-9) { lo = std::min(lo, c.x0); hi = std::max(hi, c.x1); }
    }
    double H = top - y0, B = std::max(hi - lo, 1e-9);
    double pe = 0.5 * kaB * gammaB * H * H, pq = kaB * q * H, pk = kh * W;
    double sumH = pe + pq + pk, sumMo = pe * H / 3 + pq * H / 2 + pk * H / 2, mr = Mr - W * lo;
    double d = W > 0 ? (mr - sumMo) / W : 0, e = B / 2 - d, qa = W / B;
    // Past the middle third (|e| > B/6) the base pressure is a triangle over 3·(B/2 − |e|), as the walls'.
    bool third = std::fabs(e) <= B / 6;
    double qmax = third ? qa * (1 + 6 * std::fabs(e) / B) : 2 * W / (3 * std::max(1e-6, B / 2 - std::fabs(e)));
    return {{"normal_kn", W}, {"eccentricity_m", e}, {"resultant_point", {lo + d, y0}},
            {"fs_sliding", sumH > 0 ? mu * W / sumH : 99.0}, {"fs_overturning", sumMo > 0 ? mr / sumMo : 99.0},
            {"sum_h", sumH}, {"sum_mo", sumMo}, {"q_max_kpa", qmax},
            {"q_min_kpa", third ? qa * (1 - 6 * std::fabs(e) / B) : 0.0}, {"d_m", d}, {"width_m", B}};
}

// swc.gabion_walls[]: tiers[{width_m, height_m, setback_m}] from the base up (setback_m: the
// tier's front offset from the tier below), unit_weight, backfill_phi_deg, backfill_gamma,
// surcharge_kpa, mu, kh, bearing_kpa.
json gabion(const json& w, size_t ix) {
    std::vector<Box> cages;
    json polys = json::array(), ifaces = json::array();
    double x = 0, y = 0;
    for (auto& t : w.value("tiers", json::array())) {
        x += num(t, "setback_m", 0);
        double bw = num(t, "width_m", 1), bh = num(t, "height_m", 1);
        if (!cages.empty()) ifaces.push_back({{x, y}, {x + bw, y}});
        cages.push_back({x, x + bw, y, y + bh});
        polys.push_back({{"name", "第 " + std::to_string(cages.size()) + " 層"},
                         {"polygon", {{x, y}, {x + bw, y}, {x + bw, y + bh}, {x, y + bh}}}});
        y += bh;
    }
    json geo = {{"cages", polys}, {"interfaces", ifaces}};
    if (w.contains("effective_height_m")) geo["effective_height_m"] = w["effective_height_m"];
    double g = num(w, "unit_weight", 17), kaB = ka(num(w, "backfill_phi_deg", 30)), gB = num(w, "backfill_gamma", 18);
    double q = num(w, "surcharge_kpa", 0), mu = num(w, "mu", 0.6), kh = num(w, "kh", 0), qa = num(w, "bearing_kpa", 300);
    json cases = json::array();
    for (int seismic = 0; seismic <= (kh > 0 ? 1 : 0); ++seismic) {
        double k = seismic ? kh : 0, fsS = seismic ? 1.2 : 1.5, fsO = seismic ? 1.5 : 2.0;
        json base = analyse(cages, 0, g, kaB, gB, q, mu, k), checks = json::array(), ifs = json::array();
        double B = base["width_m"];
        checks.push_back(check("基底滑動", base["fs_sliding"], ">=", fsS));
        checks.push_back(check("傾倒", base["fs_overturning"], ">=", fsO));
        checks.push_back(check("偏心", std::fabs(base["eccentricity_m"].get<double>()), "<=", B / (seismic ? 3 : 6)));
        checks.push_back(check("基底承載", base["q_max_kpa"], "<=", qa));
        for (size_t i = 1; i < cages.size(); ++i) {
            json a = analyse(cages, cages[i].y0, g, kaB, gB, q, mu, k);
            checks.push_back(check("第 " + std::to_string(i) + " 處層間滑動", a["fs_sliding"], ">=", fsS));
            ifs.push_back({{"index", (int)i}, {"fs_sliding", a["fs_sliding"]}, {"analysis", a}});
        }
        cases.push_back({{"case", seismic ? "地震" : "常時"}, {"base", {{"fs_sliding", base["fs_sliding"]}, {"analysis", base}}},
                         {"interfaces", ifs}, {"checks", checks}});
    }
    return {{"name", w.value("name", "G" + std::to_string(ix + 1))}, {"geometry", geo}, {"cases", cases}};
}

// swc.mse_walls[]: height_m, length_m, spacing_m, embed_m, reinforced_phi_deg, reinforced_gamma,
// backfill_phi_deg, backfill_gamma, surcharge_kpa, t_allow_kn, mu. Each level at depth z carries
// Tmax = Ka_r·(γr·z + q)·Sv, its active length la = (H − z)·tan(45° − φr/2), and pulls out
// against 2·(L − la)·σv·(2/3)·tan φr with FS 1.5.
json mse(const json& w, size_t ix) {
    double H = num(w, "height_m", 6), L = num(w, "length_m", 0.7 * H), sv = num(w, "spacing_m", 0.5);
    double phiR = num(w, "reinforced_phi_deg", 34), gR = num(w, "reinforced_gamma", 19);
    double kaB = ka(num(w, "backfill_phi_deg", 30)), gB = num(w, "backfill_gamma", 18), kaR = ka(phiR);
    double q = num(w, "surcharge_kpa", 0), tAllow = num(w, "t_allow_kn", 40), mu = num(w, "mu", std::tan(phiR * M_PI / 180));
    double f1 = 0.5 * kaB * gB * H * H, f2 = kaB * q * H, v1 = gR * H * L;
    double e = (f1 * H / 3 + f2 * H / 2) / v1, slide = mu * v1 / (f1 + f2);
    json checks = json::array({check("外部 滑動", slide, ">=", 1.5), check("外部 偏心", e, "<=", L / 6)}), levels = json::array();
    double tanA = std::tan((45 - phiR / 2) * M_PI / 180), tanR = std::tan(phiR * M_PI / 180);
    int k = 0;
    for (double z = sv / 2; z < H; z += sv) {
        double sigma = gR * z + q, tmax = kaR * sigma * sv, la = std::min((H - z) * tanA, L);
        double pr = 2 * (L - la) * sigma * (2.0 / 3) * tanR;
        double tr = tmax / tAllow, pu = pr > 0 ? 1.5 * tmax / pr : 99.0;
        std::string lv = "第 " + std::to_string(++k) + " 層";
        checks.push_back(check(lv + " 抗拉", tr, "<=", 1));
        checks.push_back(check(lv + " 抗拔", pu, "<=", 1));
        levels.push_back({{"z", z}, {"la", la}, {"tmax", tmax}, {"tension_ratio", tr}, {"pullout_ratio", pu}});
    }
    json forces = {{"height", H}, {"v1_x", L / 2}, {"h_back", num(w, "h_back_m", H)}, {"f1", f1}, {"f2", f2}};
    // σv = V / (L − 2e); past the middle third (e > L/6) the triangle's peak 2V / (3·(L/2 − e)), as the walls'.
    double sigmaV = e <= L / 6 ? v1 / (L - 2 * e) : 2 * v1 / (3 * std::max(1e-6, L / 2 - e));
    json combos = json::array({{{"name", "常時"}, {"sliding_ratio", slide}, {"e", e}, {"sigma_v", sigmaV}}});
    json design = {{"external", {{"forces", forces}, {"combinations", combos}}}, {"levels", levels}, {"checks", checks},
                   {"ka_r", kaR}, {"kab", kaB}, {"embed_m", num(w, "embed_m", 0)}};
    return {{"name", w.value("name", "M" + std::to_string(ix + 1))}, {"design", design}};
}

}  // namespace gm

void add_gabion_mse_results(const json& doc, json& env) {
    const json* gw = find(doc, "swc.gabion_walls");
    const json* mw = find(doc, "swc.mse_walls");
    if (!(gw && gw->is_array()) && !(mw && mw->is_array())) return;
    json& swc = env["results"]["swc"];
    if (!swc.contains("slopes")) swc["slopes"] = json::array();  // FillSlopes reads it whenever swc is there
    if (gw && gw->is_array()) {
        swc["gabion_walls"] = json::array();
        for (size_t i = 0; i < gw->size(); ++i) swc["gabion_walls"].push_back(gm::gabion((*gw)[i], i));
    }
    if (mw && mw->is_array()) {
        swc["mse_walls"] = json::array();
        for (size_t i = 0; i < mw->size(); ++i) swc["mse_walls"].push_back(gm::mse((*mw)[i], i));
    }
}

}  // namespace

void add_section_results(const json& doc, json& env) {
    try {
        add_slope_wall_dam_results(doc, env);
        add_gabion_mse_results(doc, env);
    } catch (const std::exception& e) {
        env["ok"] = false;
        env["error"] = e.what();
    }
    // The results page's KPI cards read swc.ditches whenever swc is there.
    json& r = env["results"];
    if (r.contains("swc") && !r["swc"].contains("ditches")) r["swc"]["ditches"] = json::array();
}

}  // namespace hy
