// Stand-in for the calculation core hy_ffi.dll (not in this repository): a plain C ABI library
// exporting every entry point that src/Native.cs imports. TOML to JSON and TOML edits are done for
// real (toml.cpp: toml++ + nlohmann/json); the engines' physics is not rebuilt: runs, checks, sign-off and
// snapshots give plain answers derived from the input. The licence status always answers
// unlicensed, and licence/activation calls always refuse.
// apt: g++ nlohmann-json3-dev
#include "core.h"

#include <atomic>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <filesystem>
#include <fstream>
#include <functional>
#include <map>
#include <mutex>
#include <regex>
#include <set>
#include <sstream>
#include <string>
#include <vector>

namespace hy {

thread_local std::string g_last_error;

char* dup(const std::string& s) {
    char* p = static_cast<char*>(std::malloc(s.size() + 1));
    std::memcpy(p, s.c_str(), s.size() + 1);
    return p;
}
char* out(const json& j) { return dup(j.dump()); }
char* fail(const std::string& msg, const std::string& code, const std::string& field) {
    json j = {{"ok", false}, {"error", msg}};
    if (!code.empty()) j["error_code"] = code;
    if (!field.empty()) j["error_field"] = field;
    return out(j);
}
std::string str(const char* p) { return p ? std::string(p) : std::string(); }

std::string now_iso() {
    std::time_t t = std::time(nullptr);
    char buf[32];
    std::strftime(buf, sizeof buf, "%Y-%m-%dT%H:%M:%S", std::localtime(&t));
    return buf;
}

std::string scalar_text(const json& v) { return v.is_string() ? v.get<std::string>() : v.dump(); }

// Every scalar leaf (and numeric table) of the project, in document order, as path -> value.
void leaves(const json& j, const std::string& prefix, std::vector<std::pair<std::string, json>>& outv) {
    if (j.is_object()) {
        for (auto& [k, v] : j.items()) leaves(v, prefix.empty() ? k : prefix + "." + k, outv);
    } else if (j.is_array() && !j.empty() && j[0].is_object()) {
        for (size_t i = 0; i < j.size(); ++i) leaves(j[i], prefix + "." + std::to_string(i), outv);
    } else if (j.is_array() && (j.size() == 2 || j.size() == 3) && j[0].is_number() && j[1].is_number() && j.back().is_number()) {
        // A point [x, z] or [x, y, z]: one leaf a coordinate, as the parameter schema gives it.
        for (size_t i = 0; i < j.size(); ++i) outv.emplace_back(prefix + "." + std::to_string(i), j[i]);
    } else {
        outv.emplace_back(prefix, j);
    }
}

double num(const json& j, const std::string& key, double def) {
    const json* v = j.is_object() ? find(j, key) : nullptr;
    return v && v->is_number() ? v->get<double>() : def;
}
std::string text(const json& j, const std::string& key, const std::string& def) {
    const json* v = j.is_object() ? find(j, key) : nullptr;
    return v && v->is_string() ? v->get<std::string>() : def;
}
const json& arr(const json& j, const std::string& key) {
    static const json empty = json::array();
    const json* v = j.is_object() ? find(j, key) : nullptr;
    return v && v->is_array() ? *v : empty;
}
const json& obj(const json& j, const std::string& key) {
    static const json empty = json::object();
    const json* v = j.is_object() ? find(j, key) : nullptr;
    return v && v->is_object() ? *v : empty;
}

std::string project_name(const json& j) {
    if (auto n = find(j, "project.name"); n && n->is_string()) return n->get<std::string>();
    if (auto n = find(j, "title"); n && n->is_string()) return n->get<std::string>();
    return "project";
}

// ---- runs ---------------------------------------------------------------------------------
struct Ctl {
    std::atomic<bool> cancelled{false};
    std::mutex m;
    std::string stage, detail;
    double fraction = 0;
};
std::mutex g_mx;
std::map<uint64_t, std::shared_ptr<Ctl>> g_ctl;
std::map<uint64_t, json> g_prepared;
uint64_t g_next = 1;

void progress(Ctl* c, const std::string& stage, const std::string& detail, double f) {
    if (!c) return;
    std::lock_guard<std::mutex> l(c->m);
    c->stage = stage; c->detail = detail; c->fraction = f;
}

json apply_overrides(json doc, const std::string& overrides) {
    if (overrides.empty()) return doc;
    json ov = json::parse(overrides);
    if (ov.contains("set"))
        for (auto& [k, v] : ov["set"].items()) apply_op(doc, {{"op", "set"}, {"path", k}, {"value", v}});
    if (ov.contains("unset"))
        for (auto& p : ov["unset"]) apply_op(doc, {{"op", "unset"}, {"path", p}});
    return doc;
}

// The deliverables an export writes, as the files page reads them (kind, bare name, use).
json deliverables() {
    return json::array({{{"kind", "Markdown"}, {"name", "report.md"}, {"use", "Calculation report"}},
                        {{"kind", "JSON"}, {"name", "results.json"}, {"use", "Results data"}}});
}

json write_outputs(const json& env, const std::string& dir) {
    fs::create_directories(dir);
    std::ofstream(fs::path(dir) / "report.md") << env.value("markdown", "");
    std::ofstream(fs::path(dir) / "results.json") << env["results"].dump(2);
    json files = deliverables();
    for (auto& f : files) f["path"] = (fs::path(dir) / f["name"].get<std::string>()).string();
    return files;
}

json run_envelope(const std::string& toml, const std::string& overrides, const std::string& writeDir, Ctl* c) {
    progress(c, "parse", "", 0.1);
    json doc;
    std::string err;
    if (!parse_toml(toml, doc, err)) return {{"ok", false}, {"error", err}, {"error_code", "toml_parse"}};
    try { doc = apply_overrides(doc, overrides); }
    catch (const std::exception& e) { return {{"ok", false}, {"error", std::string("overrides: ") + e.what()}}; }
    if (c && c->cancelled) return {{"ok", false}, {"cancelled", true}, {"error", "cancelled"}};
    progress(c, "engines", "", 0.5);
    std::vector<std::pair<std::string, json>> lv;
    leaves(doc, "", lv);
    std::string name = project_name(doc);
    json params = json::array();
    for (auto& [p, v] : lv) {
        params.push_back({{"path", p}, {"group", split_path(p)[0]}, {"name", split_path(p).back()},
                          {"value", scalar_text(v)}, {"source", "input"}, {"raw", v}});
    }
    if (c && c->cancelled) return {{"ok", false}, {"cancelled", true}, {"error", "cancelled"}};
    progress(c, "report", "", 0.9);
    auto text = [&](const char* path) {
        const json* v = find(doc, path);
        return v && v->is_string() ? v->get<std::string>() : std::string();
    };
    json project = {{"name", name}, {"location", text("project.location")}, {"engineer", text("project.engineer")}};
    // The stand-in is unlicensed, so its results are never exportable.
    json env = {{"ok", true}, {"exportable", false},
                {"results", {{"project", project}, {"input", doc}, {"params", params}}},
                {"markdown", ""}, {"scene", {{"nodes", json::array()}}},
                {"checks", json::array()}, {"files", deliverables()}, {"map", json::object()}};
    doc = resolve_station_picks(doc);  // refdata.cpp: every area sees the picked stations' values
    // geo.cpp: and the shapefiles named in the project as explicit values
    if (std::string e = read_shapefile_sources(doc, g_base_dir); !e.empty()) return {{"ok", false}, {"error", e}};
    add_section_results(doc, env);
    add_geotech_results(doc, env);
    add_hydro_results(doc, env);
    add_scene_map_results(doc, env);   // after the hydrology: the pond's water level follows its routing
    write_report_markdown(doc, env);
    // Deliverables are written only for an exportable run, which the unlicensed stand-in never has.
    if (!writeDir.empty() && env.value("exportable", false)) env["files"] = write_outputs(env, writeDir);
    progress(c, "done", "", 1.0);
    return env;
}

// ---- sign-off: records kept in the project's [signoff] table ---------------------------------
json signoff_report(const json& doc) {
    json rec = doc.contains("signoff") ? doc["signoff"] : json::object();
    std::map<std::string, json> byPath;
    if (rec.contains("params")) for (auto& r : rec["params"]) byPath[r.value("path", "")] = r;
    std::vector<std::pair<std::string, json>> lv;
    json body = doc;
    body.erase("signoff");
    leaves(body, "", lv);
    json params = json::array();
    int unconfirmed = 0, stale = 0, confirmed = 0, locked = 0;
    std::set<std::string> seen;
    for (auto& [p, v] : lv) {
        seen.insert(p);
        std::string value = scalar_text(v), state = "unconfirmed", basis, by, at;
        bool isLocked = false;
        if (auto it = byPath.find(p); it != byPath.end()) {
            auto& r = it->second;
            basis = r.value("basis", ""); by = r.value("by", ""); at = r.value("at", "");
            isLocked = r.value("locked", false);
            state = r.value("value", "") != value ? "stale" : isLocked ? "locked" : "confirmed";
        }
        (state == "unconfirmed" ? unconfirmed : state == "stale" ? stale : state == "locked" ? locked : confirmed)++;
        params.push_back({{"path", p}, {"value", value}, {"state", state}, {"basis", basis},
                          {"by", by}, {"at", at}, {"locked", isLocked}});
    }
    json orphans = json::array();
    for (auto& [p, r] : byPath) if (!seen.count(p)) orphans.push_back(p);
    json qc = rec.contains("qc") ? rec["qc"] : json::array();
    int qcOpen = 0;
    for (auto& q : qc) if (q.value("status", "") != "closed") ++qcOpen;
    bool enforce = rec.value("enforce", false);
    bool draft = unconfirmed + stale > 0 || qcOpen > 0;
    return {{"params", params}, {"qc", qc},
            {"summary", {{"enforce", enforce}, {"draft", draft}, {"total", (int)params.size()},
                         {"unconfirmed", unconfirmed}, {"stale", stale}, {"confirmed", confirmed},
                         {"locked", locked}, {"orphans", orphans}, {"qc_open", qcOpen}}}};
}

// ---- snapshots: stored beside the project in <name>.history/ -----------------------------------
fs::path snap_dir(const std::string& project) {
    fs::path p(project);
    return p.parent_path() / (p.stem().string() + ".history");
}
json snap_index(const std::string& project) {
    std::ifstream f(snap_dir(project) / "index.json");
    json idx = f ? json::parse(f, nullptr, false) : json::array();
    return idx.is_array() ? idx : json::array();
}
void snap_save(const std::string& project, const json& idx) {
    fs::create_directories(snap_dir(project));
    std::ofstream(snap_dir(project) / "index.json") << idx.dump(2);
}
std::string read_file(const fs::path& p) {
    std::ifstream f(p, std::ios::binary);
    std::ostringstream os;
    os << f.rdbuf();
    return os.str();
}
std::string hex_id(const std::string& text) {
    uint64_t h = 1469598103934665603ull;  // FNV-1a over content and time
    for (unsigned char ch : text + now_iso() + std::to_string(std::rand())) { h ^= ch; h *= 1099511628211ull; }
    char buf[17];
    std::snprintf(buf, sizeof buf, "%016llx", static_cast<unsigned long long>(h));
    return buf;
}

json diff_json(const json& a, const json& b) {
    std::vector<std::pair<std::string, json>> la, lb;
    leaves(a, "", la);
    leaves(b, "", lb);
    std::map<std::string, json> ma(la.begin(), la.end()), mb(lb.begin(), lb.end());
    json changes = json::array();
    for (auto& [p, v] : ma) {
        auto it = mb.find(p);
        if (it == mb.end()) changes.push_back({{"path", p}, {"before", scalar_text(v)}, {"after", nullptr}, {"kind", "removed"}});
        else if (it->second != v) changes.push_back({{"path", p}, {"before", scalar_text(v)}, {"after", scalar_text(it->second)}, {"kind", "changed"}});
    }
    for (auto& [p, v] : mb)
        if (!ma.count(p)) changes.push_back({{"path", p}, {"before", nullptr}, {"after", scalar_text(v)}, {"kind", "added"}});
    return changes;
}
std::string diff_markdown(const json& changes) {
    std::ostringstream md;
    md << "| Parameter | Before | After |\n|---|---|---|\n";
    for (auto& c : changes)
        md << "| " << c["path"].get<std::string>() << " | " << (c["before"].is_null() ? "—" : c["before"].get<std::string>())
           << " | " << (c["after"].is_null() ? "—" : c["after"].get<std::string>()) << " |\n";
    return md.str();
}

const char* kUnlicensed = "unlicensed: this calculation core has no licence";

fs::path data_path(const std::string& name) { return fs::path(HY_STUB_DIR) / "data" / name; }
std::vector<std::vector<std::string>> tsv_rows(const std::string& name) {
    std::vector<std::vector<std::string>> rows;
    std::istringstream in(read_file(data_path(name)));
    for (std::string line; std::getline(in, line);) {
        if (line.empty() || line[0] == '#') continue;
        std::vector<std::string> r;
        for (size_t a = 0, b = 0; b != std::string::npos; a = b + 1) r.push_back(line.substr(a, (b = line.find('\t', a)) - a));
        rows.push_back(r);
    }
    return rows;
}

// The core's words in language l (1 English, 2 Japanese) from data/core_text.tsv: the first row whose
// Chinese matches the whole text, each "{}" standing for any text that is itself looked up; else as given.
std::string core_text(const std::string& s, size_t l) {
    static const auto rows = [] {
        std::vector<std::pair<std::regex, std::vector<std::string>>> v;
        for (auto& r : tsv_rows("core_text.tsv")) {
            if (r.size() < 3) continue;
            std::string re;
            for (size_t a = 0, b = 0; b != std::string::npos; a = b + 2) {
                b = r[0].find("{}", a);
                for (char ch : r[0].substr(a, b - a)) re += (std::string("\\^$.|?*+()[]{}").find(ch) != std::string::npos ? "\\" : "") + std::string(1, ch);
                if (b != std::string::npos) re += "(.+?)";
            }
            v.emplace_back(std::regex(re), r);
        }
        return v;
    }();
    std::smatch m;
    for (auto& [re, r] : rows) {
        if (!std::regex_match(s, m, re)) continue;
        std::string t = r[l], outs;
        size_t k = 1, a = 0;
        for (size_t b; (b = t.find("{}", a)) != std::string::npos && k < m.size(); a = b + 2)
            outs += t.substr(a, b - a) + core_text(m[k++].str(), l);
        return outs + t.substr(a);
    }
    return s;
}

}  // namespace hy

