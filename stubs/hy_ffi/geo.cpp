// Stand-in for the calculation core hy_ffi.dll: coordinate systems, shapefiles, GeoTIFF
// georeferencing and IFC import. CRS catalog, info, suggestions, transforms and the project CRS
// hand on to PROJ (its EPSG database gives names, units, datums and areas of use); shapefiles are
// read with shapelib and reprojected with PROJ; GeoTIFF tags are read with libgeotiff; IFC models
// are read and meshed with IFC++ (Debian's libifcplusplus-dev, its carve geometry needs boost's
// headers). shapefile_to_explicit turns the shapefiles, CSV point files and rules file named in a
// project into explicit values; a run reads each shapefile source by the same ops in memory
// (read_shapefile_sources).
// apt: libproj-dev proj-data libshp-dev libgeotiff-dev libtiff-dev libifcplusplus-dev libboost-dev
// link: -lproj -lshp -lgeotiff -ltiff -lIfcPlusPlus -lcarve
// cflags: -I/usr/include/geotiff -I/usr/include/ifcpp
#include "core.h"

#include <ifcpp/IFC4/include/IfcLabel.h>
#include <ifcpp/IFC4/include/IfcRoot.h>
#include <ifcpp/geometry/Carve/GeometryConverter.h>
#include <ifcpp/model/BuildingModel.h>
#include <ifcpp/reader/ReaderSTEP.h>

#include <geo_normalize.h>
#include <geotiff.h>
#include <geovalues.h>
#include <iconv.h>
#include <proj.h>
#include <shapefil.h>
#include <xtiffio.h>

#include <algorithm>
#include <array>
#include <cmath>
#include <cstring>
#include <fstream>
#include <map>
#include <memory>
#include <set>
#include <sstream>
#include <tuple>

