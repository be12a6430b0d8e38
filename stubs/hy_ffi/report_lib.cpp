// Stand-in for the calculation core hy_ffi.dll: the report's layout and date, the user's custom
// engineering libraries, the data-source (BYOK) keys, and the licence gate of an export.
// - hy_report_layout_json: every layout key from the project's [report] table, defaults where silent.
// - hy_report_date_json: a yyyy-MM-dd date in the ROC, Japanese-era or Gregorian style.
// - hy_customlib_json: the library file (CSV, UTF-8 or Big5, read through glibc's iconv) checked and
//   read; the project's picks kept in its [custom] table (status, check, targets, pick, unpick,
//   deviation, brand, diff, template); approve refuses like every licence call.
// - hy_data_key_set / hy_data_key_status: the keys in a per-user file beside the program's settings.
// - hy_export_prepared_json: refuses while the prepared run is not exportable.
#include "core.h"

#include <sys/stat.h>
#include <iconv.h>

#include <strings.h>

#include <algorithm>
#include <cmath>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <map>
#include <sstream>

namespace hy {

namespace {

// ---- report layout and date -----------------------------------------------------------------

std::string text_at(const json& t, const char* key, const std::string& dflt = "") {
    return t.contains(key) && t[key].is_string() ? t[key].get<std::string>() : dflt;
}

struct Day { int y = 0, m = 0, d = 0; };

// yyyy-MM-dd (also with / or .); false for anything else or a day that does not exist.
bool parse_day(const std::string& s, Day& out) {
    char a = 0, b = 0, extra = 0;
    if (std::sscanf(s.c_str(), "%d%c%d%c%d%c", &out.y, &a, &out.m, &b, &out.d, &extra) != 5 || a != b ||
        (a != '-' && a != '/' && a != '.'))
        return false;
    static const int days[] = {31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
    bool leap = (out.y % 4 == 0 && out.y % 100 != 0) || out.y % 400 == 0;
    return out.y >= 1 && out.m >= 1 && out.m <= 12 && out.d >= 1 && out.d <= days[out.m - 1] + (out.m == 2 && leap);
}

// The date in a style (auto, roc, gregorian) for a report locale; auto is the ROC era for Taiwan
// (zh_tw and the bilingual reports), the Japanese era for ja_jp and Gregorian for en_us.
bool format_day(const Day& d, std::string style, const std::string& locale, const std::string& units,
                std::string& text) {
    std::string lang = locale == "en_us" ? "en" : locale == "ja_jp" ? "ja" : "zh";
    if (style.empty() || style == "auto") style = lang == "zh" ? "roc" : lang == "ja" ? "era" : "gregorian";
    if (style != "roc" && style != "gregorian" && style != "era") return false;
    static const char* months[] = {"January", "February", "March", "April", "May", "June", "July",
                                   "August", "September", "October", "November", "December"};
    std::string md = std::to_string(d.m) + "月" + std::to_string(d.d) + "日";
    std::string en = units == "us_customary"
        ? std::string(months[d.m - 1]) + " " + std::to_string(d.d) + ", " + std::to_string(d.y)
        : std::to_string(d.d) + " " + months[d.m - 1] + " " + std::to_string(d.y);
    int key = d.y * 10000 + d.m * 100 + d.d;
    if (style == "roc") {
        int r = d.y - 1911;
        if (lang == "en") text = en + " (ROC " + std::to_string(r) + ")";
        else text = (lang == "ja" ? "中華民国" : "中華民國") + (r >= 1 ? std::to_string(r) : "前" + std::to_string(1 - r)) + "年" + md;
        return true;
    }
    static const struct { int from; const char* name; } eras[] = {
        {20190501, "令和"}, {19890108, "平成"}, {19261225, "昭和"}, {19120730, "大正"}};
    if (style == "era")
        for (auto& e : eras)
            if (key >= e.from) {
                int n = d.y - e.from / 10000 + 1;
                text = e.name + (n == 1 ? std::string("元") : std::to_string(n)) + "年" + md;
                return true;
            }
    text = lang == "en" ? en : std::to_string(d.y) + "年" + md;
    return true;
}

// Paper sizes by name (portrait, mm).
json paper_of(const json& r) {
    if (r.contains("paper") && r["paper"].is_object() && r["paper"].value("width_mm", json()).is_number() &&
        r["paper"].value("height_mm", json()).is_number())
        return {{"name", r["paper"].value("name", "")}, {"width_mm", r["paper"]["width_mm"]}, {"height_mm", r["paper"]["height_mm"]}};
    static const struct { const char* name; double w, h; } sizes[] = {
        {"A3", 297, 420}, {"A4", 210, 297}, {"A5", 148, 210}, {"B4", 257, 364}, {"B5", 182, 257},
        {"Letter", 215.9, 279.4}, {"Legal", 215.9, 355.6}};
    std::string name = text_at(r, "paper", "A4");
    for (auto& s : sizes)
        if (strcasecmp(s.name, name.c_str()) == 0) return {{"name", s.name}, {"width_mm", s.w}, {"height_mm", s.h}};
    return {{"name", "A4"}, {"width_mm", 210}, {"height_mm", 297}};
}

// ---- custom engineering libraries ------------------------------------------------------------

struct Col { const char* name; bool number; };
struct Kind { const char* key; const char* label; std::vector<Col> cols; };

// The record kinds and their columns (names carry the units); code, title and basis come first.
const std::vector<Kind>& kinds() {
    static const std::vector<Kind> k = {
        {"unit_price", "工料單價與訪價", {{"unit", false}, {"price_twd", true}, {"quoted_on", false}}},
        {"rain_station", "雨量站與降雨強度公式", {{"horner_a", true}, {"horner_b_min", true}, {"horner_c", true}}},
        {"carbon_factor", "建材與機具碳排係數", {{"unit", false}, {"factor_kgco2e", true}}},
        {"stratum", "區域地層設計參數", {{"unit_weight_kn_m3", true}, {"cohesion_kpa", true}, {"friction_deg", true}}},
        {"component", "結構與地工構件規格", {{"brand", false}, {"model", false}, {"capacity_kn", true}}},
    };
    return k;
}
const Kind* kind_of(const std::string& key) {
    for (auto& k : kinds()) if (key == k.key) return &k;
    return nullptr;
}

bool valid_utf8(const std::string& s) {
    for (size_t i = 0; i < s.size();) {
        unsigned char c = s[i];
        int n = c < 0x80 ? 0 : (c >> 5) == 6 ? 1 : (c >> 4) == 14 ? 2 : (c >> 3) == 30 ? 3 : -1;
        if (n < 0 || (n > 0 && i + n >= s.size())) return false;
        for (int k = 1; k <= n; k++)
            if ((static_cast<unsigned char>(s[i + k]) >> 6) != 2) return false;
        i += n + 1;
    }
    return true;
}

bool big5_to_utf8(const std::string& s, std::string& out) {
    iconv_t cd = iconv_open("UTF-8", "BIG5");
    if (cd == reinterpret_cast<iconv_t>(-1)) return false;
    out.assign(s.size() * 3 + 4, '\0');
    char* in = const_cast<char*>(s.data());
    char* o = out.data();
    size_t inLeft = s.size(), outLeft = out.size();
    size_t r = iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    out.resize(out.size() - outLeft);
    return r != static_cast<size_t>(-1);
}

std::string trim(const std::string& s) {
    size_t b = s.find_first_not_of(" \t\r\n"), e = s.find_last_not_of(" \t\r\n");
    return b == std::string::npos ? "" : s.substr(b, e - b + 1);
}

std::vector<std::string> csv_cells(const std::string& line) {
    std::vector<std::string> cells(1);
    bool quoted = false;
    for (size_t i = 0; i < line.size(); ++i) {
        char c = line[i];
        if (quoted && c == '"' && i + 1 < line.size() && line[i + 1] == '"') { cells.back() += '"'; ++i; }
        else if (c == '"') quoted = !quoted;
        else if (c == ',' && !quoted) cells.emplace_back();
        else cells.back() += c;
    }
    for (auto& c : cells) c = trim(c);
    return cells;
}

bool number_of(const std::string& s, double& v) {
    char* end = nullptr;
    v = std::strtod(s.c_str(), &end);
    return !s.empty() && end && *end == '\0';
}

// The program's parameter aliases (src/ParamAliasCatalog.cs, keys then terms) of the groups that a
// library column belongs to.
const std::vector<std::pair<std::vector<const char*>, std::vector<const char*>>> kParamAliases = {
    {{"phi_deg", "phi", "friction_angle", "friction_deg", "internal_friction_deg"},
     {"phi", "φ", "phi'", "φ'", "內摩擦角", "摩擦角", "有效摩擦角", "安息角", "土壤摩擦角", "friction angle"}},
    {{"c_kpa", "cohesion_kpa", "cohesion"}, {"c", "c'", "凝聚力", "黏聚力", "有效凝聚力", "土壤凝聚力", "cohesion"}},
    {{"gamma", "gamma_t", "soil_gamma", "unit_weight", "density_t_m3"},
     {"gamma", "γ", "γt", "gt", "單位重", "統體單位重", "濕單位重", "土壤單位重", "容重", "unit weight"}},
};

// The alias group that names a parameter key, or a column (whose name carries its unit: the group
// of its leading part, unit_weight of unit_weight_kn_m3), by its keys (and terms); -1 for none.
int alias_group(std::string name, bool column, bool terms = true) {
    auto in = [&](const std::vector<const char*>& list) {
        return std::any_of(list.begin(), list.end(), [&](const char* a) { return strcasecmp(a, name.c_str()) == 0; });
    };
    for (;;) {
        for (size_t g = 0; g < kParamAliases.size(); ++g)
            if (in(kParamAliases[g].first) || (terms && in(kParamAliases[g].second))) return (int)g;
        size_t cut = name.rfind('_');
        if (!column || cut == std::string::npos) return -1;
        name.resize(cut);
    }
}

struct Lib {
    std::string path, name, version, encoding, confidential;
    const Kind* kind = nullptr;
    std::vector<std::string> header;
    std::vector<std::map<std::string, std::string>> rows;
    std::vector<std::string> problems;  // the import check's findings, by row

    const std::map<std::string, std::string>* row(const std::string& code) const {
        for (auto& r : rows) if (r.at("code") == code) return &r;
        return nullptr;
    }
    // The record's value for a parameter (its path) or a column: the numeric column of that name or of
    // its alias group; none when no column matches. A parameter's key names a group by a term (c) only
    // in a soil table: the program's catalog also gives C to the runoff coefficient.
    bool value(const std::map<std::string, std::string>& r, const std::string& path, std::string& col, double& v) const {
        auto segs = split_path(path);
        std::string field = segs.empty() ? path : segs.back();
        int g = alias_group(field, false, segs.size() > 1 && segs[segs.size() - 2] == "soil");
        for (auto& c : kind->cols)
            if (c.number && (c.name == field || (g >= 0 && alias_group(c.name, true) == g)) && number_of(r.at(c.name), v)) {
                col = c.name;
                return true;
            }
        return false;
    }
};

// Reads and checks a library file: false with err when it cannot be read at all; otherwise the
// check's findings are in lib.problems.
bool read_lib(const std::string& path, Lib& lib, std::string& err) {
    lib.path = path;
    std::ifstream f(path, std::ios::binary);
    if (!f) { err = "無法讀取 " + path + "：找不到檔案或無法開啟"; return false; }
    std::string raw = read_file(path), text;
    if (raw.rfind("\xEF\xBB\xBF", 0) == 0) raw = raw.substr(3);
    if (valid_utf8(raw)) { text = raw; lib.encoding = "UTF-8"; }
    else if (big5_to_utf8(raw, text)) lib.encoding = "Big5";
    else { err = "無法讀取 " + path + "：不是 UTF-8 或 Big5 文字"; return false; }
    std::string kindKey;
    std::istringstream in(text);
    std::string line;
    for (int no = 1; std::getline(in, line); ++no) {
        std::string t = trim(line);
        if (t.empty()) continue;
        if (t[0] == '#') {  // "# key: value" header lines
            t = trim(t.substr(std::min(t.size(), t.find_first_not_of("# "))));
            while (!t.empty() && t.back() == ',') t.pop_back();
            size_t sep = t.find_first_of(":=");
            if (sep == std::string::npos) continue;
            std::string k = trim(t.substr(0, sep)), v = trim(t.substr(sep + 1));
            if (k == "name") lib.name = v;
            else if (k == "version") lib.version = v;
            else if (k == "kind") kindKey = v;
            else if (k == "confidential") lib.confidential = v;
            continue;
        }
        auto cells = csv_cells(t);
        if (lib.header.empty()) {
            lib.header = cells;
            lib.kind = kind_of(kindKey);
            if (!lib.kind) { lib.problems.push_back("檔頭：未知之資料庫類別「" + kindKey + "」"); return true; }
            std::vector<std::string> need = {"code", "title", "basis"};
            for (auto& c : lib.kind->cols) need.push_back(c.name);
            for (auto& n : need)
                if (std::find(cells.begin(), cells.end(), n) == cells.end())
                    lib.problems.push_back("第 " + std::to_string(no) + " 列：欄位名稱列缺少「" + n + "」");
            if (!lib.problems.empty()) return true;
            continue;
        }
        std::string at = "第 " + std::to_string(no) + " 列：";
        if (cells.size() > lib.header.size()) { lib.problems.push_back(at + "欄數多於欄位名稱列"); continue; }
        cells.resize(lib.header.size());
        std::map<std::string, std::string> r;
        for (size_t i = 0; i < cells.size(); ++i) r[lib.header[i]] = cells[i];
        if (r["code"].empty()) lib.problems.push_back(at + "缺少代號（code）");
        else if (lib.row(r["code"])) lib.problems.push_back(at + "代號「" + r["code"] + "」重複");
        if (r["title"].empty()) lib.problems.push_back(at + "缺少名稱（title）");
        double v;
        for (auto& c : lib.kind->cols)
            if (c.number && !r[c.name].empty() && !number_of(r[c.name], v))
                lib.problems.push_back(at + "「" + c.name + "」不是數值：" + r[c.name]);
        lib.rows.push_back(r);
    }
    if (lib.header.empty()) lib.problems.push_back("缺少欄位名稱列");
    if (lib.name.empty()) {
        lib.name = fs::path(path).filename().string();
        for (const char* ext : {".hylib.csv", ".csv"})
            if (lib.name.ends_with(ext)) { lib.name.resize(lib.name.size() - std::strlen(ext)); break; }
    }
    return true;
}

// A library that passed the check, or false with the findings as the error text.
bool load_lib(const std::string& path, Lib& lib, std::string& err) {
    if (!read_lib(path, lib, err)) return false;
    if (lib.problems.empty()) return true;
    err = "# 匯入檢查未通過：" + path + "\n\n";
    for (auto& p : lib.problems) err += "- " + p + "\n";
    return false;
}

std::string num_text(double v) {
    std::ostringstream o;
    o << v;
    return o.str();
}

// The project's numeric parameters that a record can be applied to (not its own [custom],
// [signoff] and [report] tables).
std::vector<std::pair<std::string, double>> numeric_params(const json& doc) {
    std::vector<std::pair<std::string, json>> lv;
    leaves(doc, "", lv);
    std::vector<std::pair<std::string, double>> outv;
    for (auto& [p, v] : lv) {
        std::string top = split_path(p)[0];
        if (v.is_number() && top != "custom" && top != "signoff" && top != "report") outv.emplace_back(p, v.get<double>());
    }
    return outv;
}

struct LibOp {
    std::string projectDir, toml;
    json doc, op;
    std::map<std::string, Lib> cache;

    std::string resolve(const std::string& p) const {
        fs::path f(p);
        return f.is_relative() && !projectDir.empty() ? (fs::path(projectDir) / f).string() : p;
    }
    const Lib* lib(const std::string& path) {
        if (path.empty()) return nullptr;
        auto it = cache.find(path);
        if (it == cache.end()) {
            Lib l;
            std::string err;
            if (!load_lib(resolve(path), l, err)) l.kind = nullptr;
            it = cache.emplace(path, l).first;
        }
        return it->second.kind ? &it->second : nullptr;
    }
    json picks() const {
        const json* p = find(doc, "custom.picks");
        return p && p->is_array() ? *p : json::array();
    }

    // Each pick as the dialog's list reads it, compared with the project's value now and with its
    // library (the given one when it has the pick's name, else the file it was picked from).
    json statuses() {
        json outv = json::array();
        const Lib* given = lib(op.value("lib_path", ""));
        json ps = picks();
        for (size_t i = 0; i < ps.size(); ++i) {
            const json& p = ps[i];
            std::string target = p.value("target", ""), code = p.value("code", ""), name = p.value("lib_name", "");
            double picked = p.value("value", 0.0);
            json flags = json::array(), notes = json::array(), warnings = json::array();
            auto flag = [&](const char* f, const std::string& note) {
                flags.push_back(f); notes.push_back(note); warnings.push_back(note);
            };
            const json* now = find(doc, target);
            std::string dev = p.value("deviation", "");
            if (!now || !now->is_number()) flag("target_missing", "帶入對象 " + target + " 已不在專案中");
            else if (std::fabs(now->get<double>() - picked) > 1e-9 * std::max(1.0, std::fabs(picked)) && dev.empty())
                flag("changed", "帶入後已改為 " + num_text(now->get<double>()) + "（選用值 " + num_text(picked) + "），未記錄偏離原因");
            if (!dev.empty()) notes.push_back("偏離原因：" + dev);
            const Lib* l = given && given->name == name ? given : lib(p.value("lib_path", ""));
            if (l) {
                const auto* r = l->row(code);
                std::string col;
                double v;
                if (!r) flag("missing", "資料庫「" + l->name + "」（" + l->version + "）已無代號 " + code);
                else if (l->value(*r, p.value("field", ""), col, v) && v != picked)
                    flag("newer", "資料庫「" + l->name + "」（" + l->version + "）之數值為 " + num_text(v));
            }
            const Kind* k = kind_of(p.value("kind", ""));
            outv.push_back({{"index", i}, {"kind_label", k ? k->label : p.value("kind", "")}, {"lib_name", name},
                            {"lib_version", p.value("lib_version", "")}, {"code", code}, {"title", p.value("title", "")},
                            {"target", target}, {"approved_by", ""}, {"by", p.value("by", "")}, {"at", p.value("at", "")},
                            {"notes", notes}, {"flags", flags}, {"warnings", warnings}, {"paths", json::array({target})}});
        }
        return outv;
    }
    json brand() const {
        const json* b = find(doc, "custom.brand_mode");
        const json* e = find(doc, "custom.or_equivalent");
        return {{"brand_mode", b && b->is_string() ? b->get<std::string>() : "public"},
                {"or_equivalent", !(e && e->is_boolean()) || e->get<bool>()}};
    }

    // Applies the edit ops to the project's text and answers the new text and statuses.
    char* edit(const json& ops) {
        std::string text, err, code, path;
        if (!edit_toml_text(toml, ops, projectDir, text, err, code, path)) return fail(err, code, path);
        toml = text;
        if (!parse_toml(text, doc, err)) return fail(err, "toml_parse");
        json res = {{"ok", true}, {"text", text}, {"statuses", statuses()}};
        res.update(brand());
        return out(res);
    }
    bool pick_index(size_t& ix, std::string& err) const {
        json i = op.value("index", json());
        if (!i.is_number_integer() || i.get<long>() < 0 || i.get<size_t>() >= picks().size()) {
            err = "找不到第 " + i.dump() + " 筆選用紀錄";
            return false;
        }
        ix = i.get<size_t>();
        return true;
    }

    // Each op that the custom-library dialog sends.
    char* run() {
        std::string kind = op.value("op", ""), err;
        if (kind == "status") {
            json res = {{"ok", true}, {"statuses", statuses()}};
            res.update(brand());
            return out(res);
        }
        if (kind == "template") {
            const Kind* k = kind_of(op.value("kind", ""));
            if (!k) return fail("未知之資料庫類別「" + op.value("kind", "") + "」");
            std::string csv = "# name: \n# version: \n# kind: " + std::string(k->key) + "\ncode,title,basis";
            for (auto& c : k->cols) csv += std::string(",") + c.name;
            return out({{"ok", true}, {"kind", k->key}, {"csv", csv + "\n"}});
        }
        if (kind == "approve") return fail(kUnlicensed, "unlicensed");
        if (kind == "unpick" || kind == "deviation") {
            size_t ix;
            if (!pick_index(ix, err)) return fail(err);
            std::string at = "custom.picks." + std::to_string(ix);
            if (kind == "unpick") return edit(json::array({{{"op", "remove"}, {"path", at}}}));
            std::string reason = op.value("reason", "");
            return edit(json::array({{{"op", reason.empty() ? "unset" : "set"}, {"path", at + ".deviation"}, {"value", reason}}}));
        }
        if (kind == "brand")
            return edit(json::array({{{"op", "set"}, {"path", "custom.brand_mode"}, {"value", op.value("internal", false) ? "internal" : "public"}},
                                     {{"op", "set"}, {"path", "custom.or_equivalent"}, {"value", op.value("or_equivalent", true)}}}));
        if (kind != "check" && kind != "targets" && kind != "pick" && kind != "diff")
            return fail("自訂資料庫操作「" + kind + "」不支援");
        std::string libPath = resolve(op.value("lib_path", ""));
        Lib l;
        if (!load_lib(libPath, l, err)) return fail(err);
        if (kind == "check") {
            json recs = json::array();
            for (auto& r : l.rows) recs.push_back({{"code", r.at("code")}, {"title", r.at("title")}, {"basis", r.at("basis")}});
            json lib = {{"name", l.name}, {"version", l.version}, {"kind", l.kind->key}, {"kind_label", l.kind->label},
                        {"count", l.rows.size()}, {"encoding", l.encoding}, {"records", recs}};
            if (!l.confidential.empty()) lib["confidential"] = l.confidential;
            return out({{"ok", true}, {"library", lib}});
        }
        if (kind == "diff") return diff(l);
        std::string code = op.value("code", "");
        const auto* r = l.row(code);
        if (!r) return fail("資料庫「" + l.name + "」無代號 " + code);
        auto params = numeric_params(doc);
        if (kind == "targets") {
            json ts = json::array();
            for (auto& [p, now] : params) {
                std::string col;
                double v;
                if (l.value(*r, p, col, v))
                    ts.push_back({{"path", p}, {"label", p + "：" + num_text(now) + " → " + num_text(v) + "（" + col + "）"}, {"field", col}, {"value", v}});
            }
            return out({{"ok", true}, {"targets", ts}});
        }
        // pick: the record's value into the target, and the pick (frozen) into [custom].
        std::string target = op.value("target", ""), col;
        double v;
        bool known = false;
        for (auto& pr : params) known = known || pr.first == target;
        if (!known) return fail("帶入對象 " + target + " 不是專案之數值參數", "", target);
        if (!l.value(*r, target, col, v)) return fail("紀錄 " + code + " 無可帶入之數值");
        json rec = {{"lib_name", l.name}, {"lib_version", l.version}, {"lib_path", libPath}, {"kind", l.kind->key},
                    {"code", code}, {"title", r->at("title")}, {"basis", r->at("basis")}, {"field", col},
                    {"value", v}, {"target", target}, {"by", op.value("by", "")}, {"at", op.value("today", "")}};
        json ops = json::array({{{"op", "set"}, {"path", target}, {"value", v}}});
        json ps = picks();
        size_t same = ps.size();
        for (size_t i = 0; i < ps.size(); ++i) if (ps[i].value("target", "") == target) same = i;
        if (same < ps.size()) ops.push_back({{"op", "set"}, {"path", "custom.picks." + std::to_string(same)}, {"value", rec}});
        else ops.push_back({{"op", "append"}, {"path", "custom.picks"}, {"value", rec}});
        return edit(ops);
    }

    // The picks against the given library as a markdown table; with_results adds the run's
    // results that change when the library's values are used.
    char* diff(const Lib& l) {
        std::ostringstream md;
        md << "# 自訂資料庫差異：" << l.name << "（" << l.version << "）\n\n"
           << "| 代號 | 名稱 | 帶入對象 | 選用值（版本） | 資料庫值 | 差異 |\n|---|---|---|---|---|---|\n";
        json set = json::object();
        int rows = 0;
        for (auto& p : picks()) {
            std::string code = p.value("code", "");
            const auto* r = l.row(code);
            if (!r && p.value("lib_name", "") != l.name) continue;
            std::string col, now = "—", state = "已無此代號";
            double v, picked = p.value("value", 0.0);
            if (r && l.value(*r, p.value("field", ""), col, v)) {
                now = num_text(v);
                state = v == picked ? "相同" : "不同";
                if (v != picked) set[p.value("target", "")] = v;
            }
            md << "| " << code << " | " << p.value("title", "") << " | " << p.value("target", "") << " | "
               << num_text(picked) << "（" << p.value("lib_version", "") << "） | " << now << " | " << state << " |\n";
            ++rows;
        }
        if (rows == 0) md << "\n本專案無選用此資料庫之紀錄。\n";
        if (op.value("with_results", false) && !set.empty()) {
            g_base_dir = projectDir;
            json a = run_envelope(toml, "", "", nullptr), b = run_envelope(toml, json{{"set", set}}.dump(), "", nullptr);
            std::vector<std::pair<std::string, json>> la, lb;
            for (auto* e : {&a, &b})
                if (e->contains("results") && (*e)["results"].is_object()) (*e)["results"].erase("input"), (*e)["results"].erase("params");
            leaves(a.value("results", json::object()), "", la);
            leaves(b.value("results", json::object()), "", lb);
            std::map<std::string, json> mb(lb.begin(), lb.end());
            std::ostringstream rows;
            for (auto& [p, x] : la)
                if (mb.count(p) && mb[p] != x && x.is_primitive()) rows << "| " << p << " | " << scalar_text(x) << " | " << scalar_text(mb[p]) << " |\n";
            md << "\n## 計算結果之變動\n\n"
               << (rows.str().empty() ? "以新版數值試算，計算結果無變動。\n" : "| 結果 | 選用值 | 新版值 |\n|---|---|---|\n" + rows.str());
        }
        return out({{"ok", true}, {"markdown", md.str()}});
    }
};

// ---- data-source keys ------------------------------------------------------------------------

// The stand-in's own folder under the per-user data folder: --appdata-root when the program was
// started with it, else the roaming application data folder (%APPDATA%, or XDG_CONFIG_HOME /
// ~/.config as .NET has it here).
const char* kKeyFolder = "hy_ffi";

fs::path user_dir() {
    std::string cmd = read_file("/proc/self/cmdline");
    std::vector<std::string> args;
    std::string a;
    std::istringstream in(cmd);
    while (std::getline(in, a, '\0')) args.push_back(a);
    for (size_t i = 0; i + 1 < args.size(); ++i)
        if (args[i] == "--appdata-root") return fs::path(args[i + 1]) / kKeyFolder;
    for (const char* v : {"APPDATA", "XDG_CONFIG_HOME"})
        if (const char* p = std::getenv(v); p && *p) return fs::path(p) / kKeyFolder;
    if (const char* h = std::getenv("HOME"); h && *h) return fs::path(h) / ".config" / kKeyFolder;
    return {};
}

json read_keys(const fs::path& f) {
    std::ifstream in(f);
    json j = in ? json::parse(in, nullptr, false) : json::object();
    return j.is_object() ? j : json::object();
}

char* key_status(const fs::path& f) {
    json sources = json::array(), keys = read_keys(f);
    for (auto& [k, v] : keys.items()) if (v.is_string() && !v.get<std::string>().empty()) sources.push_back(k);
    return out({{"ok", true}, {"sources", sources}, {"path", f.string()}});
}

}  // namespace

char* report_layout_answer(const std::string& toml) {
    json doc;
    std::string err;
    if (!parse_toml(toml, doc, err)) return fail(err, "toml_parse");
    const json* rp = find(doc, "report");
    json r = rp && rp->is_object() ? *rp : json::object();
    std::string font = text_at(r, "font", "default");
    std::string latin = font == "kaiu_times" ? "Times New Roman" : font == "jhenghei" ? "Microsoft JhengHei" : "Calibri";
    std::string cjk = font == "kaiu_times" ? "DFKai-SB" : "Microsoft JhengHei";
    std::string date = text_at(r, "date"), style = text_at(r, "date_style", "auto");
    std::string locale = text_at(r, "report_locale"), units = text_at(r, "unit_system");
    std::string dateText = date;
    Day d;
    if (parse_day(date, d) && !format_day(d, style, locale, units, dateText)) dateText = date;
    json seal = json::array({6.0, 5.0});
    if (r.contains("seal_box_cm") && r["seal_box_cm"].is_array() && r["seal_box_cm"].size() == 2 &&
        r["seal_box_cm"][0].is_number() && r["seal_box_cm"][1].is_number())
        seal = r["seal_box_cm"];
    json layout = {{"font", font}, {"font_latin", text_at(r, "font_latin", latin)}, {"font_cjk", text_at(r, "font_cjk", cjk)},
                   {"date", date}, {"date_text", dateText}, {"date_style", style},
                   {"page_prefix", text_at(r, "page_prefix")},
                   {"page_start", r.contains("page_start") && r["page_start"].is_number_integer() ? r["page_start"] : json()},
                   {"seal_box_cm", seal}, {"seal_guide", text_at(r, "seal_guide", "請於此處親筆簽名並加蓋技師執業圖記")},
                   {"seal_source", text_at(r, "seal_source")}, {"paper", paper_of(r)},
                   {"report_locale", locale}, {"unit_system", units}, {"has_report", rp != nullptr}};
    return out({{"ok", true}, {"layout", layout}});
}

char* report_date_answer(const std::string& date, const std::string& style, const std::string& locale,
                         const std::string& unitSystem) {
    Day d;
    std::string text;
    if (!parse_day(trim(date), d)) return fail("日期格式錯誤：" + date + "（應為 YYYY-MM-DD）");
    if (!format_day(d, style, locale, unitSystem, text)) return fail("未知之日期樣式「" + style + "」");
    return out({{"ok", true}, {"text", text}});
}

char* customlib_answer(const std::string& projectPath, const std::string& toml, const std::string& opJson) {
    LibOp o;
    o.projectDir = projectPath.empty() ? "" : fs::path(projectPath).parent_path().string();
    o.toml = toml;
    o.op = json::parse(opJson, nullptr, false);
    if (o.op.is_discarded() || !o.op.is_object()) return fail("bad op JSON");
    std::string err;
    if (!parse_toml(toml, o.doc, err)) return fail(err, "toml_parse");
    try { return o.run(); }
    catch (const std::exception& e) { return fail(e.what()); }
}

char* data_key_status_answer() {
    fs::path dir = user_dir();
    if (dir.empty()) return fail("找不到使用者設定目錄（%APPDATA%）");
    return key_status(dir / "data_keys.json");
}

char* data_key_set_answer(const std::string& source, const std::string& key) {
    if (source != "cwa") return fail("未知或不需金鑰之來源「" + source + "」（目前 BYOK 來源為 cwa 中央氣象署）");
    for (unsigned char c : key) if (c < 0x20 || c == 0x7f) return fail("金鑰不可含控制字元");
    fs::path dir = user_dir();
    if (dir.empty()) return fail("找不到使用者設定目錄（%APPDATA%）");
    fs::path f = dir / "data_keys.json";
    json keys = read_keys(f);
    if (key.empty()) keys.erase(source);
    else keys[source] = key;
    std::error_code ec;
    fs::create_directories(dir, ec);
    std::ofstream o(f);
    o << keys.dump(2);
    o.close();
    if (!o) return fail("無法寫入 " + f.string() + "：" + (ec ? ec.message() : "無法建立檔案"));
    chmod(f.c_str(), 0600);  // the user's own key: readable by the user alone
    return key_status(f);
}

char* export_refusal(const json& env) {
    if (env.value("exportable", false)) return nullptr;
    std::string name = env.contains("results") ? env["results"].value("project", json::object()).value("name", "") : "";
    return fail("試用評估版可於視窗內載入外部真實舊案地形（" + (name.empty() ? std::string("project") : name) +
                    "）預覽驗算，但無浮水印正式簽證匯出需開通對應授權（「關於與授權」匯入授權檔或線上啟用）",
                "unlicensed");
}

}  // namespace hy
