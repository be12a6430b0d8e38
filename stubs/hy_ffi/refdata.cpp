// Stand-in for the calculation core hy_ffi.dll: reference data, seismic places and site
// coefficients, the site photo table and the benchmark report. It answers
//  - hy_refdata_json(kind): the sample tables data/refdata/KIND.json (horner_stations, rain_p, rm,
//    km) with their rows, source and caveat; stations carry TWD97 TM2 x/y, from which the caller
//    works out distances to the clicked point. A rainfall station is ge15 when it has at least 15
//    years, and qualified when ge15 and its QA flag is clear.
//  - resolve_station_picks (run_envelope, before every area's results): a horner_station pick
//    {id, distribution, return_periods} (or its .near) adds the station's sample rows of that
//    distribution to the section's horner (return_periods, else 2/5/10 for outflow and all for
//    swc.rainfall); annual_rainfall_station gives annual_rainfall_mm from rain_p. Explicit wins.
//  - hy_seismic_places_json / hy_seismic_json (seismic_lookup, which a run also calls for the place
//    of [geotech.liquefaction]) from data/refdata/seismic.json, places, li and faults by their own
//    or English names: the town's table coefficients SsD, S1D, SsM, S1M; near a fault at r km each
//    is scaled by N = 1 + (N0 − 1)·max(0, 1 − r / r_max) (NA for Ss, NV for S1), the largest
//    adopted; site class from Vs30 (≥ 270 first, ≥ 180 second, else third), Fa / Fv interpolated
//    from the code's table, SDS = Fa·SsD, SMS = Fa·SsM, SD1 = Fv·S1D, SM1 = Fv·S1M, T0D = SD1 / SDS;
//    a Taipei basin zone gives SDS, SMS and T0 as listed, SD1 = SDS·T0.
//  - hy_photo_table_json: EXIF GPS position, altitude, image bearing and time through libexif;
//    photos within 5 m and 15° of a group's first photo join it, in time order.
//  - hy_verify_benchmarks_json: every data/benchmarks/*.toml (a project and its [benchmark] table of
//    hand-worked expected values) run through run_envelope and compared within
//    max(abs_tol, rel_tol·|expected|); benchmarks.md in the output folder.
// All tables are sample data of the stand-in, not for design.
// apt: libexif-dev
// link: -lexif
#include "core.h"

#include <libexif/exif-data.h>

#include <algorithm>
#include <cmath>
#include <cstring>
#include <fstream>
#include <limits>
#include <sstream>

