// Stand-in for the calculation core hy_ffi.dll: the engineering tools. It answers the tool list,
// the tool forms' texts in English and Japanese (data/tools_l10n.tsv), a tool run (values, checks,
// apply suggestions, steps; in the language of its `_locale`), its sketch scenes and its export as
// a project element. Every tool is a rule set in data/tools.json: its form fields (the ToolInfoDto
// shape) and its formulas, which a small expression evaluator here works out from the form's input.
#include "core.h"

#include <algorithm>
#include <cctype>
#include <cmath>
#include <cstring>
#include <cstdio>
#include <fstream>
#include <map>
#include <stdexcept>

namespace hy {

namespace {

constexpr double kPi = 3.14159265358979323846, kG = 9.81;

// ---- values and the expression evaluator --------------------------------------------------------
// An expression is C-like: numbers, 'strings', names of fields and earlier values, + - * / ^,
// comparisons, && || !, c ? a : b, and the functions in call() below.
struct Val {
    double n = 0;
    std::string s;
    bool str = false;
    bool flag = false;  // a bool field as it is: a template writes it as true/false
};
using Vars = std::map<std::string, Val>;

Val num(double d) { return {d, "", false}; }

double bar_mm(const std::string& s) {  // "D25" → 25
    size_t i = s.find_first_of("0123456789");
    return i == std::string::npos ? 0 : std::atof(s.c_str() + i);
}
double bar_cm2(const std::string& s) { double d = bar_mm(s) / 10; return kPi * d * d / 4; }

// Section of a channel: trapezoid (b, z), rectangle (b) or circle (d) at depth y.
struct Sec { double a, p, t; };
Sec section(const std::string& shape, double b, double z, double d, double y) {
    if (shape == "circle") {
        y = std::clamp(y, 1e-9, d);
        double th = 2 * std::acos(1 - 2 * y / d);
        return {d * d / 8 * (th - std::sin(th)), th * d / 2, std::max(1e-9, d * std::sin(th / 2))};
    }
    if (shape != "trapezoid") z = 0;
    return {(b + z * y) * y, b + 2 * y * std::sqrt(1 + z * z), b + 2 * z * y};
}

// Simplified Bishop on a plain slope (height h, run m per unit height, toe at the origin, water
// table wt above the toe): the least FS over a grid of toe circles. what: 0 fs, 1 xc, 2 zc, 3 r.
double bishop(double h, double m, double c, double phi, double g, double wt, int what) {
    double tf = std::tan(phi * kPi / 180), best[4] = {1e300, 0, 0, 0};
    auto ground = [&](double x) { return x <= 0 ? 0 : std::min(h, x / std::max(m, 1e-6)); };
    for (int i = 0; i <= 16; ++i)
        for (int j = 0; j <= 16; ++j) {
            double xc = -0.5 * h + (m * h + h) * i / 16, zc = 1.05 * h + 2.5 * h * j / 16, r = std::hypot(xc, zc);
            if (zc - h >= r) continue;
            double x1 = xc + std::sqrt(r * r - (zc - h) * (zc - h)), dx = x1 / 30, drive = 0;
            struct S { double w, a, u; };
            std::vector<S> sl;
            for (int k = 0; k < 30; ++k) {
                double x = (k + 0.5) * dx, ys = zc - std::sqrt(std::max(0.0, r * r - (x - xc) * (x - xc)));
                double hs = ground(x) - ys;
                if (hs <= 0) continue;
                double a = std::asin(std::clamp((x - xc) / r, -1.0, 1.0));
                sl.push_back({g * hs * dx, a, 9.81 * std::max(0.0, std::min(wt, ground(x)) - ys)});
                drive += sl.back().w * std::sin(a);
            }
            if (drive <= 1e-9) continue;
            double fs = 1;
            for (int it = 0; it < 30; ++it) {
                double res = 0;
                for (auto& s : sl)
                    res += (c * dx + std::max(0.0, s.w - s.u * dx) * tf) / std::max(0.2, std::cos(s.a) + std::sin(s.a) * tf / fs);
                fs = res / drive;
            }
            if (fs > 0 && fs < best[0]) { best[0] = fs; best[1] = xc; best[2] = zc; best[3] = r; }
        }
    return best[std::clamp(what, 0, 3)];
}

struct Parser {
    const std::string& t;
    const Vars& vars;
    size_t i = 0;

