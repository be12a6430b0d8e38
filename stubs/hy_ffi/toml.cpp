// Stand-in for the calculation core hy_ffi.dll: reading projects (TOML 1.0, through Debian's toml++)
// and editing them in the user's own text (hy_toml_edit, the sign-off text): an edit rewrites only
// the value, key or table that it touches, so comments, order and blank lines stay. Also the
// parameter schema (hy_param_schema) and the fields of a new list element (hy_new_element).
// apt: libtomlplusplus-dev
#include <toml++/toml.h>

#include "core.h"

#include <algorithm>
#include <charconv>
#include <cmath>
#include <fstream>
#include <functional>
#include <set>
#include <sstream>

namespace hy {

namespace {

// ---- a parsed project: its JSON and where each part stands in the text -----------------------

// `key = value` (also an element or key inside an inline value: nested).
struct Entry {
    std::string path;
    size_t keyB, keyE, valB, valE;
    bool nested;
};
// A `[table]` or `[[array]]` header: the table's path, where its header line starts and where
// the line of its last entry ends.
struct Section {
    std::string path;
    size_t hdrB, end;
};
struct Text {
    std::string text;
    json doc;
    std::vector<size_t> lines;
    std::vector<Entry> entries;
    std::vector<Section> sections;
    size_t rootEnd = 0;
};

std::string join(const std::string& a, const std::string& b) { return a.empty() ? b : a + "." + b; }
bool under(const std::string& p, const std::string& x) { return x.empty() || p == x || p.rfind(x + ".", 0) == 0; }

size_t offset(const Text& t, const toml::source_position& pos) {
    if (pos.line == 0 || pos.line > t.lines.size()) return t.text.size();
    size_t i = t.lines[pos.line - 1];
    for (uint32_t c = 1; c < pos.column && i < t.text.size(); ++c) {  // columns count code points
        ++i;
        while (i < t.text.size() && (static_cast<unsigned char>(t.text[i]) & 0xC0) == 0x80) ++i;
    }
    return i;
}
size_t line_start(const std::string& s, size_t i) {
    size_t p = s.rfind('\n', i == 0 ? 0 : i - 1);
    return i == 0 || p == std::string::npos ? 0 : p + 1;
}
size_t line_end(const std::string& s, size_t i) {
    size_t p = s.find('\n', i);
    return p == std::string::npos ? s.size() : p + 1;
}

// How many keys a header `[a."b.c".d]` names.
int header_keys(const std::string& s, size_t i) {
    while (i < s.size() && s[i] == '[') ++i;
    int n = 1;
    char q = 0;
    for (; i < s.size() && (q || s[i] != ']'); ++i) {
        if (q) { if (s[i] == '\\' && q == '"') ++i; else if (s[i] == q) q = 0; }
        else if (s[i] == '"' || s[i] == '\'') q = s[i];
        else if (s[i] == '.') ++n;
    }
    return n;
}

// The project as JSON (keys in document order), recording its sections and `key = value` entries.
json scan(Text& t, const toml::node& n, const std::string& path, int depth, bool nested) {
    size_t b = offset(t, n.source().begin);
    if (auto tb = n.as_table()) {
        if (!tb->is_inline() && b < t.text.size() && t.text[b] == '[' && header_keys(t.text, b) == depth)
            t.sections.push_back({path, line_start(t.text, b), line_end(t.text, b)});
        std::vector<std::pair<size_t, const toml::key*>> keys;
        for (auto& [k, v] : *tb) keys.emplace_back(offset(t, k.source().begin), &k);
        std::sort(keys.begin(), keys.end(), [](auto& x, auto& y) { return x.first < y.first; });
        json o = json::object();
        for (auto& [kb, k] : keys) {
            const toml::node& v = *tb->get(k->str());
            std::string p = join(path, std::string(k->str()));
            bool tables = (v.is_table() && !v.as_table()->is_inline()) ||
                          (v.is_array_of_tables() && !v.as_array()->empty() && !v.as_array()->front().as_table()->is_inline());
            if (!tables)
                t.entries.push_back({p, kb, offset(t, k->source().end), offset(t, v.source().begin), offset(t, v.source().end), nested});
            o[std::string(k->str())] = scan(t, v, p, depth + 1, !tables);
        }
        return o;
    }
    if (auto a = n.as_array()) {
        json arr = json::array();
        size_t i = 0;
        for (auto& e : *a) {
            std::string p = join(path, std::to_string(i++));
            if (nested) t.entries.push_back({p, std::string::npos, std::string::npos, offset(t, e.source().begin), offset(t, e.source().end), true});
            arr.push_back(scan(t, e, p, depth, nested));
        }
        return arr;
    }
    if (auto v = n.as_string()) return v->get();
    if (auto v = n.as_integer()) return v->get();
    if (auto v = n.as_floating_point()) return v->get();
    if (auto v = n.as_boolean()) return v->get();
    size_t e = offset(t, n.source().end);  // dates and times: their TOML text
    return t.text.substr(b, e - b);
}

bool load(const std::string& text, Text& t, std::string& err) {
    t = Text{};
    t.text = text;
    t.lines.push_back(0);
    for (size_t i = 0; i < text.size(); ++i) if (text[i] == '\n') t.lines.push_back(i + 1);
    try {
        toml::table root = toml::parse(text);
        t.doc = scan(t, root, "", 0, false);
    } catch (const toml::parse_error& e) {
        std::ostringstream os;
        os << "TOML parse error: " << e.description() << " (line " << e.source().begin.line << ", column "
           << e.source().begin.column << ")";
        err = os.str();
        return false;
    }
    std::sort(t.sections.begin(), t.sections.end(), [](auto& a, auto& b) { return a.hdrB < b.hdrB; });
    size_t first = t.sections.empty() ? text.size() : t.sections[0].hdrB;
    for (auto& e : t.entries) {
        if (e.nested) continue;
        size_t end = line_end(text, e.valE);
        if (e.keyB < first) t.rootEnd = std::max(t.rootEnd, end);
        for (size_t i = t.sections.size(); i-- > 0;)
            if (t.sections[i].hdrB <= e.keyB) { t.sections[i].end = std::max(t.sections[i].end, end); break; }
    }
    return true;
}

// ---- writing TOML ----------------------------------------------------------------------------

std::string key_text(const std::string& k) {
    bool bare = !k.empty() && k.find_first_not_of("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_-") == std::string::npos;
    return bare ? k : json(k).dump();
}
bool is_aot(const json& v) {
    if (!v.is_array() || v.empty()) return false;
    for (auto& e : v) if (!e.is_object()) return false;
    return true;
}

std::string value_text(const json& v) {
    if (v.is_string()) return v.dump();  // a JSON string's escapes are valid in a TOML basic string
    if (v.is_boolean()) return v.get<bool>() ? "true" : "false";
    if (v.is_number_integer()) return v.dump();
    if (v.is_number()) {
        double d = v.get<double>();
        if (std::isnan(d)) return "nan";
        if (std::isinf(d)) return d > 0 ? "inf" : "-inf";
        char buf[64];
        auto r = std::to_chars(buf, buf + sizeof buf, d);  // shortest round-trip form
        std::string s(buf, r.ptr);
        if (s.find_first_of(".e") == std::string::npos) s += ".0";
        return s;
    }
    std::string s;
    if (v.is_array()) {
        for (auto& e : v) if (!e.is_null()) s += (s.empty() ? "" : ", ") + value_text(e);
        return "[" + s + "]";
    }
    if (v.is_object()) {
        for (auto& [k, e] : v.items()) if (!e.is_null()) s += (s.empty() ? "" : ", ") + key_text(k) + " = " + value_text(e);
        return s.empty() ? "{}" : "{ " + s + " }";
    }
    return "\"\"";
}

std::string header_text(const std::vector<std::string>& keys) {
    std::string s;
    for (auto& k : keys) s += (s.empty() ? "" : ".") + key_text(k);
    return s;
}

std::string block(const json& o, const std::vector<std::string>& keys, bool elem);

std::string body(const json& o, const std::vector<std::string>& keys) {
    std::string s;
    for (auto& [k, v] : o.items())
        if (!v.is_null() && !v.is_object() && !is_aot(v)) s += key_text(k) + " = " + value_text(v) + "\n";
    for (auto& [k, v] : o.items()) {
        auto sub = keys;
        sub.push_back(k);
        if (v.is_object()) s += (s.empty() ? "" : "\n") + block(v, sub, false);
        else if (is_aot(v)) for (auto& e : v) s += (s.empty() ? "" : "\n") + block(e, sub, true);
    }
    return s;
}

std::string block(const json& o, const std::vector<std::string>& keys, bool elem) {
    bool plain = o.empty();
    for (auto& [k, v] : o.items()) plain = plain || (!v.is_null() && !v.is_object() && !is_aot(v));
    if (!elem && !plain) return body(o, keys);  // only sub-tables: no header of its own
    return (elem ? "[[" : "[") + header_text(keys) + (elem ? "]]\n" : "]\n") + body(o, keys);
}

// The header keys of a path: its keys without the indices of arrays of tables.
std::vector<std::string> header_of(const json& doc, const std::string& path) {
    std::vector<std::string> keys;
    const json* cur = &doc;
    for (auto& s : split_path(path)) {
        if (cur && cur->is_array() && is_index(s)) { cur = std::stoul(s) < cur->size() ? &(*cur)[std::stoul(s)] : nullptr; continue; }
        keys.push_back(s);
        cur = cur && cur->is_object() && cur->contains(s) ? &(*cur)[s] : nullptr;
    }
    return keys;
}

json drop_nulls(const json& v) {
    if (v.is_object()) {
        json o = json::object();
        for (auto& [k, e] : v.items()) if (!e.is_null()) o[k] = drop_nulls(e);
        return o;
    }
    if (v.is_array()) {
        json a = json::array();
        for (auto& e : v) if (!e.is_null()) a.push_back(drop_nulls(e));
        return a;
    }
    return v;
}

// ---- edits of the text ------------------------------------------------------------------------

struct Edit {
    size_t b, e;
    std::string s;
};

std::string apply_edits(const Text& t, std::vector<Edit> edits) {
    std::string nl = t.text.find("\r\n") != std::string::npos ? "\r\n" : "\n";
    std::sort(edits.begin(), edits.end(), [](auto& a, auto& b) { return a.b > b.b; });
    std::string s = t.text;
    for (auto& ed : edits) {
        std::string ins;
        for (char c : ed.s) ins += c == '\n' ? nl : std::string(1, c);
        s.replace(ed.b, ed.e - ed.b, ins);
    }
    return s;
}

const Entry* entry_at(const Text& t, const std::string& path) {
    for (auto& e : t.entries) if (e.path == path) return &e;
    return nullptr;
}
// The outermost `key = value` line whose value holds the path (the path is written inline).
const Entry* inline_holder(const Text& t, const std::string& path) {
    for (auto& e : t.entries) if (!e.nested && under(path, e.path)) return &e;
    return nullptr;
}
const Section* own_section(const Text& t, const std::string& path) {
    for (auto& s : t.sections) if (s.path == path) return &s;
    return nullptr;
}
// Where the text of the table at path ends (after its last section); npos when it has no section.
size_t subtree_end(const Text& t, const std::string& path) {
    if (path.empty()) return t.text.size();
    size_t end = std::string::npos;
    for (auto& s : t.sections) if (under(s.path, path)) end = end == std::string::npos ? s.end : std::max(end, s.end);
    return end;
}
Edit insert_at(const Text& t, size_t pos, std::string s, bool blank) {
    if (pos > 0 && t.text[pos - 1] != '\n') s = "\n" + s;
    if (blank && pos > 0) s = "\n" + s;
    return {pos, pos, s};
}

// Removes everything written of the path: its sections and its `key = value` lines.
std::vector<Edit> remove_text(const Text& t, const std::string& path) {
    std::vector<Edit> ed;
    const std::string& s = t.text;
    for (auto& sec : t.sections) {
        if (!under(sec.path, path)) continue;
        size_t e = sec.end;  // a blank line on both sides: keep one
        if (sec.hdrB >= 2 && s[sec.hdrB - 2] == '\n' && e < s.size() && (s[e] == '\n' || s.compare(e, 2, "\r\n") == 0))
            e = line_end(s, e);
        ed.push_back({sec.hdrB, e, ""});
    }
    for (auto& e : t.entries) {
        if (e.nested || !under(e.path, path)) continue;
        bool inSec = false;
        for (auto& sec : t.sections) if (under(sec.path, path) && e.keyB >= sec.hdrB && e.keyB < sec.end) inSec = true;
        if (!inSec) ed.push_back({line_start(s, e.keyB), line_end(s, e.valE), ""});
    }
    return ed;
}

// The text of a table (or array of tables) at path, as sections.
std::string blocks(const json& after, const std::string& path) {
    const json* v = find(after, path);
    auto keys = header_of(after, path);
    std::string s;
    if (is_aot(*v)) for (auto& e : *v) s += (s.empty() ? "" : "\n") + block(e, keys, true);
    else s = block(*v, keys, false);
    return s;
}
bool table_like(const json* v) { return v && (v->is_object() || is_aot(*v)); }

// Writes the path (from the edited document `after`), which the text lacks or holds inline.
std::string write_new(const Text& t, const json& after, const std::string& path) {
    if (const Entry* h = inline_holder(t, path)) {
        const json* hv = find(after, h->path);
        if (!hv) return apply_edits(t, {{line_start(t.text, h->keyB), line_end(t.text, h->valE), ""}});
        return apply_edits(t, {{h->valB, h->valE, value_text(*hv)}});
    }
    std::string anc = path;  // the nearest table above the path that the text has
    do anc = anc.find('.') == std::string::npos ? "" : anc.substr(0, anc.rfind('.'));
    while (!anc.empty() && !find(t.doc, anc));
    std::string first = split_path(path.substr(anc.empty() ? 0 : anc.size() + 1))[0];
    std::string top = join(anc, first);
    const json* v = find(after, top);
    std::string s;
    if (!table_like(v)) {
        std::string line = key_text(first) + " = " + value_text(*v) + "\n";
        if (anc.empty()) return apply_edits(t, {insert_at(t, t.rootEnd, t.rootEnd == 0 && !t.sections.empty() ? line + "\n" : line, false)});
        if (const Section* sec = own_section(t, anc)) return apply_edits(t, {insert_at(t, sec->end, line, false)});
        const Entry* dotted = nullptr;  // a table of dotted keys (`a.b = 1`): one more such line
        for (auto& e : t.entries)
            if (!e.nested && e.path.rfind(anc + ".", 0) == 0 && e.path.find('.', anc.size() + 1) == std::string::npos) dotted = &e;
        if (dotted) {
            size_t ls = line_start(t.text, dotted->keyB);
            return apply_edits(t, {insert_at(t, line_end(t.text, dotted->valE), t.text.substr(ls, dotted->keyB - ls) + line, false)});
        }
        s = "[" + header_text(header_of(after, anc)) + "]\n" + line;  // a table written without a header of its own
        top = anc;
    } else {
        s = blocks(after, top);
    }
    size_t pos = std::string::npos;  // after the text of the nearest table above that has some
    for (std::string a = top; pos == std::string::npos;) {
        a = a.find('.') == std::string::npos ? "" : a.substr(0, a.rfind('.'));
        pos = subtree_end(t, a);
    }
    return apply_edits(t, {insert_at(t, pos, s, true)});
}

// Removes the text of `from` and writes `to` (from `after`) where it stood, or anew.
std::string replace(const Text& t, const json& after, const std::string& from, const std::string& to, std::string& err) {
    if (from.empty()) return write_toml(after);
    auto ed = remove_text(t, from);
    const json* v = find(after, to);
    size_t first = std::string::npos;
    for (auto& sec : t.sections) if (under(sec.path, from)) { first = sec.hdrB; break; }
    if (v && table_like(v) && first != std::string::npos) {
        ed.push_back({first, first, blocks(after, to)});
        return apply_edits(t, ed);
    }
    std::string out = apply_edits(t, ed);
    if (!v) return out;
    Text t2;
    if (!load(out, t2, err)) return write_toml(after);
    return write_new(t2, after, to);
}

// The value at path changed: its own text changes.
std::string set_value(const Text& t, const json& after, const std::string& path, std::string& err) {
    const Entry* e = entry_at(t, path);
    const json* v = find(after, path);
    if (e && v) return apply_edits(t, {{e->valB, e->valE, value_text(*v)}});
    if (e && !e->nested) return apply_edits(t, {{line_start(t.text, e->keyB), line_end(t.text, e->valE), ""}});
    if (inline_holder(t, path) || !find(t.doc, path)) return write_new(t, after, path);
    return replace(t, after, path, path, err);
}

bool same(const json& a, const json& b) { return nlohmann::json::parse(a.dump()) == nlohmann::json::parse(b.dump()); }

// One plain op on the text: the op applied to the document decides the answer; the text changes
// only where the op points.
bool edit_one(std::string& text, const json& op, std::string& err) {
    Text t;
    if (!load(text, t, err)) return false;
    json o = op;
    if (o.value("op", "") == "set" && o.contains("value") && o["value"].is_null()) o["op"] = "unset";
    std::string kind = o.value("op", ""), path = o.value("path", "");
    json after = t.doc;
    err = apply_op(after, o);
    if (!err.empty()) return false;
    after = drop_nulls(after);
    if (same(after, t.doc)) return true;
    auto segs = split_path(path);
    path.clear();
    for (auto& sg : segs) path = join(path, sg);  // "a.b/0" as "a.b.0"
    std::string parent = segs.size() > 1 ? path.substr(0, path.rfind('.')) : "";
    const json* pv = find(t.doc, parent);
    std::string out;
    if (kind == "set" || kind == "unset") {
        out = set_value(t, after, path, err);
    } else if (kind == "rename" && pv && pv->is_array()) {  // an element's id (or name)
        const json* el = find(t.doc, path);
        out = set_value(t, after, join(path, el->contains("id") ? "id" : "name"), err);
    } else if (kind == "rename") {
        const Entry* e = entry_at(t, path);
        std::string to = join(parent, o.value("to", ""));
        if (e && !e->nested) out = apply_edits(t, {{e->keyB, e->keyE, key_text(o.value("to", ""))}});
        else if (e) out = write_new(t, after, to);
        else out = replace(t, after, path, to, err);
    } else {
        // append/add/remove: the array they touch; an element of an array of tables is its own block.
        std::string arr = kind == "append" ? path : parent;
        const json* av = find(after, arr);
        bool tables = !inline_holder(t, arr) && own_section(t, join(arr, "0")) && av && is_aot(*av);
        size_t ix = av && !av->empty() ? av->size() - 1 : 0;  // the new element's place
        if (kind == "add" && is_index(segs.back())) ix = std::min<size_t>(std::stoul(segs.back()), ix);
        if (tables && kind == "remove") {
            out = apply_edits(t, remove_text(t, path));
        } else if (tables) {
            const Section* at = own_section(t, join(arr, std::to_string(ix)));
            std::string s = block((*av)[ix], header_of(after, join(arr, std::to_string(ix))), true);
            out = apply_edits(t, {at ? Edit{at->hdrB, at->hdrB, s + "\n"} : insert_at(t, subtree_end(t, arr), s, true)});
        } else if (kind == "remove" && pv && pv->is_object()) {
            out = set_value(t, after, path, err);
        } else {
            out = find(t.doc, arr) ? set_value(t, after, arr, err) : write_new(t, after, arr);
        }
    }
    Text check;
    std::string e2;
    if (!load(out, check, e2) || !same(check.doc, after)) out = write_toml(after);  // never a wrong file
    text = out;
    return true;
}

// ---- schema and new elements --------------------------------------------------------------

// The data file's choices (by path pattern) and the arrays the program reads, each with a sample element.
const json& schema_data() {
    static const json d = [] {
        std::ifstream f(data_path("toml_schema.json"));
        json j = f ? json::parse(f, nullptr, false) : json::object();
        return j.is_object() ? j : json::object();
    }();
    return d;
}
std::string pattern(const std::string& path) {
    std::string s;
    for (auto& seg : split_path(path)) s += (s.empty() ? "" : ".") + (is_index(seg) ? std::string("*") : seg);
    return s;
}
json choices_for(const std::string& path, const json& current) {
    std::string p = pattern(path);
    if (!schema_data().contains("choices")) return nullptr;
    for (auto& [pat, list] : schema_data()["choices"].items()) {
        if (!(p == pat || (p.size() > pat.size() && p.ends_with("." + pat)))) continue;
        json c = json::array();
        bool have = false;
        for (auto& v : list) {
            c.push_back({{"value", v}, {"label", v}, {"requires", json::array()}});
            have = have || v == current;
        }
        if (current.is_string() && !have) c.push_back({{"value", current}, {"label", current}, {"requires", json::array()}});
        return c;
    }
    return nullptr;
}
bool flat_numbers(const json& v) {
    if (!v.is_array() || v.empty()) return false;
    for (auto& e : v) if (!e.is_number()) return false;
    return true;
}
bool point_list(const json& v) {
    if (!v.is_array() || v.empty()) return false;
    for (auto& e : v) if (!flat_numbers(e)) return false;
    return true;
}
// What the program's table reads: every cell a number (or null), in rows or alone.
bool number_cells(const json& v) {
    auto cell = [](const json& c) { return c.is_number() || c.is_null(); };
    if (!v.is_array()) return false;
    for (auto& e : v)
        if (!cell(e) && !(e.is_array() && std::all_of(e.begin(), e.end(), cell))) return false;
    return true;
}
// A list of names: strings only.
bool names(const json& v) {
    return v.is_array() && !v.empty() && std::all_of(v.begin(), v.end(), [](const json& e) { return e.is_string(); });
}

// The arrays the program reads that the project lacks (under a table it has): path -> sample element
// (a text sample: a list of names).
std::vector<std::pair<std::string, json>> missing_arrays(const json& doc) {
    std::vector<std::pair<std::string, json>> outv;
    std::function<void(const json&, const std::string&, const std::vector<std::string>&, size_t, const json&)> go =
        [&](const json& cur, const std::string& p, const std::vector<std::string>& segs, size_t i, const json& sample) {
            if (i + 1 == segs.size()) {
                if (cur.is_object() && !cur.contains(segs[i])) outv.emplace_back(join(p, segs[i]), sample);
                return;
            }
            if (segs[i] == "*") {
                if (cur.is_array()) for (size_t k = 0; k < cur.size(); ++k) go(cur[k], join(p, std::to_string(k)), segs, i + 1, sample);
            } else if (cur.is_object() && cur.contains(segs[i])) {
                go(cur[segs[i]], join(p, segs[i]), segs, i + 1, sample);
            }
        };
    if (schema_data().contains("arrays"))
        for (auto& [pat, sample] : schema_data()["arrays"].items()) go(doc, "", split_path(pat), 0, sample);
    return outv;
}

// The fields of a new element like `el` (keys of sub-tables dotted), in the kinds the dialogs read;
// a field is a count (integer) where the array's sample in the schema holds an integer.
void element_fields(const json& el, const std::string& arrayPath, const std::string& prefix, json& fields) {
    const json sample = schema_data().value("arrays", json::object()).value(pattern(arrayPath), json::object());
    for (auto& [k, v] : el.items()) {
        std::string key = join(prefix, k);
        if (v.is_object()) { element_fields(v, arrayPath, key, fields); continue; }
        if (v.is_array() && !flat_numbers(v) && !point_list(v)) continue;  // no dialog writes it (tables, names)
        json ch = v.is_string() ? choices_for(arrayPath + ".0." + key, json()) : json();
        std::string kind = v.is_number() ? "number" : v.is_boolean() ? "bool" : !ch.is_null() ? "choice"
                         : flat_numbers(v) ? (v.size() == 2 ? "point" : "numbers") : point_list(v) ? "points" : "text";
        const json* s = find(sample, key);
        fields.push_back({{"key", key}, {"kind", kind}, {"integer", s && s->is_number_integer()},
                          {"choices", ch.is_null() ? json::array() : ch}});
    }
}

}  // namespace

// ---- TOML <-> JSON --------------------------------------------------------------------------
bool parse_toml(const std::string& text, json& j, std::string& err) {
    Text t;
    if (!load(text, t, err)) return false;
    j = std::move(t.doc);
    return true;
}

std::string write_toml(const json& j) { return body(drop_nulls(j.is_object() ? j : json::object()), {}); }

// ---- paths "a.b.0.c" (also "a.b/0") -------------------------------------------------------
std::vector<std::string> split_path(const std::string& p) {
    std::vector<std::string> segs;
    std::string cur;
    for (char c : p) {
        if (c == '.' || c == '/') { if (!cur.empty()) segs.push_back(cur); cur.clear(); }
        else cur += c;
    }
    if (!cur.empty()) segs.push_back(cur);
    return segs;
}
bool is_index(const std::string& s) { return !s.empty() && s.find_first_not_of("0123456789") == std::string::npos; }

json* walk(json& root, const std::vector<std::string>& segs, size_t n, bool create) {
    json* cur = &root;
    for (size_t i = 0; i < n; ++i) {
        const auto& s = segs[i];
        if (cur->is_array() && is_index(s)) {
            size_t ix = std::stoul(s);
            if (ix >= cur->size()) return nullptr;
            cur = &(*cur)[ix];
        } else if (cur->is_object()) {
            if (!cur->contains(s)) {
                if (!create) return nullptr;
                (*cur)[s] = json::object();
            }
            cur = &(*cur)[s];
        } else {
            return nullptr;
        }
    }
    return cur;
}
const json* find(const json& root, const std::string& path) {
    auto segs = split_path(path);
    return walk(const_cast<json&>(root), segs, segs.size(), false);
}

// A new element whose dotted keys (the new-element fields of its sub-tables) become those sub-tables.
json nest(const json& v) {
    if (!v.is_object()) return v;
    json o = json::object();
    for (auto& [k, x] : v.items()) {
        auto segs = split_path(k);
        json* at = segs.empty() ? nullptr : walk(o, segs, segs.size(), true);
        json n = nest(x);
        if (at && at->is_object() && n.is_object()) at->update(n);
        else (at ? *at : o[k]) = n;
    }
    return o;
}

std::string apply_op(json& doc, const json& op) {
    std::string kind = op.value("op", "");
    std::string path = op.value("path", "");
    auto segs = split_path(path);
    if (segs.empty()) return "op '" + kind + "' needs a path";
    json* parent = walk(doc, segs, segs.size() - 1, kind == "set" || kind == "append" || kind == "add");
    const std::string& last = segs.back();
    if (kind == "set") {
        if (!parent) return "path not found: " + path;
        if (parent->is_array() && is_index(last) && std::stoul(last) < parent->size()) (*parent)[std::stoul(last)] = op.value("value", json());
        else if (parent->is_object()) (*parent)[last] = op.value("value", json());
        else return "path not found: " + path;
    } else if (kind == "unset") {
        if (parent && parent->is_object()) parent->erase(last);
    } else if (kind == "append") {
        json* arr = walk(doc, segs, segs.size(), true);
        if (!arr) return "path not found: " + path;
        if (arr->is_object() && arr->empty()) *arr = json::array();
        if (!arr->is_array()) return "not an array: " + path;
        arr->push_back(nest(op.value("value", json::object())));
    } else if (kind == "add") {
        if (!parent || !is_index(last)) return "path not found: " + path;
        if (parent->is_object() && parent->empty()) *parent = json::array();
        if (!parent->is_array()) return "not an array: " + path;
        size_t ix = std::min<size_t>(std::stoul(last), parent->size());
        parent->insert(parent->begin() + static_cast<long>(ix), nest(op.value("value", json::object())));
    } else if (kind == "remove") {
        if (!parent) return "path not found: " + path;
        if (parent->is_array() && is_index(last) && std::stoul(last) < parent->size()) parent->erase(std::stoul(last));
        else if (parent->is_object() && parent->contains(last)) parent->erase(last);
        else return "path not found: " + path;
    } else if (kind == "rename") {
        std::string to = op.value("to", "");
        if (to.empty()) return "rename needs 'to'";
        json* target = walk(doc, segs, segs.size(), false);
        if (!target || !parent) return "path not found: " + path;
        if (target->is_object() && parent->is_array()) {
            std::string key = target->contains("id") ? "id" : "name";
            for (auto& sib : *parent)
                if (sib.is_object() && sib.value(key, json()) == json(to)) return "duplicate " + key + ": " + to;
            (*target)[key] = to;
        } else if (parent->is_object()) {
            if (parent->contains(to)) return "duplicate key: " + to;
            (*parent)[to] = *target;
            parent->erase(last);
        } else {
            return "cannot rename " + path;
        }
    } else {
        return "operation '" + kind + "' is not supported by this core";
    }
    return "";
}

bool edit_toml_text(const std::string& text, const json& ops, const std::string& baseDir, std::string& result,
                    std::string& err, std::string& code, std::string& path) {
    std::string cur = text;
    json doc;
    if (!parse_toml(text, doc, err)) { code = "toml_parse"; return false; }
    for (auto& op : ops) {
        json plain = json::array({op});
        if (op.value("op", "") == "shapefile_to_explicit") {
            if (!parse_toml(cur, doc, err)) { code = "toml_parse"; return false; }
            plain = shapefile_to_explicit_ops(doc, op.value("path", ""), baseDir, err);
            if (!err.empty()) { code = "edit_failed"; path = op.value("path", ""); return false; }
        }
        for (auto& p : plain) {
            bool ok;
            try { ok = edit_one(cur, p, err); }
            catch (const std::exception& e) { ok = false; err = e.what(); }
            if (!ok) { code = "edit_failed"; path = op.value("path", ""); return false; }
        }
    }
    result = cur;
    return true;
}

// ---- hy_param_schema, hy_new_element --------------------------------------------------------
char* param_schema_answer(const std::string& toml, const std::string& extraJson) {
    json doc;
    std::string err;
    if (!parse_toml(toml, doc, err)) return fail(err, "toml_parse");
    json list = json::array();
    std::set<std::string> have;
    auto add = [&](const std::string& p, const std::string& kind, const json& v, bool integer) {
        json leaf = {{"path", p}, {"kind", kind}, {"in_file", true}, {"integer", integer}, {"value", v}, {"choices", json::array()}};
        have.insert(p);
        list.push_back(leaf);
        return &list.back();
    };
    std::function<void(const json&, const std::string&)> walkj = [&](const json& j, const std::string& p) {
        if (j.is_object()) { for (auto& [k, v] : j.items()) walkj(v, join(p, k)); return; }
        if (is_aot(j)) {
            (*add(p, "list", j.size(), true))["element"] = "table";
            for (size_t i = 0; i < j.size(); ++i) walkj(j[i], p + "." + std::to_string(i));
            return;
        }
        if (j.is_number()) add(p, "number", j, j.is_number_integer());
        else if (j.is_boolean()) add(p, "bool", j, false);
        else if (flat_numbers(j) && j.size() <= 3 && j.size() >= 2)  // a point [x, z]: one number leaf per axis
            for (size_t i = 0; i < j.size(); ++i) add(p + "." + std::to_string(i), "number", j[i], false);
        else if (number_cells(j)) (*add(p, "table", j, false))["columns"] = !j.empty() && j[0].is_array() ? j[0].size() : 1;
        else if (names(j)) (*add(p, "line", j, false))["element"] = "names";
        else if (!j.empty() && std::all_of(j.begin(), j.end(), point_list)) {  // a list of polygons: a table each
            (*add(p, "list", j.size(), true))["element"] = "points";
            for (size_t i = 0; i < j.size(); ++i) (*add(p + "." + std::to_string(i), "table", j[i], false))["columns"] = j[i][0].size();
        } else if (j.is_array()) return;  // no leaf reads it: it stays in the file as it is
        else if (json ch = choices_for(p, j); !ch.is_null()) (*add(p, "choice", j, false))["choices"] = ch;
        else add(p, j.is_string() && j.get<std::string>().find('\n') != std::string::npos ? "text" : "line", j, false);
    };
    walkj(doc, "");
    for (auto& [p, sample] : missing_arrays(doc))
        if (!have.count(p) && sample.is_string()) {  // a list of names the element lacks
            json& leaf = *add(p, "line", nullptr, false);
            leaf["in_file"] = false;
            leaf["element"] = "names";
        } else if (!have.count(p)) {
            json& leaf = *add(p, "list", 0, true);
            leaf["in_file"] = false;
            leaf["element"] = "table";
        }
    json extra = json::parse(extraJson.empty() ? "[]" : extraJson, nullptr, false);
    if (extra.is_array())
        for (auto& e : extra)
            if (e.is_string() && !have.count(e.get<std::string>()))
                list.push_back({{"path", e}, {"kind", "number"}, {"in_file", false}, {"integer", false},
                                {"value", nullptr}, {"choices", json::array()}});
    return out({{"ok", true}, {"leaves", list}});
}

char* new_element_answer(const std::string& toml, const std::string& arrayPath) {
    json doc;
    std::string err;
    if (!parse_toml(toml, doc, err)) return fail(err, "toml_parse");
    json fields = json::array();
    const json* arr = find(doc, arrayPath);
    if (arr && is_aot(*arr)) element_fields((*arr)[0], arrayPath, "", fields);
    else
        for (auto& [p, sample] : missing_arrays(doc))
            if (p == arrayPath && sample.is_object()) element_fields(sample, arrayPath, "", fields);
    return out({{"ok", true}, {"fields", fields}, {"note", fields.empty() ? json("no element of this array yet") : json()}});
}

}  // namespace hy