namespace hy {

namespace {

json load_table(const std::string& name) {
    std::ifstream f(data_path("refdata/" + name + ".json"));
    if (!f) return json();
    json j = json::parse(f, nullptr, false);
    return j.is_discarded() ? json() : j;
}

double rnd(double v, int digits = 4) {
    double k = std::pow(10.0, digits);
    return std::round(v * k) / k;
}

double dnum(const json& j, const char* key, double def = 0) {
    return j.is_object() && j.contains(key) && j[key].is_number() ? j[key].get<double>() : def;
}

int index_of(const json& list, const std::string& s) {
    if (!list.is_array()) return -1;
    for (size_t i = 0; i < list.size(); ++i)
        if (list[i].is_string() && list[i].get<std::string>() == s) return (int)i;
    return -1;
}

// ---- seismic -------------------------------------------------------------------------------
// Linear interpolation in a table of (x, y) points, flat past its ends.
double interp(const std::vector<std::pair<double, double>>& t, double x) {
    if (x <= t.front().first) return t.front().second;
    for (size_t i = 1; i < t.size(); ++i)
        if (x <= t[i].first)
            return t[i - 1].second + (t[i].second - t[i - 1].second) * (x - t[i - 1].first) / (t[i].first - t[i - 1].first);
    return t.back().second;
}

// Fa by Ss (0.5 … 0.9) and Fv by S1 (0.30 … 0.50) for site classes 1–3.
double fa(int cls, double ss) {
    static const std::vector<std::pair<double, double>> t[3] = {
        {{0.5, 1.0}, {0.9, 1.0}},
        {{0.5, 1.1}, {0.6, 1.1}, {0.7, 1.0}, {0.9, 1.0}},
        {{0.5, 1.2}, {0.6, 1.2}, {0.7, 1.1}, {0.8, 1.0}, {0.9, 1.0}}};
    return interp(t[cls - 1], ss);
}
double fv(int cls, double s1) {
    static const std::vector<std::pair<double, double>> t[3] = {
        {{0.30, 1.0}, {0.50, 1.0}},
        {{0.30, 1.5}, {0.35, 1.4}, {0.40, 1.3}, {0.45, 1.2}, {0.50, 1.1}},
        {{0.30, 1.8}, {0.35, 1.7}, {0.40, 1.6}, {0.45, 1.5}, {0.50, 1.4}}};
    return interp(t[cls - 1], s1);
}

json coefs(double ssd, double s1d, double ssm, double s1m) {
    return {{"ss_d", rnd(ssd)}, {"s1_d", rnd(s1d)}, {"ss_m", rnd(ssm)}, {"s1_m", rnd(s1m)}};
}

// A place by its own or its English name.
const json* named(const json& list, const std::string& name) {
    if (list.is_array())
        for (auto& e : list)
            if (e.value("name", "") == name || e.value("name_en", "") == name) return &e;
    return nullptr;
}

// ---- photos --------------------------------------------------------------------------------
struct Photo {
    size_t row;
    std::string time;
    double lat, lon, bearing;
};

json rational_deg(ExifData* ed, ExifEntry* e) {
    if (!e || e->format != EXIF_FORMAT_RATIONAL || e->components < 1) return nullptr;
    ExifByteOrder bo = exif_data_get_byte_order(ed);
    double v = 0, scale = 1;
    for (unsigned i = 0; i < std::min<unsigned long>(e->components, 3); ++i, scale *= 60) {
        ExifRational r = exif_get_rational(e->data + 8 * i, bo);
        if (r.denominator == 0) return nullptr;
        v += (double)r.numerator / r.denominator / scale;
    }
    return v;
}

std::string ascii(ExifEntry* e) {
    if (!e || e->format != EXIF_FORMAT_ASCII || !e->data) return "";
    return std::string((const char*)e->data, strnlen((const char*)e->data, e->size));
}

double metres_apart(const Photo& a, const Photo& b) {
    constexpr double R = 6371000, d2r = 3.14159265358979323846 / 180;
    double dx = (b.lon - a.lon) * d2r * R * std::cos((a.lat + b.lat) / 2 * d2r), dy = (b.lat - a.lat) * d2r * R;
    return std::hypot(dx, dy);
}

std::string num_text(const json& v, int digits) {
    if (!v.is_number()) return "—";
    std::ostringstream os;
    os.setf(std::ios::fixed);
    os.precision(digits);
    os << v.get<double>();
    return os.str();
}

// ---- benchmarks ----------------------------------------------------------------------------
json run_case(const fs::path& file, double& relTol, double& absTol, json& bench) {
    json doc;
    std::string err;
    if (!parse_toml(read_file(file), doc, err)) throw std::runtime_error(err);
    bench = doc.contains("benchmark") ? doc["benchmark"] : json::object();
    doc.erase("benchmark");
    relTol = dnum(bench, "rel_tol", 0.001);
    absTol = dnum(bench, "abs_tol", 0.001);
    g_base_dir = file.parent_path().string();
    json env = run_envelope(write_toml(doc), "", "", nullptr);
    if (!env.value("ok", false)) throw std::runtime_error(env.value("error", "run failed"));
    return env;
}

}  // namespace

json resolve_station_picks(const json& doc) {
    json res = doc;
    json horner = load_table("horner_stations"), rain = load_table("rain_p");
    for (const std::string prefix : {"outflow", "swc.rainfall"}) {
        auto segs = split_path(prefix);
        json* sec = walk(res, segs, segs.size(), false);
        if (!sec || !sec->is_object() || !sec->contains("horner_station") || !(*sec)["horner_station"].is_object()) continue;
        json pick = (*sec)["horner_station"];
        if (pick.contains("near") && pick["near"].is_object()) pick = pick["near"];
        json coefs;
        for (auto& x : horner.value("rows", json::array()))
            if (x["station"].value("id", "") == pick.value("id", ""))
                coefs = x.value("horner", json::object()).value(pick.value("distribution", ""), json::array());
        if (!coefs.is_array()) continue;
        std::vector<double> want;
        for (auto& t : pick.value("return_periods", json::array())) if (t.is_number()) want.push_back(t.get<double>());
        if (want.empty() && prefix == "outflow") want = {2, 5, 10};
        json rows = sec->contains("horner") && (*sec)["horner"].is_array() ? (*sec)["horner"] : json::array();
        std::vector<double> have;
        for (auto& h : rows) have.push_back(dnum(h, "return_period", -1));
        for (auto& r : coefs) {
            double t = r[0].get<double>();
            if ((want.empty() || std::count(want.begin(), want.end(), t)) && !std::count(have.begin(), have.end(), t))
                rows.push_back({{"return_period", r[0]}, {"a", r[1]}, {"b", r[2]}, {"c", r[3]}});
        }
        (*sec)["horner"] = rows;
    }
    json* sr = walk(res, {"swc", "rainfall"}, 2, false);
    if (sr && sr->is_object() && !sr->contains("annual_rainfall_mm") && sr->contains("annual_rainfall_station"))
        for (auto& x : rain.value("rows", json::array()))
            if (x["station"].value("id", "") == (*sr)["annual_rainfall_station"]) (*sr)["annual_rainfall_mm"] = x["station"]["p_mm"];
    return res;
}

char* refdata_answer(const std::string& kind) {
    static const std::vector<std::string> kinds = {"horner_stations", "rain_p", "rm", "km"};
    if (std::find(kinds.begin(), kinds.end(), kind) == kinds.end()) return fail("no reference data '" + kind + "'");
    json t = load_table(kind);
    if (!t.is_object()) return fail("reference table missing: " + data_path("refdata/" + kind + ".json").string());
    if (kind == "rain_p")
        for (auto& x : t["rows"]) {
            const json& st = x["station"];
            bool hasYears = st.contains("n_years") && st["n_years"].is_number();
            bool ge15 = hasYears && st["n_years"].get<double>() >= 15;
            if (hasYears) x["ge15"] = ge15;
            else x["ge15"] = nullptr;
            x["qualified"] = ge15 && x.value("qa", "").empty();
        }
    json res = {{"ok", true}, {"kind", kind}};
    for (auto& [k, v] : t.items()) res[k] = v;
    return out(res);
}

char* seismic_places_answer() {
    json t = load_table("seismic");
    if (!t.is_object()) return fail("seismic table missing");
    return out({{"ok", true}, {"source", t.value("source", "")}, {"places", t["places"]}});
}

char* seismic_answer(const std::string& county, const std::string& township, const std::string& li, double vs30,
                     const std::string& faultsJson) {
    json given = json::parse(faultsJson.empty() ? "[]" : faultsJson, nullptr, false);
    if (!given.is_array()) return fail("fault distances must be a JSON array");
    return out(seismic_lookup(county, township, li, vs30, given));
}

json seismic_lookup(const std::string& county, const std::string& township, const std::string& li, double vs30,
                    const json& given) {
    auto fail = [](const std::string& msg) { return json{{"ok", false}, {"error", msg}}; };
    json t = load_table("seismic");
    if (!t.is_object()) return fail("seismic table missing");
    const json* c = named(t["places"], county);
    if (!c) return fail("找不到縣市：" + county);
    const json* tw = named((*c)["towns"], township);
    if (!tw) return fail("找不到鄉鎮市區：" + county + township);
    const json& town = *tw;
    bool taipei = c->value("taipei", false);

    json site = {{"county", (*c)["name"]}, {"county_en", c->value("name_en", county)},
                 {"township", town["name"]}, {"township_en", town.value("name_en", township)}};
    std::string basin = town.value("basin", "");
    if (!li.empty()) {
        int i = index_of(town.value("li", json::array()), li);
        if (i < 0) i = index_of(town.value("li_en", json::array()), li);
        if (i < 0) return fail("找不到里：" + township + li);
        site["li"] = town["li"][i];
        const json& en = town.value("li_en", json::array());
        if (i < (int)en.size()) site["li_en"] = en[i];
        const json& lb = town.value("li_basin", json::array());
        basin = i < (int)lb.size() ? lb[i].get<std::string>() : "";
    } else if (taipei && town.value("li_required", false)) {
        return fail("臺北盆地周緣之" + township + "須指定里");
    }
    site["zone"] = basin.empty() ? town.value("zone", "") : basin;
    site["table"] = town.value("table", "");
    site["pdf_page"] = town.value("pdf_page", 0);
    site["basin"] = basin.empty() ? json(nullptr) : json(basin);

    double ssd = dnum(town, "ss_d"), s1d = dnum(town, "s1_d"), ssm = dnum(town, "ss_m"), s1m = dnum(town, "s1_m");
    site["table_coefs"] = coefs(ssd, s1d, ssm, s1m);

    // Near-fault values for each fault distance given (by the fault's own or English name); the
    // largest of each coefficient is adopted.
    json nfv = json::array(), missing = json::array(), missingEn = json::array();
    double a[4] = {ssd, s1d, ssm, s1m};
    const json& faults = town.value("faults", json::array());
    const json& faultsEn = town.value("faults_en", json::array());
    for (size_t k = 0; k < faults.size(); ++k) {
        std::string f = faults[k];
        const json* g = nullptr;
        for (auto& e : given)
            if (e.is_object() && (e.value("fault", "") == f || (k < faultsEn.size() && e.value("fault", "") == faultsEn[k]))) g = &e;
        if (!g) {
            missing.push_back(f);
            missingEn.push_back(k < faultsEn.size() ? faultsEn[k] : json(f));
            continue;
        }
        const json& fd = t["faults"].value(f, json::object());
        double r = dnum(*g, "r_km"), w = std::max(0.0, 1 - r / dnum(fd, "r_max_km", 10));
        double na = 1 + (dnum(fd, "na", 1) - 1) * w, nv = 1 + (dnum(fd, "nv", 1) - 1) * w;
        double v[4] = {ssd * na, s1d * nv, ssm * na, s1m * nv};
        for (int i = 0; i < 4; ++i) a[i] = std::max(a[i], v[i]);
        nfv.push_back({{"fault", f}, {"fault_en", fd.value("name_en", f)}, {"r_km", r}, {"na", rnd(na)}, {"nv", rnd(nv)},
                       {"coefs", coefs(v[0], v[1], v[2], v[3])}});
    }
    site["near_fault_values"] = nfv;
    site["coefs"] = coefs(a[0], a[1], a[2], a[3]);
    site["missing_distance"] = missing;
    site["missing_distance_en"] = missingEn;
    site["notes"] = json::array({t.value("note", "")});

    json res = {{"ok", true}, {"site", site}, {"need_vs30", false}};
    if (!basin.empty()) {
        const json& b = t["basins"].value(basin, json::object());
        double sds = dnum(b, "sds"), sms = dnum(b, "sms"), t0 = dnum(b, "t0");
        res["site_class_label"] = "臺北盆地（" + basin + "）";
        res["site_class_label_en"] = "Taipei basin (" + basin + ")";
        res["spectrum"] = {{"sds", rnd(sds)}, {"sms", rnd(sms)}, {"sd1", rnd(sds * t0)}, {"sm1", rnd(sms * t0)}, {"t0d", rnd(t0)},
                           {"basis", "臺北盆地微分區" + basin + "：SDS、SMS、T0D 依表列，SD1 = SDS·T0D（樣本資料）"},
                           {"basis_en", "Taipei basin zone " + basin + ": SDS, SMS, T0D as listed, SD1 = SDS·T0D (sample data)"}};
    } else if (std::isnan(vs30) || vs30 <= 0) {
        res["need_vs30"] = true;
    } else {
        int cls = vs30 >= 270 ? 1 : vs30 >= 180 ? 2 : 3;
        static const char* zh[] = {"第一類地盤（堅實）", "第二類地盤（普通）", "第三類地盤（軟弱）"};
        static const char* en[] = {"Site class 1 (firm)", "Site class 2 (normal)", "Site class 3 (soft)"};
        double fad = fa(cls, a[0]), fam = fa(cls, a[2]), fvd = fv(cls, a[1]), fvm = fv(cls, a[3]);
        double sds = fad * a[0], sd1 = fvd * a[1];
        res["site_class_label"] = zh[cls - 1];
        res["site_class_label_en"] = en[cls - 1];
        res["spectrum"] = {{"fa_d", rnd(fad)}, {"fa_m", rnd(fam)}, {"fv_d", rnd(fvd)}, {"fv_m", rnd(fvm)},
                           {"sds", rnd(sds)}, {"sms", rnd(fam * a[2])}, {"sd1", rnd(sd1)}, {"sm1", rnd(fvm * a[3])},
                           {"t0d", rnd(sds > 0 ? sd1 / sds : 0)},
                           {"basis", "SDS = Fa·SsD、SMS = Fa·SsM、SD1 = Fv·S1D、SM1 = Fv·S1M、T0D = SD1/SDS（樣本資料）"},
                           {"basis_en", "SDS = Fa·SsD, SMS = Fa·SsM, SD1 = Fv·S1D, SM1 = Fv·S1M, T0D = SD1/SDS (sample data)"}};
    }
    return res;
}

char* photo_table_answer(const std::string& pathsJson) {
    json paths = json::parse(pathsJson, nullptr, false);
    if (paths.is_discarded() || !paths.is_array()) return fail("paths must be a JSON array");
    json rows = json::array(), skipped = json::array();
    std::vector<Photo> located;
    std::ostringstream md;
    md << "| 編號 | 檔名 | 拍攝時間 | 緯度 (°) | 經度 (°) | 高程 (m) | 方位角 (°) |\n|---|---|---|---|---|---|---|\n";
    for (auto& p : paths) {
        std::string f = p.is_string() ? p.get<std::string>() : "";
        if (!std::ifstream(f)) { skipped.push_back({{"file", f}, {"error", "無法開啟檔案"}}); continue; }
        ExifData* ed = exif_data_new_from_file(f.c_str());
        if (!ed) { skipped.push_back({{"file", f}, {"error", "無 EXIF 資料"}}); continue; }
        ExifContent* gps = ed->ifd[EXIF_IFD_GPS];
        auto tag = [&](int t) { return exif_content_get_entry(gps, (ExifTag)t); };
        json lat = rational_deg(ed, tag(EXIF_TAG_GPS_LATITUDE)), lon = rational_deg(ed, tag(EXIF_TAG_GPS_LONGITUDE));
        if (lat.is_number() && ascii(tag(EXIF_TAG_GPS_LATITUDE_REF)) == "S") lat = -lat.get<double>();
        if (lon.is_number() && ascii(tag(EXIF_TAG_GPS_LONGITUDE_REF)) == "W") lon = -lon.get<double>();
        json alt = rational_deg(ed, tag(EXIF_TAG_GPS_ALTITUDE));
        if (ExifEntry* ar = tag(EXIF_TAG_GPS_ALTITUDE_REF); alt.is_number() && ar && ar->size > 0 && ar->data[0] == 1) alt = -alt.get<double>();
        json bearing = rational_deg(ed, tag(EXIF_TAG_GPS_IMG_DIRECTION));
        std::string bref = ascii(tag(EXIF_TAG_GPS_IMG_DIRECTION_REF));
        std::string time = ascii(exif_content_get_entry(ed->ifd[EXIF_IFD_EXIF], EXIF_TAG_DATE_TIME_ORIGINAL));
        if (time.empty()) time = ascii(exif_content_get_entry(ed->ifd[EXIF_IFD_0], EXIF_TAG_DATE_TIME));
        exif_data_unref(ed);
        if (time.size() >= 19) { time[4] = '-'; time[7] = '-'; time[10] = 'T'; }  // "YYYY:MM:DD HH:MM:SS"
        json g = {{"lat_deg", lat}, {"lon_deg", lon}, {"alt_m", alt}, {"bearing_deg", bearing},
                  {"bearing_ref", bref.empty() ? json(nullptr) : json(bref)}};
        size_t row = rows.size();
        rows.push_back({{"file", f}, {"name", fs::path(f).filename().string()}, {"time", time.empty() ? json(nullptr) : json(time)}, {"gps", g}});
        if (lat.is_number() && lon.is_number())
            located.push_back({row, time, lat.get<double>(), lon.get<double>(),
                               bearing.is_number() ? bearing.get<double>() : std::numeric_limits<double>::quiet_NaN()});
        md << "| " << row + 1 << " | " << fs::path(f).filename().string() << " | " << (time.empty() ? "—" : time) << " | "
           << num_text(lat, 6) << " | " << num_text(lon, 6) << " | " << num_text(alt, 1) << " | " << num_text(bearing, 1) << " |\n";
    }
    // In time order (untimed last), each located photo joins the first group whose first photo is
    // within 5 m and, where both have a bearing, 15°; groups of two or more are listed.
    std::stable_sort(located.begin(), located.end(), [](const Photo& a, const Photo& b) {
        return !a.time.empty() && (b.time.empty() || a.time < b.time);
    });
    std::vector<std::vector<const Photo*>> groups;
    for (auto& ph : located) {
        bool placed = false;
        for (auto& g : groups) {
            double db = std::fabs(std::fmod(ph.bearing - g[0]->bearing + 540.0, 360.0) - 180.0);
            if (metres_apart(*g[0], ph) <= 5 && (std::isnan(db) || db <= 15)) { g.push_back(&ph); placed = true; break; }
        }
        if (!placed) groups.push_back({&ph});
    }
    json gj = json::array();
    for (auto& g : groups)
        if (g.size() > 1) {
            json ix = json::array();
            for (auto* ph : g) ix.push_back(ph->row);
            gj.push_back(ix);
        }
    return out({{"ok", true}, {"markdown", md.str()}, {"rows", rows}, {"groups", gj}, {"skipped", skipped}});
}

char* verify_benchmarks_answer(const std::string& outDir, bool includeSlow) {
    std::vector<fs::path> files;
    std::error_code ec;
    for (auto& e : fs::directory_iterator(data_path("benchmarks"), ec))
        if (e.path().extension() == ".toml") files.push_back(e.path());
    std::sort(files.begin(), files.end());
    json rows = json::array();
    int passed = 0, failed = 0, errors = 0;
    std::ostringstream md;
    md << "# 基準案例驗證報告 / Benchmark verification\n\n"
       << "Each case is a small project run through this core; its expected values were worked out by hand "
       << "from the formulas the run uses. A value passes when |actual − expected| ≤ max(abs_tol, rel_tol·|expected|).\n\n";
    std::string base = g_base_dir;
    for (auto& f : files) {
        double relTol = 0.001, absTol = 0.001;
        json bench = json::object(), row = {{"case", f.stem().string()}, {"file", f.filename().string()}};
        try {
            json env = run_case(f, relTol, absTol, bench);
            row["name"] = bench.value("name", f.stem().string());
            if (bench.value("slow", false) && !includeSlow) continue;
            json values = json::array();
            bool ok = true;
            for (auto& x : bench.value("expect", json::array())) {
                std::string path = x.value("path", "");
                double expected = dnum(x, "value");
                const json* a = find(env["results"], path);
                double tol = std::max(absTol, relTol * std::fabs(expected));
                bool pass = a && a->is_number() && std::fabs(a->get<double>() - expected) <= tol;
                ok = ok && pass;
                values.push_back({{"label", x.value("label", path)}, {"path", path}, {"expected", expected},
                                  {"actual", a && a->is_number() ? *a : json(nullptr)}, {"tolerance", tol}, {"pass", pass}});
            }
            row["status"] = ok ? "passed" : "failed";
            row["passed"] = ok;
            row["values"] = values;
            (ok ? passed : failed)++;
        } catch (const std::exception& e) {
            row["name"] = bench.value("name", f.stem().string());
            row["status"] = "error";
            row["passed"] = false;
            row["error"] = e.what();
            errors++;
        }
        md << "## " << row["name"].get<std::string>() << " — " << row["status"].get<std::string>() << "\n\n"
           << "Case file: `" << f.filename().string() << "`; rel_tol " << relTol << ", abs_tol " << absTol << ".\n\n";
        for (auto& h : bench.value("hand_calculation", json::array())) md << "    " << scalar_text(h) << "\n";
        if (row.contains("error")) md << "\nError: " << row["error"].get<std::string>() << "\n";
        if (row.contains("values")) {
            md << "\n| Value | Path | Expected | Actual | Tolerance | Pass |\n|---|---|---|---|---|---|\n";
            for (auto& v : row["values"])
                md << "| " << v["label"].get<std::string>() << " | `" << v["path"].get<std::string>() << "` | " << num_text(v["expected"], 4)
                   << " | " << num_text(v["actual"], 4) << " | " << num_text(v["tolerance"], 4) << " | " << (v["pass"].get<bool>() ? "OK" : "NG") << " |\n";
        }
        md << "\n";
        rows.push_back(row);
    }
    g_base_dir = base;
    int total = (int)rows.size();
    md << "Total " << total << ": " << passed << " passed, " << failed << " failed, " << errors << " errors.\n";
    try {
        fs::create_directories(outDir);
        std::ofstream(fs::path(outDir) / "benchmarks.md") << md.str();
    } catch (const std::exception& e) { return fail(e.what()); }
    return out({{"ok", true}, {"all_passed", total > 0 && passed == total},
                {"summary", {{"total", total}, {"passed", passed}, {"failed", failed}, {"errors", errors}}},
                {"rows", rows}, {"report", (fs::path(outDir) / "benchmarks.md").string()}});
}

}  // namespace hy