using namespace hy;

extern "C" {

const char* hy_version() { return "hy_ffi-stand-in 0.1.0"; }
void hy_free(char* p) { std::free(p); }
char* hy_last_error() { return dup(g_last_error); }

char* hy_toml_to_json(const char* toml) {
    json j;
    std::string err;
    if (!parse_toml(str(toml), j, err)) { g_last_error = err; return nullptr; }
    return dup(j.dump());
}

char* hy_toml_edit(const char* toml, const char* opsJson, const char* baseDir) {
    json ops = json::parse(str(opsJson), nullptr, false);
    if (ops.is_discarded() || !ops.is_array()) return fail("ops must be a JSON array", "bad_ops");
    std::string text, err, code, path;
    if (!edit_toml_text(str(toml), ops, str(baseDir), text, err, code, path)) return fail(err, code, path);
    return out({{"ok", true}, {"text", text}});
}

char* hy_param_schema(const char* toml, const char* extraJson) { return param_schema_answer(str(toml), str(extraJson)); }

char* hy_new_element(const char* toml, const char* arrayPath) { return new_element_answer(str(toml), str(arrayPath)); }

char* hy_check_project(const char* toml, const char* baseDir, const char* scope) {
    json doc;
    std::string err;
    if (!parse_toml(str(toml), doc, err)) return fail(err, "toml_parse");
    std::string sc = str(scope);
    std::vector<std::pair<std::string, json>> lv;
    leaves(doc, "", lv);
    json notes = json::array();
    // Ids within one array of tables must be unique.
    std::map<std::string, std::set<std::string>> ids;
    for (auto& [p, v] : lv) {
        if (!sc.empty() && p.rfind(sc, 0) != 0) continue;
        auto segs = split_path(p);
        if (segs.size() >= 3 && (segs.back() == "id") && is_index(segs[segs.size() - 2]) && v.is_string()) {
            std::string arr = p.substr(0, p.size() - segs.back().size() - segs[segs.size() - 2].size() - 2);
            if (!ids[arr].insert(v.get<std::string>()).second)
                return fail("duplicate id '" + v.get<std::string>() + "' in " + arr, "duplicate_id", p);
        }
        auto key = segs.back();
        if (v.is_string() && (key.size() > 4) &&
            (key.ends_with("_file") || key.ends_with("_shp") || key.ends_with("_csv") || key == "file")) {
            fs::path f = fs::path(v.get<std::string>());
            if (f.is_relative()) f = fs::path(str(baseDir)) / f;
            if (!fs::exists(f)) notes.push_back("missing file: " + p + " = " + v.get<std::string>());
        }
    }
    return out({{"ok", true}, {"notes", notes}});
}

// The stand-in has no preflight scan of its own: it says so, and the program's own scan runs.
char* hy_preflight_check_json(const char*, const char*) {
    return fail("this core has no preflight check", "no_preflight");
}

char* hy_run_json(const char* toml, const char* baseDir, const char* overrides, const char* writeDir) {
    g_base_dir = str(baseDir);
    return out(run_envelope(str(toml), str(overrides), str(writeDir), nullptr));
}

char* hy_scene_node_labels_json(const char* names, const char*) {
    return out(scene_node_labels(json::parse(str(names), nullptr, false)));
}

// ---- prepared runs and control tokens -------------------------------------------------------
uint64_t hy_ctl_new() {
    std::lock_guard<std::mutex> l(g_mx);
    uint64_t id = g_next++;
    g_ctl[id] = std::make_shared<Ctl>();
    return id;
}
static std::shared_ptr<Ctl> ctl_of(uint64_t t) {
    std::lock_guard<std::mutex> l(g_mx);
    auto it = g_ctl.find(t);
    return it == g_ctl.end() ? nullptr : it->second;
}
void hy_ctl_cancel(uint64_t t) { if (auto c = ctl_of(t)) c->cancelled = true; }
char* hy_ctl_progress(uint64_t t) {
    auto c = ctl_of(t);
    if (!c) return fail("unknown control token");
    std::lock_guard<std::mutex> l(c->m);
    return out({{"ok", true}, {"fraction", c->fraction}, {"stage", c->stage}, {"detail", c->detail},
                {"cancelled", c->cancelled.load()}});
}
void hy_ctl_free(uint64_t t) { std::lock_guard<std::mutex> l(g_mx); g_ctl.erase(t); }

static char* prepare(const char* toml, const char* overrides, Ctl* c, uint64_t* id) {
    json env = run_envelope(str(toml), str(overrides), "", c);
    std::lock_guard<std::mutex> l(g_mx);
    *id = 0;
    if (env.value("ok", false)) { *id = g_next++; g_prepared[*id] = env; }
    return out(env);
}
char* hy_prepare_run_json(const char* toml, const char* baseDir, const char* overrides, uint64_t* id) {
    g_base_dir = str(baseDir);
    return prepare(toml, overrides, nullptr, id);
}
char* hy_prepare_run_json_ctl(const char* toml, const char* baseDir, const char* overrides, uint64_t ctl, uint64_t* id) {
    g_base_dir = str(baseDir);
    auto c = ctl_of(ctl);
    return prepare(toml, overrides, c.get(), id);
}
char* hy_export_prepared_json(uint64_t id, const char* directory) {
    json env;
    {
        std::lock_guard<std::mutex> l(g_mx);
        auto it = g_prepared.find(id);
        if (it == g_prepared.end()) return fail("no prepared run with this id");
        env = it->second;
    }
    if (char* refused = export_refusal(env)) return refused;
    try { return out({{"ok", true}, {"files", write_outputs(env, str(directory))}}); }
    catch (const std::exception& e) { return fail(e.what()); }
}
void hy_release_prepared(uint64_t id) { std::lock_guard<std::mutex> l(g_mx); g_prepared.erase(id); }

// ---- sign-off, snapshots --------------------------------------------------------------------
char* hy_signoff_json(const char* toml, const char* opJson) {
    json doc;
    std::string err;
    if (!parse_toml(str(toml), doc, err)) return fail(err, "toml_parse");
    json op = json::parse(str(opJson), nullptr, false);
    if (op.is_discarded()) return fail("bad op JSON");
    std::string kind = op.value("op", "");
    json& rec = doc["signoff"];
    if (!rec.is_object()) rec = json::object();
    json before = signoff_report(doc);
    json res = {{"ok", true}};
    auto valueOf = [&](const std::string& p) {
        for (auto& r : before["params"]) if (r["path"] == p) return r["value"].get<std::string>();
        return std::string();
    };
    if (kind == "status") {
        return out({{"ok", true}, {"report", before}});
    } else if (kind == "confirm" || kind == "lock") {
        if (!rec.contains("params")) rec["params"] = json::array();
        int n = 0;
        for (auto& p : op.value("paths", json::array())) {
            std::string path = p.get<std::string>();
            json r = {{"path", path}, {"value", valueOf(path)}, {"basis", op.value("basis", "")},
                      {"by", op.value("by", "")}, {"at", op.value("at", now_iso())}, {"locked", kind == "lock"}};
            bool found = false;
            for (auto& x : rec["params"])
                if (x["path"] == path) {
                    if (kind == "lock") { x["locked"] = true; x["value"] = r["value"]; x["by"] = r["by"]; x["at"] = r["at"]; }
                    else x = r;
                    found = true;
                }
            if (!found) rec["params"].push_back(r);
            ++n;
        }
        res["count"] = n;
    } else if (kind == "prune") {
        json keep = json::array();
        std::set<std::string> orphan;
        for (auto& o : before["summary"]["orphans"]) orphan.insert(o.get<std::string>());
        int n = 0;
        if (rec.contains("params")) for (auto& r : rec["params"]) { if (orphan.count(r["path"])) ++n; else keep.push_back(r); }
        rec["params"] = keep;
        res["count"] = n;
    } else if (kind == "enforce") {
        rec["enforce"] = op.value("on", false);
    } else if (kind == "qc_add") {
        if (!rec.contains("qc")) rec["qc"] = json::array();
        std::string id = "Q" + std::to_string(rec["qc"].size() + 1);
        rec["qc"].push_back({{"id", id}, {"target", op.value("target", "")}, {"author", op.value("by", op.value("author", ""))},
                             {"role", op.value("role", "checker")}, {"text", op.value("text", "")},
                             {"status", "open"}, {"at", op.value("at", now_iso())}});
        res["id"] = id;
    } else if (kind == "qc_reply" || kind == "qc_close") {
        bool found = false;
        if (rec.contains("qc"))
            for (auto& q : rec["qc"])
                if (q.value("id", "") == op.value("id", "")) {
                    if (kind == "qc_reply") { q["reply"] = op.value("text", ""); q["status"] = "replied"; }
                    else q["status"] = "closed";
                    found = true;
                }
        if (!found) return fail("no QC note with id " + op.value("id", ""));
        res["id"] = op.value("id", "");
    } else {
        return fail("sign-off operation '" + kind + "' is not supported by this core");
    }
    // The editor's text with only its [signoff] table written anew.
    json ops = json::array();
    ops.push_back({{"op", "set"}, {"path", "signoff"}, {"value", rec}});
    std::string text, code, path;
    if (!edit_toml_text(str(toml), ops, "", text, err, code, path)) return fail(err, code, path);
    res["text"] = text;
    res["report"] = signoff_report(doc);
    return out(res);
}

char* hy_snapshot_json(const char* projectPath, const char* opJson) {
    std::string proj = str(projectPath);
    json op = json::parse(str(opJson), nullptr, false);
    if (op.is_discarded()) return fail("bad op JSON");
    std::string kind = op.value("op", "");
    try {
        json idx = snap_index(proj);
        auto nodeText = [&](const std::string& id) { return read_file(snap_dir(proj) / (id + ".toml")); };
        auto known = [&](const std::string& id) {
            for (auto& n : idx) if (n["id"] == id) return true;
            return false;
        };
        if (kind == "list") return out({{"ok", true}, {"nodes", idx}, {"archived", json::array()}});
        if (kind == "create") {
            if (!fs::exists(proj)) return fail("project file not found: " + proj);
            std::string text = read_file(proj), id = hex_id(text);
            std::string parent = op.value("parent", idx.empty() ? "" : idx.back().value("id", ""));
            json node = {{"id", id}, {"parent", parent}, {"kind", op.value("kind", "working")},
                         {"created_at", op.value("at", now_iso())}, {"author", op.value("by", op.value("author", ""))},
                         {"ref_no", op.value("ref_no", "")}, {"reason", op.value("reason", "")},
                         {"engine", hy_version()}, {"pending", ""}};
            fs::create_directories(snap_dir(proj));
            std::ofstream(snap_dir(proj) / (id + ".toml"), std::ios::binary) << text;
            idx.push_back(node);
            snap_save(proj, idx);
            return out({{"ok", true}, {"node", node}});
        }
        if (kind == "diff") {
            std::string a = op.value("a", ""), b = op.value("b", "");
            if (!known(a) || !known(b)) return fail("unknown snapshot");
            json ja, jb;
            std::string err;
            if (!parse_toml(nodeText(a), ja, err) || !parse_toml(nodeText(b), jb, err)) return fail(err);
            json ch = diff_json(ja, jb);
            return out({{"ok", true}, {"changes", ch}, {"markdown", "# " + a.substr(0, 8) + " → " + b.substr(0, 8) + "\n\n" + diff_markdown(ch)}});
        }
        if (kind == "restore") {
            std::string id = op.value("id", "");
            if (!known(id)) return fail("unknown snapshot");
            return out({{"ok", true}, {"text", nodeText(id)}});
        }
        if (kind == "verify") {
            json issues = json::array();
            for (auto& n : idx)
                if (!fs::exists(snap_dir(proj) / (n["id"].get<std::string>() + ".toml")))
                    issues.push_back({{"node", n["id"]}, {"problem", "snapshot file missing"}});
            return out({{"ok", true}, {"issues", issues}});
        }
        if (kind == "handover") {
            std::ostringstream md;
            md << "# Handover\n\n| Id | Kind | Created | Author | Reason |\n|---|---|---|---|---|\n";
            for (auto& n : idx)
                md << "| " << n["id"].get<std::string>().substr(0, 8) << " | " << n.value("kind", "") << " | "
                   << n.value("created_at", "") << " | " << n.value("author", "") << " | " << n.value("reason", "") << " |\n";
            return out({{"ok", true}, {"markdown", md.str()}});
        }
        if (kind == "archived") return out({{"ok", true}, {"found", false}});
        if (kind == "archive" || kind == "capsule" || kind == "reprint") return fail(kUnlicensed, "unlicensed");
        return fail("snapshot operation '" + kind + "' is not supported by this core");
    } catch (const std::exception& e) {
        return fail(e.what());
    }
}

char* hy_project_diff_json(const char* approved, const char* revised) {
    json a, b;
    std::string err;
    if (!parse_toml(str(approved), a, err) || !parse_toml(str(revised), b, err)) return fail(err, "toml_parse");
    json ch = diff_json(a, b);
    return out({{"ok", true}, {"changes", ch}, {"markdown", diff_markdown(ch)}});
}

char* hy_customlib_json(const char* projectPath, const char* toml, const char* opJson) {
    return customlib_answer(str(projectPath), str(toml), str(opJson));
}

// ---- reports, benchmarks, photos ------------------------------------------------------------
char* hy_photo_table_json(const char* pathsJson) { return photo_table_answer(str(pathsJson)); }

char* hy_verify_benchmarks_json(const char* outDir, int includeSlow) {
    return verify_benchmarks_answer(str(outDir), includeSlow != 0);
}

char* hy_report_layout_json(const char* toml) { return report_layout_answer(str(toml)); }
char* hy_report_date_json(const char* date, const char* style, const char* locale, const char* unitSystem) {
    return report_date_answer(str(date), str(style), str(locale), str(unitSystem));
}
char* hy_core_text_l10n_json(const char* texts) {
    json t = json::parse(str(texts), nullptr, false), items = json::array();
    if (t.is_array())
        for (auto& x : t) {
            std::string s = x.is_string() ? x.get<std::string>() : scalar_text(x);
            items.push_back({{"en", core_text(s, 1)}, {"ja", core_text(s, 2)}});
        }
    return out({{"ok", true}, {"items", items}});
}
char* hy_hatch_legend() {
    json items = json::array();
    for (auto& r : tsv_rows("hatches.tsv"))
        if (r.size() >= 2) items.push_back({{"key", r[0]}, {"label", r[1]}});
    return out({{"ok", true}, {"items", items}});
}

// ---- reference data, CRS, GIS imports -------------------------------------------------------
char* hy_refdata_json(const char* kind, const char*) { return refdata_answer(str(kind)); }
char* hy_seismic_places_json() { return seismic_places_answer(); }
char* hy_seismic_json(const char* county, const char* township, const char* li, double vs30, const char* faultsJson) {
    return seismic_answer(str(county), str(township), str(li), vs30, str(faultsJson));
}
char* hy_shp_json(const char* path) { return geo_shp_json(path, nullptr); }
char* hy_shp_json_crs(const char* path, const char* crs) { return geo_shp_json(path, crs); }
char* hy_crs_catalog_json() { return geo_crs_catalog_json(); }
char* hy_project_crs_json(const char* toml, const char* baseDir) { return geo_project_crs_json(toml, baseDir); }
char* hy_crs_info_json(const char* code) { return geo_crs_info_json(code); }
char* hy_crs_suggest_json(double lon, double lat) { return geo_crs_suggest_json(lon, lat); }
int hy_crs_transform(const char* code, int inverse, double* xy, size_t n) { return geo_crs_transform(code, inverse, xy, n); }
char* hy_bim_import_json(const char* path, const char* opts) { return geo_bim_import_json(path, opts); }
char* hy_geotiff_georef_json(const char* path) { return geo_geotiff_georef_json(path); }

// ---- tools ------------------------------------------------------------------------------------
char* hy_tool_list_json() { return tool_list(); }
char* hy_tool_catalog_l10n_json() { return tool_catalog_l10n(); }
char* hy_tool_run_json(const char* name, const char* input) { return tool_run(str(name), str(input)); }
char* hy_tool_export_json(const char* name, const char* input) { return tool_export(str(name), str(input)); }
char* hy_tool_sketch_json(const char* name, const char* input, double w, double h) { return tool_sketch(str(name), str(input), w, h); }
char* hy_tool_export_entitled(const char*) { return out({{"ok", true}, {"allowed", false}, {"reason", kUnlicensed}}); }

// ---- licence: always unlicensed; every licence server call refuses --------------------------
char* hy_license_status(int) {
    return out({{"ok", true}, {"status", "unlicensed"}, {"machine_code", "STAND-IN-CORE"}});
}
char* hy_license_install(const char*) { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_request_code() { return out({{"ok", true}, {"code", "STAND-IN-CORE"}}); }
char* hy_license_activate(const char*, const char*) { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_renew() { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_grace_start() { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_auto_renew() { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_release() { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_deactivate_offline() { return fail(kUnlicensed, "unlicensed"); }
char* hy_license_set_server(const char*) { return fail(kUnlicensed, "unlicensed"); }
int hy_ui_unlock_session(const char*) { return 0; }
char* hy_verify_host_integrity() { return out({{"ok", true}}); }
char* hy_data_key_status() { return data_key_status_answer(); }
char* hy_data_key_set(const char* source, const char* key) { return data_key_set_answer(str(source), str(key)); }
char* hy_verify_report(const char*, const char*) { return fail("report verification is not available in this core"); }
char* hy_gate_file(const char*) { return fail(kUnlicensed, "unlicensed"); }
int hy_sealed_mode() { return 0; }

}  // extern "C"