namespace hy {
namespace {

const char* kUtmAutoLabel = "WGS 84 / UTM (自動選帶)";
const char* kJpAutoLabel = "JGD2011 / Japan Plane Rectangular CS（依工址自動選系）";

std::string upper(std::string s) {
    for (auto& c : s) c = static_cast<char>(std::toupper(static_cast<unsigned char>(c)));
    return s;
}
std::string trim(const std::string& s) {
    auto a = s.find_first_not_of(" \t\r\n"), b = s.find_last_not_of(" \t\r\n");
    return a == std::string::npos ? "" : s.substr(a, b - a + 1);
}
std::string num(double v, int prec) {
    std::ostringstream os;
    os.precision(prec);
    os << std::fixed << v;
    auto s = os.str();
    if (s.find('.') != std::string::npos) {
        while (s.back() == '0') s.pop_back();
        if (s.back() == '.') s.pop_back();
    }
    return s;
}
double round3(double v) { return std::round(v * 1000.0) / 1000.0; }

// ---- PROJ ----------------------------------------------------------------------------------
PJ_CONTEXT* ctx() {
    thread_local std::unique_ptr<PJ_CONTEXT, void (*)(PJ_CONTEXT*)> c(proj_context_create(),
                                                                      [](PJ_CONTEXT* p) { proj_context_destroy(p); });
    return c.get();
}
using PjPtr = std::shared_ptr<PJ>;
PjPtr wrap(PJ* p) { return PjPtr(p, [](PJ* q) { if (q) proj_destroy(q); }); }

// A CRS as the map uses it: lon/lat <-> its coordinates in metres (easting first).
struct Crs {
    std::string code;
    PjPtr crs, op;
    bool projected = false;
    double unit_m = 1.0;
    std::string unit = "m";
};

// "EPSG:3826", "3826", "LOCAL_TM:lat,lon[,e,n]" or anything PROJ reads (WKT, PROJ strings).
std::string definition(const std::string& code) {
    auto u = upper(trim(code));
    if (!u.empty() && std::all_of(u.begin(), u.end(), ::isdigit)) return "EPSG:" + u;
    if (u.rfind("LOCAL_TM:", 0) == 0) {
        double v[4] = {0, 0, 0, 0};
        std::stringstream ss(u.substr(9));
        std::string part;
        for (int i = 0; i < 4 && std::getline(ss, part, ','); i++) v[i] = std::atof(part.c_str());
        return "+proj=tmerc +lat_0=" + num(v[0], 8) + " +lon_0=" + num(v[1], 8) + " +k=1 +x_0=" + num(v[2], 3) +
               " +y_0=" + num(v[3], 3) + " +ellps=GRS80 +units=m +no_defs +type=crs";
    }
    // Otherwise only what names itself as a definition: "AUTH:code", WKT or a PROJ string
    // (a bare word would be looked up by name and match something else).
    auto t = trim(code);
    return t.find(':') != std::string::npos || t.find('[') != std::string::npos || t.rfind('+', 0) == 0 ? t : "";
}

std::shared_ptr<Crs> make_crs(PjPtr crs, const std::string& code) {
    auto c = std::make_shared<Crs>();
    c->code = code;
    c->crs = crs;
    auto type = proj_get_type(crs.get());
    if (type == PJ_TYPE_BOUND_CRS) c->crs = crs = wrap(proj_get_source_crs(ctx(), crs.get()));
    type = proj_get_type(crs.get());
    c->projected = type == PJ_TYPE_PROJECTED_CRS;
    if (auto cs = wrap(proj_crs_get_coordinate_system(ctx(), crs.get()))) {
        const char* uname = nullptr;
        double f = 1.0;
        if (proj_cs_get_axis_info(ctx(), cs.get(), 0, nullptr, nullptr, nullptr, &f, &uname, nullptr, nullptr)) {
            std::string n = uname ? uname : "";
            c->unit = n == "metre" ? "m" : n == "US survey foot" ? "ftUS" : n == "foot" ? "ft" : n;
            c->unit_m = c->projected ? f : 0.0;
        }
    }
    auto wgs = wrap(proj_create(ctx(), "EPSG:4326"));
    auto op = wrap(proj_create_crs_to_crs_from_pj(ctx(), wgs.get(), crs.get(), nullptr, nullptr));
    if (!op) return nullptr;
    c->op = wrap(proj_normalize_for_visualization(ctx(), op.get()));
    return c->op ? c : nullptr;
}

// The CRS for a code, cached per thread; null when PROJ doesn't know it (or it is an auto code).
std::shared_ptr<Crs> crs_for(const std::string& code) {
    ctx();  // made first, so this thread's cache goes before the context it uses
    thread_local std::map<std::string, std::shared_ptr<Crs>> cache;
    auto it = cache.find(code);
    if (it != cache.end()) return it->second;
    auto u = upper(trim(code));
    std::shared_ptr<Crs> c;
    if (!u.empty() && u != "UTM_AUTO" && u != "JPRCS_AUTO" && !definition(code).empty()) {
        auto pj = wrap(proj_create(ctx(), definition(code).c_str()));
        if (pj && proj_is_crs(pj.get())) c = make_crs(pj, code);
    }
    return cache[code] = c;
}

// lon/lat -> map metres (forward) or back, in place; failed points become NaN.
void transform(const Crs& c, bool inverse, double* xy, size_t n) {
    if (inverse && c.projected && c.unit_m > 0)
        for (size_t i = 0; i < 2 * n; i++) xy[i] /= c.unit_m;
    proj_trans_generic(c.op.get(), inverse ? PJ_INV : PJ_FWD, xy, 2 * sizeof(double), n, xy + 1, 2 * sizeof(double), n,
                       nullptr, 0, 0, nullptr, 0, 0);
    for (size_t i = 0; i < 2 * n; i++) {
        if (!std::isfinite(xy[i])) xy[i] = NAN;
        else if (!inverse && c.projected && c.unit_m > 0) xy[i] *= c.unit_m;
    }
}

// ---- catalog (data/geo_crs_catalog.txt: group, then codes or ranges) --------------------------
struct Entry {
    std::string group, code, name;
    double w = 0, s = 0, e = 0, n = 0;
    bool bbox = false;
};

const std::vector<Entry>& catalog() {
    static const std::vector<Entry> all = [] {
        std::map<int, const PROJ_CRS_INFO*> byCode;
        int count = 0;
        PROJ_CRS_INFO** list = proj_get_crs_info_list_from_database(ctx(), "EPSG", nullptr, &count);
        for (int i = 0; i < count; i++)
            if (!list[i]->deprecated) byCode[std::atoi(list[i]->code)] = list[i];
        std::vector<Entry> v;
        std::ifstream f(data_path("geo_crs_catalog.txt"));
        std::string line;
        while (std::getline(f, line)) {
            std::istringstream ss(line);
            std::string group, tok;
            if (!(ss >> group) || group[0] == '#') continue;
            while (ss >> tok) {
                if (tok == "UTM_AUTO" || tok == "JPRCS_AUTO") {
                    bool utm = tok == "UTM_AUTO";
                    v.push_back({group, tok, utm ? kUtmAutoLabel : kJpAutoLabel, utm ? -180.0 : 122.38, utm ? -80.0 : 17.09,
                                 utm ? 180.0 : 157.65, utm ? 84.0 : 46.05, true});
                    continue;
                }
                auto dash = tok.find('-');
                int a = std::atoi(tok.c_str()), b = dash == std::string::npos ? a : std::atoi(tok.c_str() + dash + 1);
                for (int k = a; k <= b; k++) {
                    auto it = byCode.find(k);
                    if (it == byCode.end()) continue;
                    auto* i = it->second;
                    if (group == "us_spcs" && std::string(i->name).rfind("NAD83 / ", 0) != 0) continue;
                    v.push_back({group, "EPSG:" + std::to_string(k), i->name, i->west_lon_degree, i->south_lat_degree,
                                 i->east_lon_degree, i->north_lat_degree, i->bbox_valid != 0});
                }
            }
        }
        proj_crs_info_list_destroy(list);
        return v;
    }();
    return all;
}

bool contains(const Entry& e, double lon, double lat) {
    if (!e.bbox || lat < e.s || lat > e.n) return false;
    return e.w <= e.e ? lon >= e.w && lon <= e.e : lon >= e.w || lon <= e.e;  // areas across 180°
}

const Entry* entry(const std::string& code) {
    for (auto& e : catalog())
        if (upper(e.code) == upper(code)) return &e;
    return nullptr;
}

// Great-circle distance in km.
double km(double lon1, double lat1, double lon2, double lat2) {
    const double r = M_PI / 180.0;
    double a = std::pow(std::sin((lat2 - lat1) * r / 2), 2) +
               std::cos(lat1 * r) * std::cos(lat2 * r) * std::pow(std::sin((lon2 - lon1) * r / 2), 2);
    return 6371.0088 * 2 * std::asin(std::sqrt(a));
}

// Japan plane rectangular zones (EPSG:6669 + zone - 1) whose area holds the point, nearest origin first.
std::vector<std::pair<int, double>> jp_zones(double lon, double lat) {
    std::vector<std::pair<int, double>> z;
    for (int k = 1; k <= 19; k++) {
        auto* e = entry("EPSG:" + std::to_string(6668 + k));
        auto c = crs_for("EPSG:" + std::to_string(6668 + k));
        if (!e || !c || !contains(*e, lon, lat)) continue;
        double o[2] = {0, 0};  // every zone's origin has false easting and northing 0
        transform(*c, true, o, 1);
        z.push_back({k, km(lon, lat, o[0], o[1])});
    }
    std::sort(z.begin(), z.end(), [](auto& a, auto& b) { return a.second < b.second; });
    return z;
}

json tri(const std::string& zh, const std::string& en, const std::string& ja) { return {{"zh", zh}, {"en", en}, {"ja", ja}}; }

// ---- shapefiles ----------------------------------------------------------------------------
struct Feature {
    std::string t;
    std::vector<std::vector<std::array<double, 3>>> parts;
    bool z = false;
    json attrs = json::array();
};
struct Shp {
    std::vector<std::string> fields;
    std::vector<Feature> features;
    std::string encoding, crs_note;
    bool truncated = false;
};

bool valid_utf8(const std::string& s) {
    for (size_t i = 0; i < s.size();) {
        unsigned char c = s[i];
        int n = c < 0x80 ? 0 : (c >> 5) == 6 ? 1 : (c >> 4) == 14 ? 2 : (c >> 3) == 30 ? 3 : -1;
        if (n < 0 || i + n >= s.size()) return false;
        for (int k = 1; k <= n; k++)
            if ((static_cast<unsigned char>(s[i + k]) >> 6) != 2) return false;
        i += n + 1;
    }
    return true;
}

std::string to_utf8(const std::string& s, const std::string& enc) {
    if (enc == "UTF-8" || (enc.empty() && valid_utf8(s))) return s;
    iconv_t cd = iconv_open("UTF-8", enc.c_str());
    if (cd == reinterpret_cast<iconv_t>(-1)) return valid_utf8(s) ? s : "";
    std::string outs(s.size() * 4 + 4, '\0');
    char* in = const_cast<char*>(s.data());
    char* o = outs.data();
    size_t inLeft = s.size(), outLeft = outs.size();
    size_t r = iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
    if (r == static_cast<size_t>(-1)) return valid_utf8(s) ? s : "";
    outs.resize(outs.size() - outLeft);
    return outs;
}

// The attribute encoding: the .cpg file or the DBF language driver, else UTF-8 when the text
// reads as UTF-8 and Big5 (Taiwan's usual) when it does not.
std::string dbf_encoding(DBFHandle d, bool utf8Text) {
    std::string cp = d && DBFGetCodePage(d) ? upper(trim(DBFGetCodePage(d))) : "";
    if (cp.rfind("LDID/", 0) == 0) {
        int id = std::atoi(cp.c_str() + 5);
        cp = id == 0x78 ? "CP950" : id == 0x4D ? "CP936" : id == 0x13 || id == 0x7B ? "CP932" : id == 0x79 ? "CP949" : "";
    }
    if (cp == "65001" || cp == "UTF8") cp = "UTF-8";
    if (cp == "950" || cp == "BIG5") cp = "CP950";
    if (cp.empty() || cp == "0") return utf8Text ? "UTF-8" : "CP950";
    if (std::all_of(cp.begin(), cp.end(), ::isdigit)) cp = "CP" + cp;
    return cp;
}

bool read_shp(const std::string& path, const std::string& toCrs, Shp& out, std::string& err) {
    std::unique_ptr<SHPInfo, void (*)(SHPHandle)> h(SHPOpen(path.c_str(), "rb"), SHPClose);
    if (!h) { err = "cannot open the shapefile: " + path; return false; }
    std::unique_ptr<DBFInfo, void (*)(DBFHandle)> d(DBFOpen(path.c_str(), "rb"), DBFClose);
    int n = 0, type = 0;
    SHPGetInfo(h.get(), &n, &type, nullptr, nullptr);
    // The encoding: first look at whether every text attribute reads as UTF-8.
    bool utf8 = true;
    int nf = d ? DBFGetFieldCount(d.get()) : 0;
    for (int r = 0; d && r < DBFGetRecordCount(d.get()) && utf8; r++)
        for (int i = 0; i < nf && utf8; i++)
            if (DBFGetFieldInfo(d.get(), i, nullptr, nullptr, nullptr) == FTString)
                utf8 = valid_utf8(DBFReadStringAttribute(d.get(), r, i));
    out.encoding = dbf_encoding(d.get(), utf8);
    std::vector<DBFFieldType> types;
    for (int i = 0; i < nf; i++) {
        char name[XBASE_FLDNAME_LEN_READ + 1] = {0};
        types.push_back(DBFGetFieldInfo(d.get(), i, name, nullptr, nullptr));
        out.fields.push_back(to_utf8(trim(name), out.encoding));
    }
    // Reprojection from the .prj beside the file to the map CRS.
    std::shared_ptr<Crs> dst = toCrs.empty() ? nullptr : crs_for(toCrs);
    PjPtr op;
    std::ifstream prj(fs::path(path).replace_extension(".prj"));
    if (prj && dst) {
        std::string wkt((std::istreambuf_iterator<char>(prj)), {});
        auto src = wrap(proj_create(ctx(), wkt.c_str()));
        if (src && !proj_is_equivalent_to(src.get(), dst->crs.get(), PJ_COMP_EQUIVALENT_EXCEPT_AXIS_ORDER_GEOGCRS)) {
            if (auto o = wrap(proj_create_crs_to_crs_from_pj(ctx(), src.get(), dst->crs.get(), nullptr, nullptr))) {
                op = wrap(proj_normalize_for_visualization(ctx(), o.get()));
                out.crs_note = std::string(proj_get_name(src.get())) + " → " + dst->code;
            }
        }
    }
    size_t vertices = 0;
    for (int i = 0; i < n; i++) {
        std::unique_ptr<SHPObject, void (*)(SHPObject*)> o(SHPReadObject(h.get(), i), SHPDestroyObject);
        if (!o || o->nSHPType == SHPT_NULL) continue;
        if (vertices + o->nVertices > 400000) { out.truncated = true; break; }
        vertices += o->nVertices;
        Feature f;
        int st = o->nSHPType;
        f.z = st == SHPT_POINTZ || st == SHPT_ARCZ || st == SHPT_POLYGONZ || st == SHPT_MULTIPOINTZ;
        bool point = st == SHPT_POINT || st == SHPT_POINTZ || st == SHPT_POINTM || st == SHPT_MULTIPOINT ||
                     st == SHPT_MULTIPOINTZ || st == SHPT_MULTIPOINTM;
        bool line = st == SHPT_ARC || st == SHPT_ARCZ || st == SHPT_ARCM;
        f.t = point ? "point" : line ? "line" : "polygon";
        std::vector<double> xy;
        for (int v = 0; v < o->nVertices; v++) xy.insert(xy.end(), {o->padfX[v], o->padfY[v]});
        if (op) {
            proj_trans_generic(op.get(), PJ_FWD, xy.data(), 2 * sizeof(double), o->nVertices, xy.data() + 1,
                               2 * sizeof(double), o->nVertices, nullptr, 0, 0, nullptr, 0, 0);
            if (dst->projected && dst->unit_m > 0)
                for (auto& c : xy) c *= dst->unit_m;
        }
        int parts = point ? o->nVertices : std::max(1, o->nParts);
        for (int p = 0; p < parts; p++) {
            int a = point ? p : o->nParts ? o->panPartStart[p] : 0;
            int b = point ? p + 1 : p + 1 < o->nParts ? o->panPartStart[p + 1] : o->nVertices;
            std::vector<std::array<double, 3>> part;
            for (int v = a; v < b; v++)  // vertices that did not reproject are left out
                if (std::isfinite(xy[2 * v]) && std::isfinite(xy[2 * v + 1]))
                    part.push_back({xy[2 * v], xy[2 * v + 1], o->padfZ ? o->padfZ[v] : 0.0});
            f.parts.push_back(part);
        }
        for (int k = 0; d && k < nf; k++) {
            if (i >= DBFGetRecordCount(d.get()) || DBFIsAttributeNULL(d.get(), i, k)) { f.attrs.push_back(nullptr); continue; }
            if (types[k] == FTInteger || types[k] == FTDouble) f.attrs.push_back(DBFReadDoubleAttribute(d.get(), i, k));
            else if (types[k] == FTLogical) {
                char c = DBFReadLogicalAttribute(d.get(), i, k)[0];
                f.attrs.push_back(c != 0 && std::strchr("TtYy", c) != nullptr);
            }
            else f.attrs.push_back(to_utf8(trim(DBFReadStringAttribute(d.get(), i, k)), out.encoding));
        }
        out.features.push_back(std::move(f));
    }
    return true;
}

json coords(const std::vector<std::array<double, 3>>& part, bool z) {
    json a = json::array();
    for (auto& p : part) a.push_back(z ? json::array({p[0], p[1], p[2]}) : json::array({p[0], p[1]}));
    return a;
}

// ---- shapefile_to_explicit ---------------------------------------------------------------------
fs::path resolve(const std::string& file, const std::string& baseDir) {
    fs::path f(file);
    return f.is_relative() && !baseDir.empty() ? fs::path(baseDir) / f : f;
}

std::string text_at(const json& doc, const std::string& path) {
    const json* v = find(doc, path);
    return v && v->is_string() ? v->get<std::string>() : "";
}

std::string project_crs(const json& doc) {
    auto c = text_at(doc, "project.crs");
    return c.empty() ? "EPSG:3826" : c;
}

double signed_area(const std::vector<std::array<double, 3>>& r) {
    double a = 0;
    for (size_t i = 0; i < r.size(); i++) {
        auto& p = r[i];
        auto& q = r[(i + 1) % r.size()];
        a += p[0] * q[1] - q[0] * p[1];
    }
    return a / 2;
}

json ring(std::vector<std::array<double, 3>> r) {
    if (r.size() > 1 && r.front()[0] == r.back()[0] && r.front()[1] == r.back()[1]) r.pop_back();
    json a = json::array();
    for (auto& p : r) a.push_back({round3(p[0]), round3(p[1])});
    return a;
}

// Polygon rings as the project writes them: one ring as [[x, y]…], else [{polygon, holes}…]
// (shapefile outer rings run clockwise, holes counter-clockwise).
json polygons(const std::vector<Feature>& fs) {
    json out = json::array();
    for (auto& f : fs) {
        if (f.t != "polygon") continue;
        for (auto& r : f.parts) {
            if (r.size() < 3) continue;
            if (signed_area(r) <= 0 || out.empty()) out.push_back({{"polygon", ring(r)}, {"holes", json::array()}});
            else out.back()["holes"].push_back(ring(r));
        }
    }
    if (out.size() == 1 && out[0]["holes"].empty()) return out[0]["polygon"];
    return out;
}

int field_index(const Shp& s, const std::string& name, std::initializer_list<const char*> guesses) {
    for (size_t i = 0; i < s.fields.size(); i++)
        if (!name.empty() ? upper(s.fields[i]) == upper(name) : false) return static_cast<int>(i);
    if (!name.empty()) return -1;
    for (auto* g : guesses)
        for (size_t i = 0; i < s.fields.size(); i++)
            if (upper(s.fields[i]) == g) return static_cast<int>(i);
    return -1;
}
json attr(const Feature& f, int i) { return i >= 0 && i < static_cast<int>(f.attrs.size()) ? f.attrs[i] : json(); }
std::string attr_text(const Feature& f, int i) {
    json a = attr(f, i);
    return a.is_string() ? a.get<std::string>() : a.is_number() ? num(a.get<double>(), 3) : "";
}

// x, y, z rows of a CSV/XYZ point file (a header or short rows are skipped).
json csv_points(const fs::path& p, std::string& err) {
    std::ifstream f(p);
    if (!f) { err = "cannot open " + p.string(); return json(); }
    json pts = json::array();
    std::string line;
    while (std::getline(f, line)) {
        for (auto& c : line)
            if (c == ',' || c == ';' || c == '\t') c = ' ';
        std::istringstream ss(line);
        double v[3];
        if (ss >> v[0] >> v[1] >> v[2]) pts.push_back({round3(v[0]), round3(v[1]), round3(v[2])});
    }
    if (pts.empty()) err = "no x, y, z rows in " + p.string();
    return pts;
}

json existing(const json& doc, const std::string& path) {
    const json* v = find(doc, path);
    return v && v->is_array() ? *v : json::array();
}

json set_op(const std::string& path, const json& v) { return {{"op", "set"}, {"path", path}, {"value", v}}; }
json unset_op(const std::string& path) { return {{"op", "unset"}, {"path", path}}; }

bool load(const json& doc, const std::string& file, const std::string& baseDir, Shp& s, std::string& err) {
    return read_shp(resolve(file, baseDir).string(), project_crs(doc), s, err);
}

}  // namespace

json shapefile_to_explicit_ops(const json& doc, const std::string& path, const std::string& baseDir, std::string& err) {
    json ops = json::array();
    Shp s;
    if (path == "terrain.points" || path == "terrain.design.points_csv") {
        bool design = path != "terrain.points";
        json pts = existing(doc, design ? "terrain.design.points" : "terrain.points");
        auto csv = text_at(doc, design ? path : "terrain.points_csv");
        auto shp = design ? "" : text_at(doc, "terrain.points_shp");
        if (!csv.empty()) {
            json add = csv_points(resolve(csv, baseDir), err);
            if (!err.empty()) return ops;
            pts.insert(pts.end(), add.begin(), add.end());
        }
        if (!shp.empty()) {
            if (!load(doc, shp, baseDir, s, err)) return ops;
            int zf = field_index(s, text_at(doc, "terrain.z_field"), {"Z", "ELEV", "ELEVATION", "HEIGHT"});
            for (auto& f : s.features)
                for (auto& part : f.parts)
                    for (auto& p : part) {
                        json z = attr(f, zf);
                        pts.push_back({round3(p[0]), round3(p[1]), round3(z.is_number() ? z.get<double>() : p[2])});
                    }
        }
        ops.push_back(set_op(design ? "terrain.design.points" : "terrain.points", pts));
        for (auto* k : {"terrain.points_csv", "terrain.points_shp", "terrain.z_field"})
            if (!design && find(doc, k)) ops.push_back(unset_op(k));
        if (design) ops.push_back(unset_op(path));
        return ops;
    }
    if (path == "flood2d.network.rules_file") {
        auto p = resolve(text_at(doc, path), baseDir);
        std::ifstream f(p);
        if (!f) { err = "cannot open " + p.string(); return ops; }
        std::string text((std::istreambuf_iterator<char>(f)), {});
        return json::array({set_op("flood2d.network.rules", text), unset_op(path)});
    }
    if (path == "flood2d.network.import") {
        json nodes = existing(doc, "flood2d.network.nodes"), links = existing(doc, "flood2d.network.links");
        std::vector<std::tuple<std::string, double, double>> at;  // every node's id and position
        for (auto& n : nodes)
            if (n.contains("at") && n["at"].is_array() && n["at"].size() >= 2 && n.value("id", "") != "")
                at.push_back({n["id"].get<std::string>(), n["at"][0].get<double>(), n["at"][1].get<double>()});
        size_t firstNew = nodes.size();
        auto nodesShp = text_at(doc, path + ".nodes_shp"), linksShp = text_at(doc, path + ".links_shp");
        if (!nodesShp.empty()) {
            if (!load(doc, nodesShp, baseDir, s, err)) return ops;
            int idf = field_index(s, text_at(doc, path + ".id_field"), {"ID", "NODE_ID", "NAME"});
            int df = field_index(s, text_at(doc, path + ".depth_field"), {"DEPTH", "DEPTH_M"});
            for (auto& f : s.features)
                for (auto& part : f.parts) {
                    auto id = attr_text(f, idf);
                    if (id.empty()) id = "N" + std::to_string(nodes.size() + 1);
                    json n = {{"id", id}, {"at", {round3(part[0][0]), round3(part[0][1])}}, {"kind", "junction"}};
                    if (attr(f, df).is_number()) n["depth_m"] = attr(f, df);
                    nodes.push_back(n);
                    at.push_back({id, part[0][0], part[0][1]});
                }
        }
        if (!linksShp.empty()) {
            Shp l;
            if (!load(doc, linksShp, baseDir, l, err)) return ops;
            int idf = field_index(l, text_at(doc, path + ".link_id_field"), {"ID", "LINK_ID", "NAME"});
            int dia = field_index(l, text_at(doc, path + ".diameter_field"), {"DIAMETER", "DIA", "DIAMETER_M"});
            // A link's ends join the nearest node within 1 m, else a new junction there.
            auto node_at = [&](double x, double y) {
                for (auto& [id, nx, ny] : at)
                    if (std::hypot(nx - x, ny - y) <= 1.0) return id;
                std::string id = "J" + std::to_string(nodes.size() + 1);
                nodes.push_back({{"id", id}, {"at", {round3(x), round3(y)}}, {"kind", "junction"}});
                at.push_back({id, x, y});
                return id;
            };
            std::set<std::string> from, to;
            for (auto& f : l.features)
                for (auto& part : f.parts) {
                    if (part.size() < 2) continue;
                    auto id = attr_text(f, idf);
                    if (id.empty()) id = "L" + std::to_string(links.size() + 1);
                    json d = attr(f, dia);
                    double dm = d.is_number() ? d.get<double>() : 0.6;
                    if (dm > 10) dm /= 1000.0;  // given in mm
                    json lk = {{"id", id}, {"from", node_at(part.front()[0], part.front()[1])},
                               {"to", node_at(part.back()[0], part.back()[1])}, {"shape", "circular"}, {"diameter_m", dm}, {"n", 0.013}};
                    from.insert(lk["from"].get<std::string>());
                    to.insert(lk["to"].get<std::string>());
                    links.push_back(lk);
                }
            // A new node that links end at and none leave is an outfall.
            for (size_t i = firstNew; i < nodes.size(); i++)
                if (to.count(nodes[i]["id"]) && !from.count(nodes[i]["id"])) nodes[i]["kind"] = "outfall";
        }
        return json::array({set_op("flood2d.network.nodes", nodes), set_op("flood2d.network.links", links), unset_op(path)});
    }
    if (path == "flood2d.buildings") {
        json items = existing(doc, "flood2d.buildings.items");
        for (auto* key : {"shp", "post_shp"}) {
            auto file = text_at(doc, path + "." + key);
            if (file.empty()) continue;
            Shp b;
            if (!load(doc, file, baseDir, b, err)) return ops;
            int nf = field_index(b, text_at(doc, path + ".name_field"), {"NAME"});
            int hf = field_index(b, text_at(doc, path + ".height_field"), {"HEIGHT", "HEIGHT_M"});
            int rf = field_index(b, text_at(doc, path + ".roof_node_field"), {});
            int sf = field_index(b, text_at(doc, path + ".storage_field"), {});
            int of = field_index(b, text_at(doc, path + ".opening_field"), {});
            for (auto& f : b.features) {
                json poly = polygons({f});
                if (poly.empty()) continue;
                auto name = attr_text(f, nf);
                json it = {{"name", name.empty() ? "B" + std::to_string(items.size() + 1) : name},
                           {"polygon", poly[0].is_object() ? poly[0]["polygon"] : poly}};
                if (attr(f, hf).is_number()) it["height_m"] = attr(f, hf);
                if (!attr_text(f, rf).empty()) it["roof_node"] = attr_text(f, rf);
                if (attr(f, sf).is_number()) it["storage_ratio"] = attr(f, sf);
                if (attr(f, of).is_number()) it["opening_ratio"] = attr(f, of);
                if (std::string(key) == "post_shp") it["post"] = true;
                items.push_back(it);
            }
        }
        ops.push_back(set_op("flood2d.buildings.items", items));
        for (auto* k : {"shp", "post_shp", "name_field", "height_field", "roof_node_field", "storage_field", "opening_field"})
            if (find(doc, path + "." + k)) ops.push_back(unset_op(path + "." + k));
        return ops;
    }
    // A polygon source: terrain.boundary_shp, flood2d.site_shp, flood2d.zones.N.shp.
    std::string target = path == "flood2d.site_shp" ? "flood2d.site_polygon"
                         : path.size() > 4 && path.ends_with(".shp") ? path.substr(0, path.size() - 4) + ".polygon"
                         : path.ends_with("_shp") ? path.substr(0, path.size() - 4) : "";
    auto file = text_at(doc, path);
    if (target.empty() || file.empty()) { err = "no shapefile to convert at " + path; return ops; }
    if (!load(doc, file, baseDir, s, err)) return ops;
    json poly = polygons(s.features);
    if (poly.empty()) { err = "the shapefile has no polygon: " + file; return ops; }
    return json::array({set_op(target, poly), unset_op(path)});
}

std::string read_shapefile_sources(json& doc, const std::string& baseDir) {
    std::vector<std::pair<std::string, json>> lv;
    leaves(doc, "", lv);
    std::vector<std::string> paths;  // the shapefile_to_explicit path of each source, once
    for (auto& [p, v] : lv) {
        if (!v.is_string() || !(p.ends_with("_shp") || p.ends_with(".shp"))) continue;
        std::string at = p == "terrain.points_shp" ? "terrain.points"
                         : p.starts_with("flood2d.network.import.") ? "flood2d.network.import"
                         : p.starts_with("flood2d.buildings.") ? "flood2d.buildings" : p;
        if (std::find(paths.begin(), paths.end(), at) == paths.end()) paths.push_back(at);
    }
    for (auto& at : paths) {
        std::string err;
        json ops = shapefile_to_explicit_ops(doc, at, baseDir, err);
        if (!err.empty()) return at + ": " + err;
        for (auto& op : ops) apply_op(doc, op);
    }
    return "";
}

// ---- entry points (called from hy_ffi.cpp) ------------------------------------------------------
char* geo_shp_json(const char* path, const char* crs) {
    Shp s;
    std::string err;
    if (!read_shp(str(path), str(crs), s, err)) return fail(err);
    json features = json::array();
    for (auto& f : s.features) {
        json parts = json::array();
        for (auto& p : f.parts) parts.push_back(coords(p, f.z));
        features.push_back({{"t", f.t}, {"parts", parts}, {"attrs", f.attrs}});
    }
    json j = {{"ok", true}, {"fields", s.fields}, {"features", features}, {"encoding", s.encoding}, {"crs_note", s.crs_note}};
    if (s.truncated) j["truncated"] = true;
    return out(j);
}

char* geo_crs_catalog_json() {
    json items = json::array();
    for (auto& e : catalog()) items.push_back({{"code", e.code}, {"name", e.name}, {"group", e.group}});
    return out({{"ok", true}, {"items", items}});
}

char* geo_crs_info_json(const char* codeC) {
    auto code = trim(str(codeC));
    auto u = upper(code);
    if (u == "UTM_AUTO" || u == "JPRCS_AUTO") {
        auto* e = entry(u);
        if (!e) return fail("no CRS catalog: " + data_path("geo_crs_catalog.txt").string());
        bool utm = u == "UTM_AUTO";
        return out({{"ok", true}, {"code", u}, {"name", e->name}, {"label", e->name}, {"unit", "m"}, {"unit_m", 1.0},
                    {"datum", utm ? "World Geodetic System 1984" : "Japanese Geodetic Datum 2011"}, {"bounds", {e->w, e->s, e->e, e->n}}});
    }
    auto c = crs_for(code);
    if (!c) return fail("unknown coordinate reference system: " + code, "crs_invalid");
    std::string name = proj_get_name(c->crs.get()) ? proj_get_name(c->crs.get()) : code;
    json j = {{"ok", true}};
    if (u.rfind("LOCAL_TM:", 0) == 0) {
        double v[2] = {0, 0};
        std::sscanf(u.c_str() + 9, "%lf,%lf", &v[0], &v[1]);
        j["code"] = u;
        name = "Local Transverse Mercator（原點 " + num(v[0], 6) + "°, " + num(v[1], 6) + "°）";
    } else {
        const char* auth = proj_get_id_auth_name(c->crs.get(), 0);
        const char* id = proj_get_id_code(c->crs.get(), 0);
        j["code"] = auth && id ? std::string(auth) + ":" + id : code;
        if (auth && id && std::string(auth) == "EPSG") j["epsg"] = std::atoi(id);
    }
    j["name"] = name;
    j["label"] = name;
    j["unit"] = c->unit;
    j["unit_m"] = c->unit_m;
    auto datum = wrap(proj_crs_get_datum_forced(ctx(), c->crs.get()));
    j["datum"] = datum && proj_get_name(datum.get()) ? proj_get_name(datum.get()) : "";
    double w, s, e, n;
    if (proj_get_area_of_use(ctx(), c->crs.get(), &w, &s, &e, &n, nullptr) && w > -1000) j["bounds"] = {w, s, e, n};
    return out(j);
}

char* geo_crs_suggest_json(double lon, double lat) {
    if (!(lon >= -180 && lon <= 180 && lat >= -90 && lat <= 90)) return fail("longitude/latitude out of range");
    json items = json::array();
    auto add = [&](const std::string& code, const std::string& name, const std::string& reason) {
        items.push_back({{"code", code}, {"name", name}, {"reason", reason}});
    };
    for (auto& e : catalog()) {
        if (e.group == "tw" && contains(e, lon, lat))
            add(e.code, e.name, e.code == "EPSG:3826" ? "位於臺灣本島範圍（中央經線 121°E）" : "位於澎湖、金門、馬祖範圍（中央經線 119°E）");
        if (e.group == "au" && contains(e, lon, lat)) add(e.code, e.name, "位於澳洲範圍（GDA2020 MGA 六度分帶）");
    }
    auto jp = jp_zones(lon, lat);
    if (!jp.empty()) add("JPRCS_AUTO", kJpAutoLabel, "依專案工址自動選系（日本專案未指定座標系時之預設）");
    for (auto& [k, d] : jp) {
        auto* e = entry("EPSG:" + std::to_string(6668 + k));
        add(e->code, e->name, "距第 " + std::to_string(k) + " 系原點 " + std::to_string(std::lround(d)) + " km（系別依都道府縣劃分，請確認）");
    }
    for (auto& e : catalog())
        if (e.group == "us_spcs" && contains(e, lon, lat))
            if (auto c = crs_for(e.code)) add(e.code, e.name, "位於分區適用範圍內（座標單位 " + c->unit + "）");
    if (lat > -80 && lat < 84) {
        int zone = std::min(60, static_cast<int>(std::floor((lon + 180) / 6)) + 1);
        auto code = "EPSG:" + std::to_string((lat >= 0 ? 32600 : 32700) + zone);
        if (auto* e = entry(code)) add(code, e->name, "全球通用橫麥卡托六度分帶（中央經線 " + std::to_string(zone * 6 - 183) + "°）");
    }
    auto la = num(lat, 6), lo = num(lon, 6);
    add("LOCAL_TM:" + la + "," + lo, "Local Transverse Mercator（原點 " + la + "°, " + lo + "°）",
        "以該點為原點之當地橫麥卡托（局部工程座標；原點座標可另訂）");
    if (std::fabs(lat) < 85)
        add("EPSG:3857", entry("EPSG:3857") ? entry("EPSG:3857")->name : "WGS 84 / Pseudo-Mercator",
            "圖磚底圖原生座標；此緯度之距離放大約 " + num(1.0 / std::cos(lat * M_PI / 180.0), 2) + " 倍，不宜用於量測");
    return out({{"ok", true}, {"items", items}});
}

int geo_crs_transform(const char* code, int inverse, double* xy, size_t n) {
    auto c = crs_for(str(code));
    if (!c) return 1;
    if (n > 0) transform(*c, inverse != 0, xy, n);
    return 0;
}

// The project CRS: project.crs, else the market's default (JPRCS_AUTO for a Japanese
// jurisdiction preset, else EPSG:3826). JPRCS_AUTO picks the plane rectangular zone from the
// terrain's CRS, then the terrain points' lon/lat, then the prefecture in project.location;
// otherwise zone IX with a notice.
char* geo_project_crs_json(const char* toml, const char*) {
    json doc;
    std::string err;
    if (!parse_toml(str(toml), doc, err)) return fail(err, "toml_parse");
    auto crs = trim(text_at(doc, "project.crs"));
    bool jpMarket = upper(text_at(doc, "jurisdiction.preset")).rfind("JP", 0) == 0;
    std::string def = jpMarket ? "JPRCS_AUTO" : "EPSG:3826";
    std::string code = crs.empty() ? def : crs;
    json j = {{"ok", true}, {"code", code}, {"default_code", def}};
    if (upper(code) != "JPRCS_AUTO") return out(j);
    int zone = 0;
    json basis;
    auto tcrs = upper(text_at(doc, "terrain.crs"));
    int epsg = tcrs.rfind("EPSG:", 0) == 0 ? std::atoi(tcrs.c_str() + 5) : 0;
    if (epsg >= 6669 && epsg <= 6687) {
        zone = epsg - 6668;
        basis = tri("依地形資料之座標系 " + tcrs, "from the terrain data's CRS " + tcrs, "地形データの座標系 " + tcrs + " による");
    }
    const json* pts = find(doc, "terrain.points");
    if (!zone && pts && pts->is_array() && !pts->empty()) {
        double sx = 0, sy = 0;
        size_t k = 0;
        for (auto& p : *pts)
            if (p.is_array() && p.size() >= 2 && p[0].is_number() && p[1].is_number()) sx += p[0].get<double>(), sy += p[1].get<double>(), k++;
        double lon = k ? sx / k : 0, lat = k ? sy / k : 0;
        auto z = lon > 120 && lon < 160 && lat > 17 && lat < 47 ? jp_zones(lon, lat) : std::vector<std::pair<int, double>>{};
        if (!z.empty()) {
            zone = z[0].first;
            auto c = num(lon, 4) + ", " + num(lat, 4);
            basis = tri("依地形點經緯度（中心 " + c + "）", "from the terrain points' longitude/latitude (centre " + c + ")",
                        "地形点の経緯度（中心 " + c + "）による");
        }
    }
    auto loc = text_at(doc, "project.location");
    if (!zone && !loc.empty()) {
        std::ifstream f(data_path("geo_jp_prefecture_zones.txt"));
        std::string line, ja, en;
        int z = 0;
        while (!zone && std::getline(f, line)) {
            std::istringstream ss(line);
            if (line.empty() || line[0] == '#' || !(ss >> ja >> en >> z)) continue;
            if (loc.find(ja) != std::string::npos || upper(loc).find(upper(en)) != std::string::npos) {
                zone = z;
                basis = tri("依專案地點之都道府縣（" + ja + "）", "from the prefecture in the project location (" + en + ")",
                            "プロジェクト所在地の都道府県（" + ja + "）による");
            }
        }
    }
    json notices = json::array();
    if (!zone)
        notices.push_back({{"title", tri("無法依工址判定平面直角座標系，暫用第 IX 系", "The plane rectangular zone could not be determined from the site; zone IX is used for now",
                                         "敷地から平面直角座標系の系を判定できないため、暫定で第 IX 系を使用します")}});
    j["auto"] = {{"determined", zone != 0}, {"uses_coordinates", find(doc, "terrain") || find(doc, "flood2d")},
                 {"basis", basis.is_null() ? tri("", "", "") : basis}, {"notices", notices}};
    j["effective_code"] = "EPSG:" + std::to_string(6668 + (zone ? zone : 9));
    return out(j);
}

// {ok, world_file[6] (A, D, B, E, C, F: the world file's order, C/F at the upper-left pixel's
// centre), epsg} from the GeoTIFF's own tags.
char* geo_geotiff_georef_json(const char* pathC) {
    auto path = str(pathC);
    std::unique_ptr<TIFF, void (*)(TIFF*)> tif(XTIFFOpen(path.c_str(), "r"), XTIFFClose);
    if (!tif) return fail("cannot open the TIFF: " + path);
    uint16_t n = 0;
    double* v = nullptr;
    bool scale = TIFFGetField(tif.get(), TIFFTAG_GEOPIXELSCALE, &n, &v) && n >= 2;
    bool matrix = TIFFGetField(tif.get(), TIFFTAG_GEOTRANSMATRIX, &n, &v) && n >= 16;
    if (!scale && !matrix) return fail("no ModelPixelScale/ModelTiepoint or ModelTransformation tag: the TIFF has no embedded georeferencing");
    std::unique_ptr<GTIF, void (*)(GTIF*)> gt(GTIFNew(tif.get()), GTIFFree);
    if (!gt) return fail("cannot read the GeoTIFF keys: " + path);
    unsigned short raster = RasterPixelIsArea;
    GTIFKeyGet(gt.get(), GTRasterTypeGeoKey, &raster, 0, 1);
    double off = raster == RasterPixelIsPoint ? 0.0 : 0.5;
    double x[3] = {off, off + 1, off}, y[3] = {off, off, off + 1};
    for (int i = 0; i < 3; i++)
        if (!GTIFImageToPCS(gt.get(), &x[i], &y[i])) return fail("cannot place the TIFF's pixels: " + path);
    GTIFDefn defn;
    int epsg = 0;
    if (GTIFGetDefn(gt.get(), &defn)) epsg = defn.PCS != KvUserDefined ? defn.PCS : defn.GCS;
    if (epsg == KvUserDefined) epsg = 0;
    return out({{"ok", true}, {"world_file", {x[1] - x[0], y[1] - y[0], x[2] - x[0], y[2] - y[0], x[0], y[0]}}, {"epsg", epsg}});
}

// {ok, units_applied, meshes[{class, name, vertices[[x, y, z]…], triangles[[a, b, c]…], rgba}]}: every
// product's geometry in metres, Z up, placed in the model's coordinates, through IFC++ and carve.
char* geo_bim_import_json(const char* pathC, const char*) {
    auto path = str(pathC);
    std::ifstream f(path, std::ios::binary);
    if (!f) return fail("cannot open the IFC file: " + path);
    std::string raw((std::istreambuf_iterator<char>(f)), {}), text;
    // IFC++ takes a string's bytes as ISO-8859-1: plain UTF-8 goes in as STEP's own \X2\ escapes
    // (UTF-16, beyond the BMP a surrogate pair), which it decodes like the file's; other bytes stay
    // as they are.
    for (size_t i = 0; i < raw.size();) {
        auto c = static_cast<unsigned char>(raw[i]);
        size_t n = c >= 0xC2 && c < 0xE0 ? 1 : c >= 0xE0 && c < 0xF0 ? 2 : c >= 0xF0 && c < 0xF5 ? 3 : 0;
        uint32_t u = c & (0x3F >> n);
        bool ok = n > 0 && i + n < raw.size();
        for (size_t k = 1; ok && k <= n; k++) {
            ok = (static_cast<unsigned char>(raw[i + k]) & 0xC0) == 0x80;
            u = u << 6 | (raw[i + k] & 0x3F);
        }
        ok = ok && u >= (n == 1 ? 0x80u : n == 2 ? 0x800u : 0x10000u) && u <= 0x10FFFF && (u < 0xD800 || u > 0xDFFF);
        if (!ok) { text += raw[i++]; continue; }
        char esc[24];
        if (u < 0x10000) std::snprintf(esc, sizeof esc, "\\X2\\%04X\\X0\\", u);
        else std::snprintf(esc, sizeof esc, "\\X2\\%04X%04X\\X0\\", 0xD800 + ((u - 0x10000) >> 10), 0xDC00 + (u & 0x3FF));
        text += esc;
        i += n + 1;
    }
    auto model = std::make_shared<BuildingModel>();
    auto conv = std::make_shared<GeometryConverter>(model);
    try {
        ReaderSTEP().loadModelFromString(text, model);
        conv->convertGeometry();
    } catch (std::exception& e) {
        return fail("cannot read the IFC file " + path + ": " + e.what());
    }
    json meshes = json::array();
    for (auto& [id, shape] : conv->getShapeInputData()) {
        if (shape->m_ifc_object_definition.expired()) continue;
        shared_ptr<IfcObjectDefinition> obj(shape->m_ifc_object_definition);
        std::string cls = obj->className();
        if (cls == "IfcOpeningElement") continue;
        carve::math::Matrix m = shape->getTransform();
        json verts = json::array(), tris = json::array();
        json rgba;
        std::vector<shared_ptr<AppearanceData>> looks = shape->getAppearances();
        for (auto& rep : shape->m_vec_representations)
            for (auto& item : rep->m_vec_item_data) {
                looks.insert(looks.end(), item->m_vec_item_appearances.begin(), item->m_vec_item_appearances.end());
                for (auto* sets : {&item->m_meshsets, &item->m_meshsets_open})
                    for (auto& ms : *sets) {
                        size_t base = verts.size();
                        for (auto& v : ms->vertex_storage) {
                            auto q = m * v.v;
                            verts.push_back({q.x, q.y, q.z});
                        }
                        for (auto* mesh : ms->meshes)
                            for (auto* face : mesh->faces) {  // each face as a fan of triangles
                                std::vector<size_t> ix;
                                auto* e = face->edge;
                                for (size_t k = 0; k < face->n_edges; k++, e = e->next) ix.push_back(base + (e->vert - &ms->vertex_storage[0]));
                                for (size_t k = 2; k < ix.size(); k++) tris.push_back({ix[0], ix[k - 1], ix[k]});
                            }
                    }
            }
        if (tris.empty()) continue;
        for (auto& a : looks)
            if (a && rgba.is_null()) rgba = {a->m_color_diffuse.m_r, a->m_color_diffuse.m_g, a->m_color_diffuse.m_b, a->m_color_diffuse.m_a};
        std::string name;
        if (auto root = dynamic_pointer_cast<IfcRoot>(obj); root && root->m_Name)
            for (size_t i = 0; i < root->m_Name->m_value.size(); i++) {  // UTF-32 (or UTF-16 pairs) to UTF-8
                const std::wstring& w = root->m_Name->m_value;
                auto u = static_cast<uint32_t>(w[i]);
                if (u >= 0xD800 && u < 0xDC00 && i + 1 < w.size() && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
                    u = 0x10000 + ((u - 0xD800) << 10) + (static_cast<uint32_t>(w[++i]) - 0xDC00);
                if (u < 0x80) name += static_cast<char>(u);
                else if (u < 0x800) name += {static_cast<char>(0xC0 | u >> 6), static_cast<char>(0x80 | (u & 0x3F))};
                else if (u < 0x10000) name += {static_cast<char>(0xE0 | u >> 12), static_cast<char>(0x80 | (u >> 6 & 0x3F)), static_cast<char>(0x80 | (u & 0x3F))};
                else name += {static_cast<char>(0xF0 | u >> 18), static_cast<char>(0x80 | (u >> 12 & 0x3F)), static_cast<char>(0x80 | (u >> 6 & 0x3F)), static_cast<char>(0x80 | (u & 0x3F))};
            }
        json mj = {{"class", cls}, {"name", name}, {"vertices", verts}, {"triangles", tris}};
        if (!rgba.is_null()) mj["rgba"] = rgba;
        meshes.push_back(mj);
    }
    if (meshes.empty()) return fail("the IFC file has no product geometry: " + path);
    return out({{"ok", true}, {"units_applied", true}, {"meshes", meshes}});
}

}  // namespace hy