    [[noreturn]] void bad(const std::string& why) { throw std::runtime_error(why + " in formula: " + t); }
    void ws() { while (i < t.size() && std::isspace((unsigned char)t[i])) ++i; }
    bool eat(const char* tok) {
        ws();
        size_t n = std::strlen(tok);
        if (t.compare(i, n, tok) != 0) return false;
        // "<" must not take the first half of "<=", nor "=" of "==".
        if (n == 1 && i + 1 < t.size() && t[i + 1] == '=' && std::strchr("<>!=", tok[0])) return false;
        i += n;
        return true;
    }
    Val expr() {
        Val c = lor();
        if (!eat("?")) return c;
        Val a = expr();
        if (!eat(":")) bad("missing ':'");
        Val b = expr();
        return truth(c) ? a : b;
    }
    static bool truth(const Val& v) { return v.str ? !v.s.empty() : v.n != 0; }
    Val lor() { Val a = land(); while (eat("||")) { Val b = land(); a = num(truth(a) || truth(b)); } return a; }
    Val land() { Val a = cmp(); while (eat("&&")) { Val b = cmp(); a = num(truth(a) && truth(b)); } return a; }
    Val cmp() {
        Val a = add();
        for (const char* op : {"==", "!=", "<=", ">=", "<", ">"})
            if (eat(op)) {
                Val b = add();
                std::string o = op;
                if (a.str || b.str) return num((a.s == b.s) == (o == "=="));
                double x = a.n, y = b.n;
                return num(o == "==" ? x == y : o == "!=" ? x != y : o == "<=" ? x <= y : o == ">=" ? x >= y : o == "<" ? x < y : x > y);
            }
        return a;
    }
    Val add() {
        Val a = mul();
        for (;;) {
            if (eat("+")) a = num(a.n + mul().n);
            else if (eat("-")) a = num(a.n - mul().n);
            else return a;
        }
    }
    Val mul() {
        Val a = unary();
        for (;;) {
            if (eat("*")) a = num(a.n * unary().n);
            else if (eat("/")) a = num(a.n / unary().n);
            else return a;
        }
    }
    Val unary() {
        if (eat("-")) return num(-unary().n);
        if (eat("!")) return num(!truth(unary()));
        Val a = primary();
        if (eat("^")) return num(std::pow(a.n, unary().n));
        return a;
    }
    Val primary() {
        ws();
        if (i >= t.size()) bad("unexpected end");
        if (eat("(")) { Val v = expr(); if (!eat(")")) bad("missing ')'"); return v; }
        if (t[i] == '\'') {
            size_t e = t.find('\'', i + 1);
            if (e == std::string::npos) bad("unclosed string");
            Val v{0, t.substr(i + 1, e - i - 1), true};
            i = e + 1;
            return v;
        }
        if (std::isdigit((unsigned char)t[i]) || t[i] == '.') {
            char* end;
            double d = std::strtod(t.c_str() + i, &end);
            i = end - t.c_str();
            return num(d);
        }
        size_t s = i;
        while (i < t.size() && (std::isalnum((unsigned char)t[i]) || t[i] == '_')) ++i;
        if (s == i) bad(std::string("unexpected '") + t[i] + "'");
        std::string name = t.substr(s, i - s);
        if (eat("(")) {
            std::vector<Val> a;
            if (!eat(")")) {
                do a.push_back(expr()); while (eat(","));
                if (!eat(")")) bad("missing ')'");
            }
            return call(name, a);
        }
        if (name == "pi") return num(kPi);
        if (name == "g") return num(kG);
        auto it = vars.find(name);
        if (it == vars.end()) bad("unknown name '" + name + "'");
        return it->second;
    }
    Val call(const std::string& f, const std::vector<Val>& a) {
        auto n = [&](size_t k) { if (k >= a.size()) bad(f + "() needs more arguments"); return a[k].n; };
        auto s = [&](size_t k) { if (k >= a.size()) bad(f + "() needs more arguments"); return a[k].s; };
        double d2r = kPi / 180;
        if (f == "sqrt") return num(std::sqrt(n(0)));
        if (f == "abs") return num(std::fabs(n(0)));
        if (f == "exp") return num(std::exp(n(0)));
        if (f == "ln") return num(std::log(n(0)));
        if (f == "log10") return num(std::log10(n(0)));
        if (f == "floor") return num(std::floor(n(0)));
        if (f == "ceil") return num(std::ceil(n(0)));
        if (f == "round") return num(std::round(n(0)));
        if (f == "min") { double m = n(0); for (auto& v : a) m = std::min(m, v.n); return num(m); }
        if (f == "max") { double m = n(0); for (auto& v : a) m = std::max(m, v.n); return num(m); }
        if (f == "clamp") return num(std::clamp(n(0), n(1), n(2)));
        if (f == "sind") return num(std::sin(n(0) * d2r));
        if (f == "cosd") return num(std::cos(n(0) * d2r));
        if (f == "tand") return num(std::tan(n(0) * d2r));
        if (f == "atand") return num(std::atan(n(0)) / d2r);
        if (f == "acos") return num(std::acos(n(0)));
        // Channel section at depth y: area, wetted perimeter, top width; Manning discharge.
        if (f == "area" || f == "perim" || f == "topw" || f == "mq") {
            Sec c = section(s(0), n(1), n(2), n(3), n(4));
            if (f == "area") return num(c.a);
            if (f == "perim") return num(c.p);
            if (f == "topw") return num(c.t);
            return num(c.a * std::pow(c.a / c.p, 2.0 / 3) * std::sqrt(n(6)) / n(5));
        }
        // Rebar: bar diameter (mm) and area (cm²), area per metre at a spacing (cm²/m).
        if (f == "bar_mm") return num(bar_mm(s(0)));
        if (f == "bar_cm2") return num(bar_cm2(s(0)));
        if (f == "as_m") return num(bar_cm2(s(0)) * 100 / std::max(1.0, n(1)));
        // Design strengths of a section b (cm, default 100) wide with effective depth d (cm), steel
        // As (cm²), fc′ and fy in kgf/cm²: φMn = 0.9·As·fy·(d − a/2), a = As·fy/(0.85·fc′·b), in
        // kN·m; φVc = 0.75·0.53·√fc′·b·d in kN.
        if (f == "phimn") {
            double b = a.size() > 4 ? n(4) : 100, as = n(0), d = n(1), fc = n(2), fy = n(3);
            double aa = as * fy / (0.85 * fc * b);
            return num(0.9 * as * fy * std::max(0.0, d - aa / 2) * 9.80665e-5);
        }
        if (f == "phivc") return num(0.75 * 0.53 * std::sqrt(n(1)) * (a.size() > 2 ? n(2) : 100) * n(0) * 9.80665e-3);
        if (f == "bishop") return num(bishop(n(0), n(1), n(2), n(3), n(4), n(5), (int)n(6)));
        bad("unknown function '" + f + "'");
    }
};

Val eval(const std::string& e, const Vars& v) {
    Parser p{e, v};
    Val r = p.expr();
    p.ws();
    if (p.i != e.size()) p.bad("unexpected text '" + e.substr(p.i) + "'");
    return r;
}

// The root of f(x) = 0 for x in [lo, hi] by bisection, f given as an expression in "x".
double solve(const std::string& e, Vars v, double lo, double hi) {
    auto f = [&](double x) { v["x"] = num(x); return eval(e, v).n; };
    double fa = f(lo), fb = f(hi);
    if (!(fa * fb <= 0)) return std::fabs(fa) < std::fabs(fb) ? lo : hi;
    for (int k = 0; k < 100; ++k) {
        double m = (lo + hi) / 2, fm = f(m);
        if ((fm <= 0) == (fa <= 0)) { lo = m; fa = fm; } else hi = m;
    }
    return (lo + hi) / 2;
}

// Four significant digits (or sig), in plain decimals: 201.6, 3.119, 0.01230.
std::string fmt(double v, int sig = 4) {
    if (!std::isfinite(v)) return "—";
    int dec = v == 0 ? 3 : std::clamp(sig - 1 - (int)std::floor(std::log10(std::fabs(v))), 0, 9);
    char b[64];
    std::snprintf(b, sizeof b, "%.*f", dec, v);
    std::string r = b;
    if (sig > 4 && r.find('.') != std::string::npos) {  // 19.6133, not 19.613300
        r.erase(r.find_last_not_of('0') + 1);
        if (r.back() == '.') r.pop_back();
    }
    return r;
}

// ---- the catalog ---------------------------------------------------------------------------
const json& catalog() {
    static const json c = [] {
        std::ifstream f(data_path("tools.json"));
        return f ? json::parse(f, nullptr, false) : json();
    }();
    return c;
}
const json* tool(const std::string& name) {
    const json& c = catalog();
    if (!c.contains("tools")) return nullptr;
    for (auto& t : c["tools"]) if (t.value("name", "") == name) return &t;
    return nullptr;
}
std::string lang(const json& in) {
    std::string l = in.is_object() ? in.value("_locale", "") : "";
    return l.rfind("en", 0) == 0 ? "en" : l.rfind("ja", 0) == 0 ? "ja" : "zh";
}
std::string pick(const std::string& l, const char* zh, const char* en, const char* ja) { return l == "en" ? en : l == "ja" ? ja : zh; }
// data/tools_l10n.tsv: each Chinese text of the catalog with its English and Japanese.
const std::map<std::string, std::pair<std::string, std::string>>& l10n() {
    static const std::map<std::string, std::pair<std::string, std::string>> m = [] {
        std::map<std::string, std::pair<std::string, std::string>> r;
        for (auto& row : tsv_rows("tools_l10n.tsv")) if (row.size() >= 3) r[row[0]] = {row[1], row[2]};
        return r;
    }();
    return m;
}
// A catalog text in language l; a text without a row stands as it is.
std::string tr(const std::string& l, const std::string& zh) {
    auto it = l == "zh" ? l10n().end() : l10n().find(zh);
    return it == l10n().end() ? zh : l == "en" ? it->second.first : it->second.second;
}
std::string title(const json& t, const std::string& l) { return l == "zh" ? t.value("title", "") : t.value(l, t.value("title", "")); }

// The form's input over the field defaults; a number field that is missing without a default, or
// that is not a number, is refused with its key.
bool inputs(const json& t, const json& in, Vars& v, json& used, std::string& bad) {
    for (auto& f : t["fields"]) {
        std::string k = f.value("key", ""), kind = f.value("kind", "number");
        const json* x = in.is_object() && in.contains(k) && !in[k].is_null() ? &in[k] : f.contains("default") ? &f["default"] : nullptr;
        if (!x) { bad = k; return false; }
        if (kind == "choice" || kind == "text") { v[k] = {0, x->is_string() ? x->get<std::string>() : x->dump(), true}; used[k] = v[k].s; continue; }
        double d;
        if (x->is_number()) d = x->get<double>();
        else if (x->is_boolean()) d = x->get<bool>();
        else if (x->is_string() && (x->get<std::string>() == "true" || x->get<std::string>() == "false")) d = x->get<std::string>() == "true";
        else {
            std::string s = x->is_string() ? x->get<std::string>() : "";
            char* end = nullptr;
            d = std::strtod(s.c_str(), &end);
            if (s.empty() || *end || !std::isfinite(d)) { bad = k; return false; }
        }
        v[k] = num(d);
        v[k].flag = kind == "bool";
        if (kind == "bool") used[k] = d != 0;
        else if (kind == "integer") used[k] = (long long)std::llround(d);
        else used[k] = d;
    }
    v["_market"] = {0, in.is_object() ? in.value("_market", "tw") : "tw", true};
    return true;
}

std::string field_label(const json& t, const std::string& k) {
    for (auto& f : t["fields"]) if (f.value("key", "") == k) return f.value("label", k);
    return k;
}

// Values in order (each may use the fields and the values before it, by "var" where given, else
// by key); a value with "solve" is the root in x of that expression between lo and hi.
void compute(const json& t, Vars& v, json& values, json& text, const std::string& l) {
    for (auto& o : t.value("values", json::array())) {
        std::string k = o["key"], f = o.value("f", "");
        double d = o.contains("solve") ? solve(o["solve"], v, eval(o.value("lo", "0"), v).n, eval(o.value("hi", "100"), v).n)
                                       : eval(f, v).n;
        v[o.value("var", k)] = num(d);
        std::string unit = o.value("unit", "");
        if (!unit.empty() && unit[0] == '=') unit = eval(unit.substr(1), v).s;
        std::string label = tr(l, o.value("label", k)), shown = fmt(d, o.value("sig", 4));
        values.push_back({{"key", k}, {"label", label}, {"value", shown}, {"unit", unit},
                          {"formula", o.contains("solve") ? o["solve"].get<std::string>() + " = 0" : f},
                          {"ref", o.value("ref", "")}, {"text", shown + (unit.empty() ? "" : " " + unit)}});
        text.push_back(label + " = " + (o.contains("solve") ? "root of " + o["solve"].get<std::string>() : f) + " = " + shown +
                       (unit.empty() ? "" : " " + unit));
    }
}

// Tables: {key, title, columns, rows: [[cell expr…]…]} or {…, n, cells: [expr…]} with k = 0…n−1;
// a cell that evaluates to text is shown as it is, a whole number without decimals, else four digits.
json tables_of(const json& t, Vars v, const std::string& l) {
    json out = json::array();
    for (auto& tb : t.value("tables", json::array())) {
        json rows = json::array(), spec = tb.value("rows", json::array());
        int n = tb.contains("n") ? (int)eval(tb["n"], v).n : (int)spec.size();
        for (int i = 0; i < std::min(n, 500); ++i) {
            v["k"] = num(i);
            json row = json::array();
            for (auto& c : tb.contains("cells") ? tb["cells"] : spec[i]) {
                Val x = eval(c, v);
                row.push_back(x.str ? x.s : x.n == std::round(x.n) && std::fabs(x.n) < 1e6 ? std::to_string((long long)x.n) : fmt(x.n));
            }
            rows.push_back(row);
        }
        json cols = json::array();
        for (auto& c : tb["columns"]) cols.push_back(tr(l, c));
        out.push_back({{"key", tb["key"]}, {"title", tr(l, tb.value("title", ""))}, {"columns", cols}, {"rows", rows}});
    }
    return out;
}

// A check: {item, f, op, limit[, when]} → the ToolCheckDto row; NaN values are undetermined.
json checks_of(const json& t, const Vars& v, const std::string& basis, const std::string& l) {
    json out = json::array();
    for (auto& c : t.value("checks", json::array())) {
        if (c.contains("when") && !Parser::truth(eval(c["when"], v))) continue;
        double x = eval(c["f"], v).n, lim = eval(c["limit"], v).n;
        std::string op = c.value("op", "<=");
        bool pass = op == ">=" ? x >= lim : op == "<" ? x < lim : op == ">" ? x > lim : x <= lim;
        std::string st = std::isfinite(x) ? (pass ? "pass" : "fail") : "undetermined";
        std::string opText = op == "<=" ? "≤" : op == ">=" ? "≥" : op, item = tr(l, c.value("item", ""));
        out.push_back({{"item", item}, {"value", fmt(x)}, {"criterion", opText + " " + fmt(lim)}, {"pass", st == "pass"},
                       {"status", st}, {"reason", st == "pass" ? "" : item + " = " + fmt(x) + ", " + opText + " " + fmt(lim)},
                       {"basis", basis}, {"role", "check"}, {"outcome", st}});
    }
    return out;
}

// The tool's inputs and results: {output, plain} or an error with the field that stopped it.
bool run(const json& t, const json& in, json& out, Vars& v, json& used, std::string& err, std::string& field) {
    used = json::object();
    if (!inputs(t, in, v, used, field)) {
        err = "missing or non-numeric field '" + field + "' (" + field_label(t, field) + ")";
        return false;
    }
    try {
        json values = json::array(), text = json::array(), apply = json::array();
        std::string l = lang(in), ttl = title(t, l);
        compute(t, v, values, text, l);
        std::string basis = tr(l, t.value("basis", ""));
        json checks = checks_of(t, v, basis, l);
        for (auto& a : t.value("apply", json::array()))
            apply.push_back({{"param", a["param"]}, {"suggested", fmt(eval(a["f"], v).n)}, {"reason", tr(l, a.value("reason", ""))}, {"basis", basis}});
        int pass = 0, fail = 0, und = 0;
        for (auto& c : checks) (c["status"] == "pass" ? pass : c["status"] == "fail" ? fail : und)++;
        json notes = json::array({pick(l, "計算法域：", "Design jurisdiction: ", "適用基準：") + v["_market"].s});
        std::string sum = std::to_string(pass) + " pass · " + std::to_string(fail) + " fail" + (und ? " · " + std::to_string(und) + " undetermined" : "");
        out = {{"tool", t["name"]}, {"title", ttl}, {"basis", basis}, {"values", values}, {"text", text}, {"checks", checks},
               {"tables", tables_of(t, v, l)}, {"notes", notes}, {"apply", apply},
               {"summary", {{"checks", {{"pass", pass}, {"fail", fail}, {"undetermined", und}}}, {"text", sum}}}};
    } catch (const std::exception& e) {
        err = e.what();
        return false;
    }
    return true;
}

std::string plain(const json& o) {
    std::string s = o["title"].get<std::string>() + "\n";
    for (auto& x : o["values"]) s += "  " + x["label"].get<std::string>() + " = " + x["text"].get<std::string>() + "\n";
    for (auto& c : o["checks"]) s += "  [" + c["status"].get<std::string>() + "] " + c["item"].get<std::string>() + " " + c["value"].get<std::string>() + " " + c["criterion"].get<std::string>() + "\n";
    s += "  " + o["basis"].get<std::string>() + "\n";
    return s;
}

// ---- sketches --------------------------------------------------------------------------------
// The tool's "sketch" rule: w, h (m) of its outline; t (m) the section's thickness, spacing (cm)
// and bar of its main bars; mu and cap the values that the moment view sets side by side.
// Variant "" is the outline, "rebar" the bar section, "moment" Mu along the member against φMn.
json scene(const json& t, const Vars& v, const std::string& variant, double W, double H) {
    const json& sk = t.value("sketch", json::object());
    auto e = [&](const char* k, const char* d) { return eval(sk.value(k, d), v).n; };
    json s = {{"width", W}, {"height", H}, {"polygons", json::array()}, {"lines", json::array()}, {"labels", json::array()},
              {"arrows", json::array()}, {"axes", json::array()}};
    auto label = [&](double x, double y, const std::string& txt, const char* anchor = "center") {
        s["labels"].push_back({{"x", x}, {"y", y}, {"text", txt}, {"anchor", anchor}});
    };
    double m = 40;
    if (variant == "moment") {
        double mu = e("mu", "0"), cap = e("cap", "0"), top = std::max({mu, cap, 1e-9}) * 1.15;
        double x0 = m, x1 = W - m, yb = H - m, sy = (H - 2 * m) / top;
        json curve = json::array();
        for (int k = 0; k <= 40; ++k) {
            double r = k / 40.0;
            curve.push_back({x0 + (x1 - x0) * r, yb - 4 * r * (1 - r) * mu * sy});
        }
        s["axes"].push_back({{"from", {x0, yb}}, {"to", {x1, yb}}, {"title", "x"}});
        s["axes"].push_back({{"from", {x0, yb}}, {"to", {x0, m / 2}}, {"title", "M (kN·m)"}});
        s["lines"].push_back({{"points", curve}, {"tone", mu > cap ? "error" : "accent"}, {"width", 2.0}});
        s["lines"].push_back({{"points", {{x0, yb - cap * sy}, {x1, yb - cap * sy}}}, {"tone", "ok"}, {"dash", "dashed"}});
        label((x0 + x1) / 2, yb - mu * sy - 8, "Mu = " + fmt(mu) + " kN·m");
        label(x1, yb - cap * sy - 8, "φMn = " + fmt(cap) + " kN·m", "right");
        return s;
    }
    if (variant == "rebar") {
        double th = std::max(0.05, e("t", "0.3")), sp = std::max(1.0, e("spacing", "15")), len = 1.0;
        double sc = std::min((W - 2 * m) / len, (H - 2 * m) / th), x0 = (W - len * sc) / 2, y0 = (H - th * sc) / 2;
        double cov = std::min(th * sc / 4, 0.06 * sc);
        s["polygons"].push_back({{"points", {{x0, y0}, {x0 + len * sc, y0}, {x0 + len * sc, y0 + th * sc}, {x0, y0 + th * sc}}},
                                 {"fill", "concrete"}, {"stroke", "stroke"}});
        int nb = std::max(1, (int)std::floor(100 / sp));
        for (int face = 0; face < 2; ++face) {
            double y = face ? y0 + th * sc - cov : y0 + cov;
            for (int k = 0; k < nb; ++k) {
                double x = x0 + (k + 0.5) * len * sc / nb, r = 3;
                s["polygons"].push_back({{"points", {{x - r, y - r}, {x + r, y - r}, {x + r, y + r}, {x - r, y + r}}}, {"fill", "accent"}});
            }
        }
        std::string bar = sk.contains("bar") ? eval(sk["bar"], v).s : "";
        label(W / 2, y0 - 10, bar + " @ " + fmt(sp) + " cm");
        label(x0 + len * sc + 6, y0 + th * sc / 2, "t = " + fmt(th) + " m", "left");
        return s;
    }
    double w = std::max(0.05, e("w", "1")), h = std::max(0.05, e("h", "1"));
    double sc = std::min((W - 2 * m) / w, (H - 2 * m) / h), x0 = (W - w * sc) / 2, y0 = (H - h * sc) / 2;
    s["polygons"].push_back({{"points", {{x0, y0}, {x0 + w * sc, y0}, {x0 + w * sc, y0 + h * sc}, {x0, y0 + h * sc}}},
                             {"fill", "concrete"}, {"stroke", "stroke"}, {"opacity", 0.9}});
    s["lines"].push_back({{"points", {{m / 2, y0 + h * sc}, {W - m / 2, y0 + h * sc}}}, {"tone", "soil_line"}});
    s["arrows"].push_back({{"from", {x0, y0 + h * sc + 14}}, {"to", {x0 + w * sc, y0 + h * sc + 14}}, {"bidirectional", true}});
    s["arrows"].push_back({{"from", {x0 - 14, y0}}, {"to", {x0 - 14, y0 + h * sc}}, {"bidirectional", true}});
    label(x0 + w * sc / 2, y0 + h * sc + 28, "B = " + fmt(w) + " m");
    label(x0 - 18, y0 + h * sc / 2, "H = " + fmt(h) + " m", "right");
    return s;
}

// ---- export ----------------------------------------------------------------------------------
// "=expr" strings of the element template are evaluated; everything else is copied. A member
// "=expr": {case: {…}} of an object puts the members of the case that the expression names (a
// text, e.g. a choice field) in its place.
json fill(const json& tpl, const Vars& v) {
    if (tpl.is_string() && !tpl.get<std::string>().empty() && tpl.get<std::string>()[0] == '=') {
        Val r = eval(tpl.get<std::string>().substr(1), v);
        if (r.str) return r.s;
        if (r.flag) return r.n != 0;
        return std::round(r.n * 1e6) / 1e6;
    }
    if (tpl.is_object()) {
        json o = json::object();
        for (auto& [k, x] : tpl.items())
            if (k.size() > 1 && k[0] == '=') {
                std::string c = eval(k.substr(1), v).s;
                if (x.contains(c)) o.update(fill(x[c], v));
            } else
                o[k] = fill(x, v);
        return o;
    }
    if (tpl.is_array()) {
        json o = tpl;
        for (auto& x : o) x = fill(x, v);
        return o;
    }
    return tpl;
}

std::string target_of(const json& t, const Vars& v) {
    const json& tg = t["target"];
    if (tg.is_string()) return tg;
    auto it = v.find(t.value("target_by", "mode"));
    std::string key = it != v.end() ? it->second.s : "";
    return tg.contains(key) ? tg[key].get<std::string>() : std::string();
}

}  // namespace

char* tool_list() {
    if (!catalog().contains("tools")) return fail("tool catalog not found: " + data_path("tools.json").string());
    json tools = json::array();
    for (auto& t : catalog()["tools"]) {
        if (t.value("builtin", false)) continue;  // the window builds these forms itself
        json o = json::object();
        for (const char* k : {"name", "category", "title", "summary", "basis", "groups", "fields"})
            if (t.contains(k)) o[k] = t[k];
        tools.push_back(o);
    }
    return out({{"ok", true}, {"tools", tools}});
}

// Categories and titles from data/tools.json; each tool's summary, basis, field labels, help, units,
// choices and group titles from data/tools_l10n.tsv (Chinese, English, Japanese), a text with no CJK
// character (no UTF-8 lead byte E3-E9 or EF) standing as it is.
char* tool_catalog_l10n() {
    json en = json::object(), ja = json::object();
    auto put = [&](const std::string& key, const json& zh) {
        if (!zh.is_string() || zh.get<std::string>().empty()) return;
        std::string z = zh.get<std::string>();
        if (auto it = l10n().find(z); it != l10n().end()) { en[key] = it->second.first; ja[key] = it->second.second; }
        else if (std::none_of(z.begin(), z.end(), [](unsigned char ch) { return (ch >= 0xE3 && ch <= 0xE9) || ch == 0xEF; })) en[key] = ja[key] = z;
    };
    const json& c = catalog();
    const json cats = c.value("categories", json::object());
    for (auto& [zh, tr] : cats.items()) {
        en["cat:" + zh] = tr.value("en", zh);
        ja["cat:" + zh] = tr.value("ja", zh);
    }
    if (c.contains("tools"))
        for (auto& t : c["tools"]) {
            std::string n = t.value("name", "");
            if (t.contains("en")) en[n + ":title"] = t["en"];
            if (t.contains("ja")) ja[n + ":title"] = t["ja"];
            put(n + ":summary", t.value("summary", json()));
            put(n + ":basis", t.value("basis", json()));
            for (auto& g : t.value("groups", json::array())) put("group:" + g.value("key", ""), g.value("label", json()));
            for (auto& f : t.value("fields", json::array())) {
                std::string k = n + "." + f.value("key", "");
                put(k + ":label", f.value("label", json()));
                put(k + ":help", f.value("help", json()));
                put(k + ":unit", f.value("unit", json()));
                for (auto& ch : f.value("choices", json::array())) put(k + "=" + scalar_text(ch.value("value", json())), ch.value("label", json()));
            }
        }
    return out({{"ok", true}, {"en", en}, {"ja", ja}});
}

char* tool_run(const std::string& name, const std::string& input) {
    const json* t = tool(name);
    if (!t) return fail("unknown tool '" + name + "'", "unknown_tool");
    json in = json::parse(input, nullptr, false), o, used;
    if (in.is_discarded()) return fail("tool input is not JSON", "bad_input");
    Vars v;
    std::string err, field;
    if (!run(*t, in, o, v, used, err, field)) return fail(err, field.empty() ? "formula" : "bad_field", field);
    json env = {{"ok", true}, {"output", o}, {"plain", plain(o)}, {"sketch", nullptr}};
    if (t->value("scene", false)) env["sketch"] = scene(*t, v, "", 520, 272);
    return out(env);
}

char* tool_sketch(const std::string& spec, const std::string& input, double w, double h) {
    size_t colon = spec.find(':');
    std::string name = spec.substr(0, colon), variant = colon == std::string::npos ? "" : spec.substr(colon + 1);
    const json* t = tool(name);
    if (!t) return fail("unknown tool '" + name + "'", "unknown_tool");
    json in = json::parse(input, nullptr, false), o, used;
    Vars v;
    std::string err, field;
    if (in.is_discarded() || !run(*t, in, o, v, used, err, field)) return fail(err.empty() ? "tool input is not JSON" : err, "", field);
    try {
        return out({{"ok", true}, {"variant", variant}, {"sketch", scene(*t, v, variant, w > 0 ? w : 540, h > 0 ? h : 272)}});
    } catch (const std::exception& e) {
        return fail(e.what());
    }
}

char* tool_export(const std::string& name, const std::string& input) {
    const json* t = tool(name);
    if (!t) return out({{"ok", false}, {"error", "unknown tool '" + name + "'"}});
    json in = json::parse(input, nullptr, false), o, used;
    Vars v;
    std::string err, field;
    if (in.is_discarded() || !run(*t, in, o, v, used, err, field))
        return out({{"ok", false}, {"error", err.empty() ? "tool input is not JSON" : err}, {"error_field", field}, {"error_localized", true}});
    std::string target = target_of(*t, v), l = lang(in);
    if (target.empty()) return out({{"ok", false}, {"error", "no project section for this tool's mode"}, {"error_localized", true}});
    json elem, placeholders = json::array(), omitted = json::array();
    try {
        if (target == "report.custom_checks") {
            // Screening tools: one report check row per check (or per value when it has none).
            json rows = json::array();
            std::string grp = title(*t, l);
            for (auto& c : o["checks"])
                rows.push_back({{"group", grp}, {"name", c["item"]}, {"formula", c["value"]}, {"unit", ""},
                                {"note", c["criterion"].get<std::string>() + " · " + c["status"].get<std::string>()}});
            if (rows.empty())
                for (auto& x : o["values"])
                    rows.push_back({{"group", grp}, {"name", x["label"]}, {"formula", x["value"]}, {"unit", x["unit"]}, {"note", x["formula"]}});
            elem = {{"custom_checks", rows}};
        } else {
            // The element template, or else the inputs that apply (a field whose "when" is not met
            // is left out). Fields that a template does not use are listed as not carried over.
            elem = t->contains("element") ? fill((*t)["element"], v) : used;
            std::string tpl = t->contains("element") ? (*t)["element"].dump() : "";
            for (auto& f : (*t)["fields"]) {
                std::string k = f["key"];
                if (f.contains("when") && !t->contains("element")) {
                    auto w = v.find(f["when"].value("key", ""));
                    std::string cur = w == v.end() ? "" : w->second.str ? w->second.s : w->second.n != 0 ? "true" : "false";
                    bool met = false;
                    for (auto& x : f["when"].value("values", json::array())) met = met || x == cur;
                    if (!met) elem.erase(k);
                }
                bool named = false;
                for (size_t p = tpl.find(k); p != std::string::npos && !named; p = tpl.find(k, p + 1))
                    named = (p == 0 || !(std::isalnum((unsigned char)tpl[p - 1]) || tpl[p - 1] == '_')) &&
                            (p + k.size() >= tpl.size() || !(std::isalnum((unsigned char)tpl[p + k.size()]) || tpl[p + k.size()] == '_'));
                if (!tpl.empty() && !named) omitted.push_back(f.value("label", k) + " (" + k + ")");
            }
            if (!elem.contains("name")) elem["name"] = title(*t, l);
        }
    } catch (const std::exception& e) {
        return out({{"ok", false}, {"error", e.what()}, {"error_localized", true}});
    }
    // Defaults left unchanged in the fields the tool names to verify ("key" or [key, element path])
    // become placeholders.
    for (auto& k : t->value("verify", json::array())) {
        std::string key = k.is_array() ? k[0] : k, path = k.is_array() ? k[1] : k;
        for (auto& f : (*t)["fields"])
            if (f["key"] == key && f.contains("default") && used.contains(key) && used[key] == f["default"] && find(elem, path))
                placeholders.push_back({{"field_path", target + "[0]." + path}, {"synthesized_value", scalar_text(used[key])},
                                        {"reason", pick(l, "工具預設值，簽證前請依現地資料核實：", "Tool default; verify it against site data before sign-off: ",
                                                        "ツールの既定値。署名前に現地資料により確認すること：") + f.value("label", key)}});
    }
    // The element as a project draft: its array at the target section.
    json draft = json::object(), *at = &draft;
    for (auto& seg : split_path(target)) at = &(*at)[seg];
    *at = target == "report.custom_checks" ? elem["custom_checks"] : json::array({elem});
    draft["project"] = {{"name", title(*t, l)}};
    return out({{"ok", true}, {"tool", name}, {"target_section", target}, {"element_json", elem}, {"placeholders", placeholders},
                {"omitted", omitted}, {"toml", write_toml(draft)}, {"output", o}});
}

}  // namespace hy
