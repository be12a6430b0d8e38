// Stand-in for the calculation core hy_ffi.dll: a run's 3D scene (a terrain node, the graded
// platform, plain prisms for walls, check dams and ponds, the outflow pond's water level from the
// routing, the slopes' strata, a flood animation, a braced cut's members with their cards), its map package (DEM,
// contours, D8 watershed, flood layers with time frames) and results.terrain (watershed, the
// platform's cut and fill against the DEM). The DEM comes from
// terrain.dem_asc (ESRI ASCII grid), terrain.dem_tif (GeoTIFF, read with libtiff and libgeotiff) or
// the survey points (inverse-distance gridding); relative paths resolve against the project's folder.
// apt: libtiff-dev libgeotiff-dev
// link: -lgeotiff -ltiff
// cflags: -I/usr/include/geotiff
#include "core.h"

#include <geotiffio.h>
#include <tiffio.h>
#include <xtiffio.h>

#include <algorithm>
#include <array>
#include <cmath>
#include <cstring>
#include <fstream>
#include <limits>
#include <map>
#include <queue>
#include <sstream>
#include <stdexcept>

namespace hy {

thread_local std::string g_base_dir;

namespace {

const double kNaN = std::numeric_limits<double>::quiet_NaN();
const int DR[8] = {-1, -1, 0, 1, 1, 1, 0, -1}, DC[8] = {0, 1, 1, 1, 0, -1, -1, -1};

// A raster: (x0, y0) is its lower-left corner, row 0 its northern row, NaN where there is no data.
struct Grid {
    int nc = 0, nr = 0;
    double x0 = 0, y0 = 0, cell = 1;
    std::vector<double> z;
    double cx(int c) const { return x0 + (c + 0.5) * cell; }
    double cy(int r) const { return y0 + (nr - r - 0.5) * cell; }
};

const json& list(const json& o, const char* k) {
    static const json empty = json::array();
    return o.is_object() && o.contains(k) && o[k].is_array() ? o[k] : empty;
}
const json& sub(const json& o, const char* k) {
    static const json empty = json::object();
    return o.is_object() && o.contains(k) && o[k].is_object() ? o[k] : empty;
}
double r3(double v) { return std::round(v * 1000) / 1000; }
std::string fmt(double v) { std::ostringstream s; s << r3(v); return s.str(); }

fs::path resolve(const std::string& p) {
    fs::path f(p);
    return f.is_relative() && !g_base_dir.empty() ? fs::path(g_base_dir) / f : f;
}
[[noreturn]] void not_found(const fs::path& p) { throw std::runtime_error("Could not find file '" + p.string() + "'."); }

// ---- DEM sources ------------------------------------------------------------------------------
Grid read_asc(const fs::path& p) {
    std::ifstream f(p);
    if (!f) not_found(p);
    Grid g;
    double nodata = -9999, xll = 0, yll = 0;
    bool center = false;
    std::string tok;
    std::vector<double> first;
    while (f >> tok) {
        if (!std::isalpha(static_cast<unsigned char>(tok[0]))) { first.push_back(std::stod(tok)); break; }
        std::transform(tok.begin(), tok.end(), tok.begin(), ::tolower);
        double v = 0;
        f >> v;
        if (tok == "ncols") g.nc = static_cast<int>(v);
        else if (tok == "nrows") g.nr = static_cast<int>(v);
        else if (tok == "cellsize") g.cell = v;
        else if (tok == "nodata_value") nodata = v;
        else if (tok == "xllcorner" || tok == "xllcenter") { xll = v; center = tok == "xllcenter"; }
        else if (tok == "yllcorner" || tok == "yllcenter") yll = v;
    }
    size_t n = static_cast<size_t>(std::max(0, g.nc)) * std::max(0, g.nr);
    g.z = first;
    for (double v; g.z.size() < n && f >> v;) g.z.push_back(v);
    if (n == 0 || g.z.size() < n || g.cell <= 0) throw std::runtime_error("DEM 格式錯誤：" + p.string());
    g.z.resize(n);
    for (auto& v : g.z) if (v == nodata) v = kNaN;
    g.x0 = center ? xll - g.cell / 2 : xll;
    g.y0 = center ? yll - g.cell / 2 : yll;
    return g;
}

Grid read_tif(const fs::path& p) {
    if (!fs::exists(p)) not_found(p);
    TIFF* t = XTIFFOpen(p.string().c_str(), "r");
    if (!t) throw std::runtime_error("DEM 格式錯誤：" + p.string());
    uint32_t w = 0, h = 0;
    uint16_t bps = 32, fmt = SAMPLEFORMAT_IEEEFP, spp = 1;
    TIFFGetField(t, TIFFTAG_IMAGEWIDTH, &w);
    TIFFGetField(t, TIFFTAG_IMAGELENGTH, &h);
    TIFFGetFieldDefaulted(t, TIFFTAG_BITSPERSAMPLE, &bps);
    TIFFGetFieldDefaulted(t, TIFFTAG_SAMPLEFORMAT, &fmt);
    TIFFGetFieldDefaulted(t, TIFFTAG_SAMPLESPERPIXEL, &spp);
    // The raster's corner and cell from its georeferencing (tie point and pixel scale).
    double ux = 0, uy = 0, rx = 1, ry = 0;
    GTIF* gt = GTIFNew(t);
    bool geo = gt && GTIFImageToPCS(gt, &ux, &uy) && GTIFImageToPCS(gt, &rx, &ry);
    if (gt) GTIFFree(gt);
    double nodata = kNaN;
    if (const TIFFField* fi = TIFFFindField(t, 42113, TIFF_ANY)) {  // GDAL_NODATA, an ASCII tag
        char* s = nullptr;
        if (!TIFFFieldPassCount(fi)) TIFFGetField(t, 42113, &s);
        else if (TIFFFieldReadCount(fi) == TIFF_VARIABLE2) { uint32_t n; TIFFGetField(t, 42113, &n, &s); }
        else { uint16_t n; TIFFGetField(t, 42113, &n, &s); }
        if (s) nodata = std::atof(s);
    }
    auto sample = [&](const unsigned char* b, size_t i) -> double {
        switch (bps) {
            case 8: return fmt == SAMPLEFORMAT_INT ? reinterpret_cast<const int8_t*>(b)[i] : b[i];
            case 16: return fmt == SAMPLEFORMAT_INT ? reinterpret_cast<const int16_t*>(b)[i] : reinterpret_cast<const uint16_t*>(b)[i];
            case 32: return fmt == SAMPLEFORMAT_IEEEFP ? reinterpret_cast<const float*>(b)[i]
                          : fmt == SAMPLEFORMAT_INT ? reinterpret_cast<const int32_t*>(b)[i] : reinterpret_cast<const uint32_t*>(b)[i];
            case 64: return reinterpret_cast<const double*>(b)[i];
        }
        return kNaN;
    };
    Grid g;
    g.nc = static_cast<int>(w);
    g.nr = static_cast<int>(h);
    g.z.assign(static_cast<size_t>(w) * h, kNaN);
    std::vector<unsigned char> buf;
    if (TIFFIsTiled(t)) {
        uint32_t tw = 1, th = 1;
        TIFFGetField(t, TIFFTAG_TILEWIDTH, &tw);
        TIFFGetField(t, TIFFTAG_TILELENGTH, &th);
        buf.resize(TIFFTileSize(t));
        for (uint32_t y = 0; y < h; y += th)
            for (uint32_t x = 0; x < w; x += tw) {
                if (TIFFReadTile(t, buf.data(), x, y, 0, 0) < 0) continue;
                for (uint32_t r = 0; r < th && y + r < h; ++r)
                    for (uint32_t c = 0; c < tw && x + c < w; ++c)
                        g.z[static_cast<size_t>(y + r) * w + x + c] = sample(buf.data(), (static_cast<size_t>(r) * tw + c) * spp);
            }
    } else {
        buf.resize(TIFFScanlineSize(t));
        for (uint32_t r = 0; r < h; ++r)
            if (TIFFReadScanline(t, buf.data(), r, 0) >= 0)
                for (uint32_t c = 0; c < w; ++c) g.z[static_cast<size_t>(r) * w + c] = sample(buf.data(), static_cast<size_t>(c) * spp);
    }
    XTIFFClose(t);
    if (!geo || rx <= ux || w == 0 || h == 0) throw std::runtime_error("GeoTIFF 無地理參考：" + p.string());
    g.cell = rx - ux;
    g.x0 = ux;
    g.y0 = uy - h * g.cell;
    for (auto& v : g.z) if (!std::isfinite(v) || v == nodata) v = kNaN;
    return g;
}

// Survey points [x, y, z] gridded at cell_size_m by inverse squared distance.
Grid grid_points(const std::vector<std::array<double, 3>>& pts, double cell) {
    if (pts.size() < 3) throw std::runtime_error("請提供測點 points_csv 或 points");
    double xmin = 1e300, xmax = -1e300, ymin = 1e300, ymax = -1e300;
    for (auto& p : pts) { xmin = std::min(xmin, p[0]); xmax = std::max(xmax, p[0]); ymin = std::min(ymin, p[1]); ymax = std::max(ymax, p[1]); }
    cell = std::max({cell, (xmax - xmin) / 200, (ymax - ymin) / 200, 1e-3});
    Grid g;
    g.cell = cell;
    g.nc = static_cast<int>((xmax - xmin) / cell) + 1;
    g.nr = static_cast<int>((ymax - ymin) / cell) + 1;
    g.x0 = xmin - cell / 2;
    g.y0 = ymin - cell / 2;
    g.z.resize(static_cast<size_t>(g.nc) * g.nr);
    for (int r = 0; r < g.nr; ++r)
        for (int c = 0; c < g.nc; ++c) {
            double sw = 0, sz = 0, x = g.cx(c), y = g.cy(r);
            for (auto& p : pts) {
                double w = 1 / ((x - p[0]) * (x - p[0]) + (y - p[1]) * (y - p[1]) + 1e-9);
                sw += w;
                sz += w * p[2];
            }
            g.z[static_cast<size_t>(r) * g.nc + c] = sz / sw;
        }
    return g;
}

std::vector<std::array<double, 3>> read_points(const json& terr) {
    std::vector<std::array<double, 3>> pts;
    for (auto& p : list(terr, "points"))
        if (p.is_array() && p.size() >= 3 && p[0].is_number() && p[1].is_number() && p[2].is_number())
            pts.push_back({p[0].get<double>(), p[1].get<double>(), p[2].get<double>()});
    if (pts.empty() && terr.contains("points_csv") && terr["points_csv"].is_string()) {
        fs::path f = resolve(terr["points_csv"].get<std::string>());
        std::ifstream in(f);
        if (!in) not_found(f);
        for (std::string line; std::getline(in, line);) {
            std::replace_if(line.begin(), line.end(), [](char ch) { return ch == ',' || ch == ';' || ch == '\t'; }, ' ');
            std::istringstream ls(line);
            std::array<double, 3> p;
            if (ls >> p[0] >> p[1] >> p[2]) pts.push_back(p);
        }
    }
    return pts;
}

Grid load_dem(const json& terr, std::string& source) {
    bool asc = terr.contains("dem_asc"), tif = terr.contains("dem_tif");
    if (asc && tif) throw std::runtime_error("dem_asc 與 dem_tif 請擇一");
    if (asc || tif) {
        source = text(terr, asc ? "dem_asc" : "dem_tif", "");
        return asc ? read_asc(resolve(source)) : read_tif(resolve(source));
    }
    source = "points";
    return grid_points(read_points(terr), num(terr, "cell_size_m", 2.0));
}

// Block mean of a row-major raster by `s` cells a side (NaN cells left out).
std::vector<double> block_mean(const std::vector<double>& v, int nc, int nr, int s) {
    int oc = (nc + s - 1) / s, orr = (nr + s - 1) / s;
    std::vector<double> o(static_cast<size_t>(oc) * orr, kNaN);
    for (int r = 0; r < orr; ++r)
        for (int c = 0; c < oc; ++c) {
            double sum = 0;
            int n = 0;
            for (int i = r * s; i < std::min(nr, r * s + s); ++i)
                for (int j = c * s; j < std::min(nc, c * s + s); ++j)
                    if (double x = v[static_cast<size_t>(i) * nc + j]; !std::isnan(x)) { sum += x; ++n; }
            if (n) o[static_cast<size_t>(r) * oc + c] = sum / n;
        }
    return o;
}
int step_for(const Grid& g, int maxSide) { return std::max(1, (std::max(g.nc, g.nr) + maxSide - 1) / maxSide); }
Grid coarsen(const Grid& g, int s) {
    if (s <= 1) return g;
    Grid o = g;
    o.nc = (g.nc + s - 1) / s;
    o.nr = (g.nr + s - 1) / s;
    o.cell = g.cell * s;
    o.y0 = g.y0 + g.nr * g.cell - o.nr * o.cell;  // the northern edge stays where it was
    o.z = block_mean(g.z, g.nc, g.nr, s);
    return o;
}

json grid_json(const Grid& g) {
    json z = json::array();
    for (double v : g.z) z.push_back(r3(v));  // NaN is written as null
    return {{"ncols", g.nc}, {"nrows", g.nr}, {"x0", g.x0}, {"y0", g.y0}, {"cell", g.cell}, {"z", z}};
}

// ---- flow: depressions filled (priority flood), D8 directions, accumulation --------------------
struct Flow {
    std::vector<double> filled;
    std::vector<int> down;    // downstream cell, -1 at the edge or on no data
    std::vector<int> order;   // valid cells from the highest filled level down
    std::vector<double> acc;  // contributing cells
};

Flow flow_of(const Grid& g) {
    size_t n = g.z.size();
    Flow f;
    f.filled = g.z;
    f.down.assign(n, -1);
    std::vector<char> seen(n, 0);
    using Item = std::pair<double, int>;
    std::priority_queue<Item, std::vector<Item>, std::greater<Item>> pq;
    auto valid = [&](int r, int c) { return r >= 0 && r < g.nr && c >= 0 && c < g.nc && !std::isnan(g.z[static_cast<size_t>(r) * g.nc + c]); };
    for (int r = 0; r < g.nr; ++r)
        for (int c = 0; c < g.nc; ++c) {
            if (!valid(r, c)) continue;
            bool edge = false;
            for (int k = 0; k < 8; ++k) edge = edge || !valid(r + DR[k], c + DC[k]);
            if (edge) { int i = r * g.nc + c; seen[i] = 1; pq.push({g.z[i], i}); }
        }
    while (!pq.empty()) {
        auto [z, i] = pq.top();
        pq.pop();
        f.order.push_back(i);
        int r = i / g.nc, c = i % g.nc;
        for (int k = 0; k < 8; ++k) {
            int rr = r + DR[k], cc = c + DC[k];
            if (!valid(rr, cc)) continue;
            int j = rr * g.nc + cc;
            if (seen[j]) continue;
            seen[j] = 1;
            f.filled[j] = std::max(g.z[j], z + 1e-4);
            f.down[j] = i;  // the cell it was reached from drains it
            pq.push({f.filled[j], j});
        }
    }
    // Steepest descent where one is steeper than the fill path.
    for (int i : f.order) {
        int r = i / g.nc, c = i % g.nc;
        double best = 0;
        for (int k = 0; k < 8; ++k) {
            int rr = r + DR[k], cc = c + DC[k];
            if (!valid(rr, cc)) continue;
            int j = rr * g.nc + cc;
            double s = (f.filled[i] - f.filled[j]) / (g.cell * (k % 2 ? std::sqrt(2.0) : 1.0));
            if (s > best) { best = s; f.down[i] = j; }
        }
    }
    std::reverse(f.order.begin(), f.order.end());
    f.acc.assign(n, 0);
    for (int i : f.order) {
        f.acc[i] += 1;
        if (f.down[i] >= 0) f.acc[f.down[i]] += f.acc[i];
    }
    return f;
}

double step_len(const Grid& g, int i, int j) {
    return (i / g.nc != j / g.nc && i % g.nc != j % g.nc ? std::sqrt(2.0) : 1.0) * g.cell;
}

// The watershed of the outlet (terrain.outlet [x, y], snapped to the largest flow within three
// cells; without one, the cell of largest flow): its boundary ring, longest flow path and figures.
json watershed(const Grid& g, const Flow& f, const json& terr, std::vector<std::string>& notes) {
    int best = -1;
    const json& o = list(terr, "outlet");
    if (o.size() >= 2 && o[0].is_number() && o[1].is_number()) {
        int c0 = static_cast<int>(std::floor((o[0].get<double>() - g.x0) / g.cell));
        int r0 = g.nr - 1 - static_cast<int>(std::floor((o[1].get<double>() - g.y0) / g.cell));
        for (int r = r0 - 3; r <= r0 + 3; ++r)
            for (int c = c0 - 3; c <= c0 + 3; ++c)
                if (r >= 0 && r < g.nr && c >= 0 && c < g.nc && !std::isnan(g.z[r * g.nc + c]) && (best < 0 || f.acc[r * g.nc + c] > f.acc[best]))
                    best = r * g.nc + c;
        if (best < 0) notes.push_back("集水區出口不在 DEM 範圍內");
    } else {
        for (int i : f.order) if (best < 0 || f.acc[i] > f.acc[best]) best = i;
        if (best >= 0) notes.push_back("未設定 terrain.outlet：集水區出口取流量累積最大之格");
    }
    if (best < 0) return nullptr;
    std::vector<char> in(g.z.size(), 0);
    std::vector<double> dist(g.z.size(), 0);
    in[best] = 1;
    int far = best;
    for (auto it = f.order.rbegin(); it != f.order.rend(); ++it) {  // downstream cells come first
        int i = *it, d = f.down[i];
        if (i == best || d < 0 || !in[d]) continue;
        in[i] = 1;
        dist[i] = dist[d] + step_len(g, i, d);
        if (dist[i] > dist[far]) far = i;
    }
    // Boundary edges run counter-clockwise around the cells; corner (r, c) is the north-west corner.
    std::multimap<long, long> edges;
    auto key = [&](int r, int c) { return static_cast<long>(r) * (g.nc + 1) + c; };
    auto inside = [&](int r, int c) { return r >= 0 && r < g.nr && c >= 0 && c < g.nc && in[r * g.nc + c]; };
    double cells = 0;
    for (int r = 0; r < g.nr; ++r)
        for (int c = 0; c < g.nc; ++c) {
            if (!in[r * g.nc + c]) continue;
            ++cells;
            if (!inside(r + 1, c)) edges.insert({key(r + 1, c), key(r + 1, c + 1)});
            if (!inside(r, c + 1)) edges.insert({key(r + 1, c + 1), key(r, c + 1)});
            if (!inside(r - 1, c)) edges.insert({key(r, c + 1), key(r, c)});
            if (!inside(r, c - 1)) edges.insert({key(r, c), key(r + 1, c)});
        }
    std::vector<long> ring;
    while (!edges.empty()) {
        std::vector<long> cur;
        auto it = edges.begin();
        long start = it->first;
        while (it != edges.end()) {
            cur.push_back(it->first);
            long next = it->second;
            edges.erase(it);
            if (next == start) break;
            it = edges.find(next);
        }
        if (cur.size() > ring.size()) ring = cur;
    }
    json jr = json::array(), jf = json::array();
    for (long k : ring) jr.push_back({g.x0 + (k % (g.nc + 1)) * g.cell, g.y0 + (g.nr - k / (g.nc + 1)) * g.cell});
    for (int i = far;; i = f.down[i]) {
        jf.push_back({g.cx(i % g.nc), g.cy(i / g.nc)});
        if (i == best || f.down[i] < 0) break;
    }
    double len = dist[far], drop = g.z[far] - g.z[best];
    return {{"ring", jr}, {"flowpath", jf}, {"outlet", {g.cx(best % g.nc), g.cy(best / g.nc)}},
            {"area_ha", r3(cells * g.cell * g.cell / 1e4)}, {"longest_path_m", r3(len)}, {"drop_m", r3(drop)},
            {"mean_slope_pct", len > 0 ? r3(drop / len * 100) : 0.0}};
}

// Contour segments (marching squares over the cell centres); every fifth level is major.
json contours(const Grid& g, double interval) {
    double lo = 1e300, hi = -1e300;
    for (double v : g.z) if (!std::isnan(v)) { lo = std::min(lo, v); hi = std::max(hi, v); }
    json out = json::array();
    if (!(hi > lo)) return out;
    if (interval <= 0) {
        double raw = (hi - lo) / 10, mag = std::pow(10, std::floor(std::log10(raw))), m = raw / mag;
        interval = (m < 1.5 ? 1 : m < 3 ? 2 : m < 7 ? 5 : 10) * mag;
    }
    for (double lv = std::ceil(lo / interval) * interval; lv <= hi; lv += interval) {
        bool major = std::llround(lv / interval) % 5 == 0;
        for (int r = 0; r + 1 < g.nr; ++r)
            for (int c = 0; c + 1 < g.nc; ++c) {
                int rc[4][2] = {{r, c}, {r, c + 1}, {r + 1, c + 1}, {r + 1, c}};
                double z[4];
                bool ok = true;
                for (int k = 0; k < 4; ++k) ok = ok && !std::isnan(z[k] = g.z[rc[k][0] * g.nc + rc[k][1]]);
                if (!ok) continue;
                json pts = json::array();
                for (int k = 0; k < 4; ++k) {
                    int m = (k + 1) % 4;
                    if ((z[k] >= lv) == (z[m] >= lv)) continue;
                    double t = (lv - z[k]) / (z[m] - z[k]);
                    pts.push_back({r3(g.cx(rc[k][1]) + t * (g.cx(rc[m][1]) - g.cx(rc[k][1]))),
                                   r3(g.cy(rc[k][0]) + t * (g.cy(rc[m][0]) - g.cy(rc[k][0])))});
                }
                for (size_t k = 0; k + 1 < pts.size(); k += 2) out.push_back({{"major", major}, {"pts", {pts[k], pts[k + 1]}}});
            }
    }
    return out;
}

// ---- flood: SCS-CN runoff of the input's hyetograph, routed down the D8 paths ---------------------
bool in_ring(const json& ring, double x, double y) {
    bool in = false;
    for (size_t i = 0, j = ring.size() - 1; i < ring.size(); j = i++) {
        double xi = ring[i][0].get<double>(), yi = ring[i][1].get<double>(), xj = ring[j][0].get<double>(), yj = ring[j][1].get<double>();
        if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) in = !in;
    }
    return in;
}

// Each output time: the runoff rate of the last rain step on every cell (SCS curve number, the
// site's pre/post CN inside flood2d.site_polygon), summed down the flow paths; depth from Manning's
// formula for a cell-wide sheet, speed = q / h along the flow direction.
json flood_package(const json& fl, const Grid& g, const Flow& f, std::vector<std::vector<double>>& postFrames) {
    std::vector<double> rain;
    for (auto& v : list(fl, "rain_mm_hr")) if (v.is_number()) rain.push_back(v.get<double>());
    if (rain.empty()) return nullptr;
    double dtr = num(fl, "rain_dt_min", 10) * 60, start = num(fl, "start_hr", 0) * 3600;
    double dur = num(fl, "duration_hr", rain.size() * dtr / 3600) * 3600, dto = num(fl, "output_interval_min", dtr / 60) * 60;
    if (dtr <= 0 || dto <= 0) return nullptr;
    int frames = std::min(25, static_cast<int>(dur / dto) + 1);
    const json& site = list(fl, "site_polygon");
    double cnOut = num(fl, "cn", 75), nOut = num(fl, "manning_n", 0.035);
    auto rainDepth = [&](double t) {  // cumulative mm at storm time t (s)
        double p = 0;
        for (size_t k = 0; k < rain.size() && t > k * dtr; ++k) p += rain[k] * std::min(dtr, t - k * dtr) / 3600;
        return p;
    };
    auto runoff = [](double p, double cn) {
        double s = 25400 / std::clamp(cn, 1.0, 100.0) - 254, ia = 0.2 * s;
        return p > ia ? (p - ia) * (p - ia) / (p - ia + s) : 0.0;
    };
    size_t n = g.z.size();
    std::vector<char> onSite(n, 0);
    if (site.size() >= 3)
        for (size_t i = 0; i < n; ++i) onSite[i] = in_ring(site, g.cx(i % g.nc), g.cy(i / g.nc));
    json cases = json::array(), ts = json::array();
    for (int k = 0; k < frames; ++k) ts.push_back(k * dto);
    for (const char* key : {"pre", "post"}) {
        const json& sc = sub(fl, key);
        double cnIn = num(sc, "cn", cnOut), nIn = num(sc, "manning_n", nOut);
        std::vector<double> maxD(n, 0), maxS(n, 0), q(n);
        json maxV = json::array(), jframes = json::array();
        std::vector<std::array<double, 2>> vel(n, {0, 0});
        for (int k = 0; k < frames; ++k) {
            double t = start + k * dto, p1 = rainDepth(t), p0 = rainDepth(t - dtr);
            double qIn = (runoff(p1, cnIn) - runoff(p0, cnIn)) / 1000 / dtr * g.cell * g.cell;
            double qOut = (runoff(p1, cnOut) - runoff(p0, cnOut)) / 1000 / dtr * g.cell * g.cell;
            std::fill(q.begin(), q.end(), 0.0);
            for (int i : f.order) {
                q[i] += onSite[i] ? qIn : qOut;
                if (f.down[i] >= 0) q[f.down[i]] += q[i];
            }
            std::vector<double> h(n, kNaN);
            for (int i : f.order) {
                int d = f.down[i];
                double s = d >= 0 ? std::max(1e-3, (f.filled[i] - f.filled[d]) / step_len(g, i, d)) : 1e-3;
                double qu = q[i] / g.cell;
                h[i] = std::pow((onSite[i] ? nIn : nOut) * qu / std::sqrt(s), 0.6);
                double v = h[i] > 1e-6 ? qu / h[i] : 0;
                maxD[i] = std::max(maxD[i], h[i]);
                if (v > maxS[i] && d >= 0) {
                    maxS[i] = v;
                    double dx = (d % g.nc) - (i % g.nc), dy = (i / g.nc) - (d / g.nc), l = std::hypot(dx, dy);
                    vel[i] = {r3(v * dx / l), r3(v * dy / l)};
                }
            }
            json fr = json::array();
            for (double v : h) fr.push_back(r3(v));
            jframes.push_back(fr);
            if (std::string(key) == "post") postFrames.push_back(h);
        }
        json jd = json::array(), js = json::array();
        for (size_t i = 0; i < n; ++i) {
            bool ok = !std::isnan(g.z[i]);
            jd.push_back(ok ? r3(maxD[i]) : kNaN);
            js.push_back(ok ? r3(maxS[i]) : kNaN);
            maxV.push_back({vel[i][0], vel[i][1]});
        }
        cases.push_back({{"key", key}, {"name", std::string(key) == "pre" ? "開發前" : "開發後"}, {"max_depth", jd},
                         {"max_speed", js}, {"max_vel", maxV}, {"frames", jframes}, {"t_s", ts}});
    }
    json pkg = {{"grid", grid_json(g)}, {"site", site}, {"start_s", start}, {"interval_s", dto}, {"cases", cases}};
    if (fl.contains("increase_tolerance_m")) pkg["tolerance_m"] = num(fl, "increase_tolerance_m", 0);
    return pkg;
}

// ---- scene nodes --------------------------------------------------------------------------------
json node(const std::string& name, double ox, double oy, double oz, const std::vector<double>& rgba,
          const json& verts, const json& tris) {
    return {{"name", name}, {"origin", {ox, oy, oz}}, {"rotation_z_deg", 0.0}, {"rgba", rgba},
            {"mesh", {{"vertices", verts}, {"triangles", tris}}}};
}

// The triangles of a convex section of n vertices from b, extruded: both caps (fans) and the sides,
// its far copy's vertices from b + n.
void cap_and_sides(json& t, int b, int n) {
    for (int i = 1; i + 1 < n; ++i) {
        t.push_back({b, b + i, b + i + 1});
        t.push_back({b + n, b + n + i + 1, b + n + i});
    }
    for (int i = 0; i < n; ++i) {
        int j = (i + 1) % n;
        t.push_back({b + i, b + n + i, b + n + j});
        t.push_back({b + i, b + n + j, b + j});
    }
}

// Convex cross-sections [x, z] extruded along y by `len`, as one mesh.
json prism(const std::string& name, double ox, double oy, double oz, const std::vector<double>& rgba,
           const std::vector<std::vector<std::array<double, 2>>>& pieces, double len) {
    json v = json::array(), t = json::array();
    for (auto& p : pieces) {
        int b = static_cast<int>(v.size()), n = static_cast<int>(p.size());
        for (double y : {0.0, len})
            for (auto& q : p) v.push_back({r3(q[0]), y, r3(q[1])});
        cap_and_sides(t, b, n);
    }
    return node(name, ox, oy, oz, rgba, v, t);
}

// A grid mesh over the cell centres, heights `z` (`fill` where NaN); cells without data leave holes.
json grid_node(const std::string& name, const Grid& g, const std::vector<double>& rgba, const std::vector<double>& z, double fill) {
    json v = json::array(), t = json::array();
    for (int r = 0; r < g.nr; ++r)
        for (int c = 0; c < g.nc; ++c) {
            double h = z[r * g.nc + c];
            v.push_back({r3((c + 0.5) * g.cell), r3((g.nr - r - 0.5) * g.cell), r3(std::isnan(h) ? fill : h)});
        }
    for (int r = 0; r + 1 < g.nr; ++r)
        for (int c = 0; c + 1 < g.nc; ++c) {
            int a = r * g.nc + c, b = a + 1, d = a + g.nc, e = d + 1;
            if (std::isnan(g.z[a]) || std::isnan(g.z[b]) || std::isnan(g.z[d]) || std::isnan(g.z[e])) continue;
            t.push_back({d, e, b});
            t.push_back({d, b, a});
        }
    return node(name, g.x0, g.y0, 0, rgba, v, t);
}

double interp(const json& line, double x) {  // a polyline [[x, z], ...] at x, held flat past its ends
    double z = kNaN;
    for (size_t i = 0; i < line.size(); ++i) {
        double xi = line[i][0].get<double>(), zi = line[i][1].get<double>();
        if (i == 0 || x >= xi) z = zi;
        if (i + 1 < line.size() && x >= xi && x <= line[i + 1][0].get<double>()) {
            double xj = line[i + 1][0].get<double>();
            return xj > xi ? zi + (line[i + 1][1].get<double>() - zi) * (x - xi) / (xj - xi) : zi;
        }
    }
    return z;
}

bool is_line(const json& l) {
    if (!l.is_array() || l.size() < 2) return false;
    for (auto& p : l) if (!p.is_array() || p.size() < 2 || !p[0].is_number() || !p[1].is_number()) return false;
    return true;
}

const std::vector<double> kTerrain = {0.45, 0.62, 0.38, 1}, kConcrete = {0.74, 0.74, 0.72, 1},
                          kDam = {0.62, 0.6, 0.56, 1}, kPond = {0.55, 0.5, 0.42, 1}, kGrade = {0.7, 0.65, 0.55, 1}, kWater = {0.2, 0.45, 0.85, 0.6};

// ---- braced cuts: each [[scene.braced_cuts_3d]] layout with its [[geotech.braced_cuts]] design --
// The diaphragm wall, cap beam, walers, struts and corner braces per strut level, king posts and
// waler brackets as plain prisms, and a member card per strut, corner brace, waler and king post.
// Strut loads by the apparent earth pressure p = 0.65·Ka·γ·H over each level's tributary height;
// allowable loads as plain steel area × fa (0.6·Fy, Fy = 245 MPa); D/C = N_u / N_all.
using V3 = std::array<double, 3>;
using Piece = std::vector<std::array<double, 2>>;
const double kFa = 0.6 * 245;
const std::vector<double> kSteel = {0.55, 0.58, 0.62, 1};

V3 at(const V3& p, const V3& a, double s, const V3& b = {0, 0, 0}, double t = 0) {
    return {p[0] + a[0] * s + b[0] * t, p[1] + a[1] * s + b[1] * t, p[2] + a[2] * s + b[2] * t};
}
Piece rect(double u0, double v0, double u1, double v1) { return {{u0, v0}, {u1, v0}, {u1, v1}, {u0, v1}}; }

// Convex cross-sections in (e1, e2) swept from p0 to p1, as one mesh relative to `o`.
json sweep(const std::string& name, const std::vector<double>& rgba, const V3& o, const V3& p0, const V3& p1,
           const V3& e1, const V3& e2, const std::vector<Piece>& pieces) {
    json v = json::array(), t = json::array();
    for (auto& p : pieces) {
        int b = static_cast<int>(v.size()), n = static_cast<int>(p.size());
        for (const V3* e : {&p0, &p1})
            for (auto& q : p) {
                V3 w = at(*e, e1, q[0], e2, q[1]);
                v.push_back({r3(w[0] - o[0]), r3(w[1] - o[1]), r3(w[2] - o[2])});
            }
        cap_and_sides(t, b, n);
    }
    return node(name, o[0], o[1], o[2], rgba, v, t);
}

// A steel section "300x300" or "H300x300x10x15" (mm): depth, width, web and flange thickness
// (h/30 and b/20 when not given), in metres.
struct Sec {
    double h = 0.3, b = 0.3, tw = 0.01, tf = 0.015;
    std::string label;
    double area_mm2() const { return (2 * b * tf + (h - 2 * tf) * tw) * 1e6; }
    std::vector<Piece> pieces() const {
        return {rect(-b / 2, h / 2 - tf, b / 2, h / 2), rect(-b / 2, -h / 2, b / 2, -h / 2 + tf), rect(-tw / 2, -h / 2 + tf, tw / 2, h / 2 - tf)};
    }
};
Sec section_of(const std::string& s) {
    std::vector<double> n;
    for (size_t i = 0; i < s.size();)
        if (std::isdigit(static_cast<unsigned char>(s[i]))) { size_t k; n.push_back(std::stod(s.substr(i), &k)); i += k; } else ++i;
    Sec c;
    if (n.size() >= 2) c = {n[0] / 1000, n[1] / 1000, (n.size() > 2 ? n[2] : n[0] / 30) / 1000, (n.size() > 3 ? n[3] : n[1] / 20) / 1000};
    c.label = !s.empty() && std::isdigit(static_cast<unsigned char>(s[0])) ? "H" + s : s.empty() ? "H300x300" : s;
    return c;
}

void add_braced_cuts(const json& doc, json& nodes, json& members, json& legends, json& checks) {
    const json* layouts = find(doc, "scene.braced_cuts_3d");
    const json* designs = find(doc, "geotech.braced_cuts");
    if (!layouts || !layouts->is_array() || !designs || !designs->is_array()) return;
    double dcMin = 1e300, dcMax = -1e300;
    for (size_t li = 0; li < layouts->size(); ++li) {
        const json& L = (*layouts)[li];
        const json& poly = list(L, "polygon");
        std::string dn = text(L, "design", "");
        size_t di = 0;
        while (di < designs->size() && text((*designs)[di], "name", "") != dn) ++di;
        if (!is_line(poly) || poly.size() < 3 || di == designs->size()) continue;
        const json& D = (*designs)[di];
        std::string nm = dn.empty() ? "E" + std::to_string(li + 1) : dn, path = "geotech.braced_cuts." + std::to_string(di);
        double H = num(D, "depth_m", 6), gamma = num(D, "gamma", 18), phi = num(sub(D, "soil"), "phi", 30);
        double tphi = std::tan((45 - phi / 2) * std::acos(-1.0) / 180), ka = num(sub(D, "soil"), "ka", tphi * tphi);
        double p = 0.65 * ka * gamma * H, s = num(D, "strut_spacing_m", 4);
        Sec ss = section_of(text(sub(D, "strut"), "section", "300x300")), ws = section_of(text(sub(D, "waler"), "section", "350x350"));
        double nAll = std::round(ss.area_mm2() * kFa / 10) / 100;
        std::vector<double> lv;
        for (auto& z : list(D, "strut_levels_m")) if (z.is_number()) lv.push_back(z.get<double>());
        std::sort(lv.begin(), lv.end());

        double g = num(L, "ground_elev", 0), t = num(L, "wall_thickness_m", 0.8), tip = num(L, "wall_tip_depth_m", 2 * H);
        const json& cap = list(L, "cap_beam_size_m");
        double cb = cap.size() == 2 ? cap[0].get<double>() : t + 0.2, ch = cap.size() == 2 ? cap[1].get<double>() : 0.8;
        double off = num(L, "corner_brace_offset_m", 0), bs = num(L, "bracket_spacing_m", 0), wh = ws.h;
        std::vector<V3> P;
        double area2 = 0;
        for (auto& q : poly) P.push_back({q[0].get<double>(), q[1].get<double>(), g});
        size_t n = P.size();
        for (size_t i = 0; i < n; ++i) area2 += P[i][0] * P[(i + 1) % n][1] - P[(i + 1) % n][0] * P[i][1];
        const V3 o = P[0], up = {0, 0, 1};
        std::vector<V3> dir(n), in(n);   // each edge's unit direction and inward normal
        std::vector<double> len(n);
        for (size_t i = 0; i < n; ++i) {
            const V3 &a = P[i], &b = P[(i + 1) % n];
            len[i] = std::hypot(b[0] - a[0], b[1] - a[1]);
            dir[i] = {(b[0] - a[0]) / len[i], (b[1] - a[1]) / len[i], 0};
            in[i] = area2 > 0 ? V3{-dir[i][1], dir[i][0], 0} : V3{dir[i][1], -dir[i][0], 0};
        }
        auto member = [&](const std::string& id, const std::string& node, const std::string& kind, int level, const Sec& sec,
                          double nu, double nall, const json& basis, const std::string& note) {
            json m = {{"member_id", id}, {"node_name", node}, {"kind", kind}, {"level_index", level}, {"pieces", 1},
                      {"section_label", sec.label}, {"n_u_kn", nullptr}, {"n_all_kn", nullptr}, {"dc", nullptr},
                      {"status", "undetermined"}, {"basis", basis}, {"note", note}};
            if (nu > 0) {
                double dc = std::round(nu / nall * 1000) / 1000;
                m["n_u_kn"] = nu;
                m["n_all_kn"] = nall;
                m["dc"] = dc;
                m["status"] = dc <= 1 ? "pass" : "fail";
                dcMin = std::min(dcMin, dc);
                dcMax = std::max(dcMax, dc);
                nodes.back()["stress_ratio"] = dc;
            }
            members.push_back(m);
        };

        // The wall (outside the polygon, from its tip to the cap beam) and the cap beam on top.
        for (size_t i = 0; i < n; ++i) {
            V3 a = at(P[i], dir[i], -t), b = at(P[(i + 1) % n], dir[i], t);
            std::string k = " " + nm + "-" + std::to_string(i + 1);
            nodes.push_back(sweep("連續壁" + k, kConcrete, o, a, b, in[i], up, {rect(-t, -tip, 0, -ch)}));
            nodes.push_back(sweep("壓頂梁" + k, kConcrete, o, a, b, in[i], up, {rect(-(t + cb) / 2, -ch, (cb - t) / 2, 0)}));
        }
        // Per strut level: walers along the wall, struts across the shorter way at the spacing,
        // corner braces `off` from each convex corner, and brackets under the walers.
        V3 u = dir[0], v = in[0];
        double u0 = 1e300, u1 = -1e300, v0 = 1e300, v1 = -1e300;
        for (auto& q : P) {
            double pu = (q[0] - o[0]) * u[0] + (q[1] - o[1]) * u[1], pv = (q[0] - o[0]) * v[0] + (q[1] - o[1]) * v[1];
            u0 = std::min(u0, pu); u1 = std::max(u1, pu); v0 = std::min(v0, pv); v1 = std::max(v1, pv);
        }
        if (u1 - u0 < v1 - v0) { std::swap(u, v); std::swap(u0, v0); std::swap(u1, v1); }
        for (size_t k = 0; k < lv.size(); ++k) {
            double top = k ? (lv[k - 1] + lv[k]) / 2 : 0, bot = k + 1 < lv.size() ? (lv[k] + lv[k + 1]) / 2 : H, h = bot - top;
            double nu = std::round(p * h * s * 100) / 100;
            std::string lk = " " + nm + " L" + std::to_string(k + 1);
            json basis = {"p = 0.65·Ka·γ·H = 0.65×" + fmt(ka) + "×" + fmt(gamma) + "×" + fmt(H) + " = " + fmt(p) + " kPa",
                          "N_u = p·h·s = " + fmt(p) + "×" + fmt(h) + "×" + fmt(s) + " = " + fmt(nu) + " kN",
                          "N_all = As·fa = " + fmt(ss.area_mm2()) + " mm²×" + fmt(kFa) + " MPa = " + fmt(nAll) + " kN"};
            int ns = 0;
            for (double c = u0 + s; c < u1 - 1e-6; c += s) {
                double tmin = 1e300, tmax = -1e300;
                for (size_t i = 0; i < n; ++i) {
                    const V3 &a = P[i], &b = P[(i + 1) % n];
                    double pa = (a[0] - o[0]) * u[0] + (a[1] - o[1]) * u[1], pb = (b[0] - o[0]) * u[0] + (b[1] - o[1]) * u[1];
                    if (std::abs(pb - pa) < 1e-9 || (c - pa) * (c - pb) > 0) continue;
                    V3 x = at(a, {b[0] - a[0], b[1] - a[1], 0}, (c - pa) / (pb - pa));
                    double tv = (x[0] - o[0]) * v[0] + (x[1] - o[1]) * v[1];
                    tmin = std::min(tmin, tv); tmax = std::max(tmax, tv);
                }
                if (tmax - tmin <= 2 * wh) continue;
                V3 base = at(o, u, c, up, -lv[k]);
                std::string id = "S" + std::to_string(k + 1) + "-" + std::to_string(++ns), name = "內撐" + lk + "-" + std::to_string(ns);
                nodes.push_back(sweep(name, kSteel, o, at(base, v, tmin + wh), at(base, v, tmax - wh), u, up, ss.pieces()));
                member(id, name, "strut", static_cast<int>(k + 1), ss, nu, nAll, basis, "");
            }
            double cbMax = 0;
            for (size_t i = 0; off > 0 && i < n; ++i) {
                size_t pi = (i + n - 1) % n;
                double cross = dir[pi][0] * dir[i][1] - dir[pi][1] * dir[i][0];
                if (cross * area2 <= 0) continue;   // a reflex corner has no brace
                V3 a = at(at(P[i], dir[pi], -off, in[pi], wh), up, -lv[k]), b = at(at(P[i], dir[i], off, in[i], wh), up, -lv[k]);
                double bl = std::hypot(b[0] - a[0], b[1] - a[1]);
                V3 bd = {(b[0] - a[0]) / bl, (b[1] - a[1]) / bl, 0};
                double cosb = std::abs(bd[0] * in[pi][0] + bd[1] * in[pi][1]);
                double cn = std::round(p * h * off / std::max(cosb, 0.1) * 100) / 100;
                std::string name = "角撐" + lk + "-" + std::to_string(i + 1);
                nodes.push_back(sweep(name, kSteel, o, a, b, {-bd[1], bd[0], 0}, up, ss.pieces()));
                member("CB" + std::to_string(k + 1) + "-" + std::to_string(i + 1), name, "corner_brace", static_cast<int>(k + 1), ss, cn, nAll,
                       {basis[0], "N_u = p·h·a / cosβ = " + fmt(p) + "×" + fmt(h) + "×" + fmt(off) + " / " + fmt(cosb) + " = " + fmt(cn) + " kN", basis[2]}, "");
                cbMax = std::max(cbMax, cn);
            }
            for (size_t i = 0; i < n; ++i) {
                V3 a = at(P[i], in[i], wh / 2, up, -lv[k]), b = at(P[(i + 1) % n], in[i], wh / 2, up, -lv[k]);
                std::string name = "圍令" + lk + "-" + std::to_string(i + 1);
                nodes.push_back(sweep(name, kSteel, o, a, b, in[i], up, ws.pieces()));
                member("W" + std::to_string(k + 1) + "-" + std::to_string(i + 1), name, "waler", static_cast<int>(k + 1), ws, 0, 0, json::array(),
                       "圍令受彎，本核心未檢核");
                for (int j = 1; bs > 0 && j * bs < len[i] - 1e-6; ++j)
                    nodes.push_back(sweep("型鋼托架" + lk + "-" + std::to_string(i + 1) + "-" + std::to_string(j), kSteel, o,
                                          at(P[i], dir[i], j * bs - 0.15, up, -lv[k]), at(P[i], dir[i], j * bs + 0.15, up, -lv[k]), in[i], up,
                                          {rect(0, -wh / 2 - 0.3, wh, -wh / 2)}));
            }
            auto row = [&](const std::string& zh, const std::string& en, const std::string& ja, const std::string& code, double nu) {
                double dc = nu / nAll;
                std::string d = fmt(nu) + " kN ≤ " + fmt(nAll) + " kN（D/C = " + fmt(dc) + "）";
                checks.push_back({{"verdict", dc <= 1 ? "OK" : "NG"}, {"group", "深開挖支撐"}, {"group_en", "Braced cuts"}, {"group_ja", "切梁式土留め"},
                                  {"item", nm + " 第 " + std::to_string(k + 1) + " 階" + zh + "軸力"}, {"item_en", nm + " level " + std::to_string(k + 1) + " " + en + " axial force"},
                                  {"item_ja", nm + " 第 " + std::to_string(k + 1) + " 段" + ja + "軸力"}, {"detail", d}, {"detail_en", d}, {"detail_ja", d},
                                  {"code", "geotech.braced_cut." + code}, {"category", "geotech"}, {"value", r3(dc)}, {"op", "le"}, {"limit", 1.0},
                                  {"unit", ""}, {"paths", {path}}});
            };
            if (ns) row("內撐", "strut", "切梁", "strut", nu);
            if (cbMax > 0) row("角撐", "corner brace", "火打ち梁", "corner_brace", cbMax);
        }
        Sec ks = section_of(text(L, "king_post_section", "400x400"));
        double ktip = num(L, "king_post_tip_depth_m", tip);
        int kn = 0;
        for (auto& q : list(L, "king_posts")) {
            if (!q.is_array() || q.size() < 2) continue;
            V3 b = {q[0].get<double>(), q[1].get<double>(), g};
            std::string name = "型鋼中間柱 " + nm + "-" + std::to_string(++kn);
            nodes.push_back(sweep(name, kSteel, o, at(b, up, -ktip), b, u, v, ks.pieces()));
            member("KP" + std::to_string(kn), name, "king_post", 0, ks, 0, 0, json::array(), "中間柱無垂直載重輸入，未檢核");
        }
    }
    if (members.empty()) return;
    bool any = dcMax > -1e300;
    json lines = {{{"value", 1.0}, {"label", "N_u = N_all（D/C = 1.00）"}, {"kind", "limit"}, {"source", "D/C = N_u / N_all ≤ 1.00"}}};
    legends.push_back({{"overlay_mode", 1}, {"quantity", "strut_dc"}, {"title", "內撐應力比 D/C"}, {"unit", ""}, {"available", any},
                       {"range", any ? json{dcMin, dcMax} : json(nullptr)}, {"source", "p = 0.65·Ka·γ·H；N_all = As·fa"}, {"lines", lines},
                       {"reason", any ? "" : "桿件皆無計算結果"}});
    legends.push_back({{"overlay_mode", 7}, {"quantity", "angular_distortion"}, {"title", "角變量 β"}, {"available", false},
                       {"reason", "專案無鄰房角變量計算結果；1/500、1/200 等門檻未見於 hy-regs 之有出處常數，不畫法規線"}});
}

// ---- the map's input layers: the flood map's network and buildings, each case's network results,
// the DEM's slope classes ---------------------------------------------------------------------------
bool flag(const json& o, const char* k) { return o.is_object() && o.contains(k) && o[k].is_boolean() && o[k].get<bool>(); }
bool is_xy(const json& p) { return p.is_array() && p.size() >= 2 && p[0].is_number() && p[1].is_number(); }

// flood2d.network as drawn: each node with a place `at`, grouped by its kind; each link of every
// kind along its `path`, else from the place of its `from` to that of its `to` (node ids, or points);
// `post_only` (or `post`) keeps an element to the post-development case.
json map_network(const json& net) {
    std::map<std::string, json> at;
    json nodes = json::array(), links = json::array();
    for (auto& n : list(net, "nodes")) {
        const json& p = list(n, "at");
        if (!is_xy(p)) continue;
        std::string id = text(n, "id"), kind = text(n, "kind", "junction");
        std::string group = kind == "storage" ? "蓄水池" : kind == "surface" ? "地表節點"
                            : kind.rfind("outfall", 0) == 0 ? (kind.find("fixed") != std::string::npos ? "定水位出水口" : "自由出水口") : "人孔";
        at[id] = json::array({p[0], p[1]});
        nodes.push_back({{"id", id}, {"group", group}, {"x", p[0]}, {"y", p[1]}, {"post_only", flag(n, "post_only") || flag(n, "post")}});
    }
    auto place = [&](const json& l, const char* k) {
        const json& v = l.is_object() && l.contains(k) ? l[k] : json();
        if (is_xy(v)) return json::array({v[0], v[1]});
        auto it = v.is_string() ? at.find(v.get<std::string>()) : at.end();
        return it == at.end() ? json() : it->second;
    };
    static const std::vector<std::pair<const char*, const char*>> kKinds = {
        {"links", "管渠"}, {"ditches", "側溝"}, {"culverts", "涵管"}, {"orifices", "孔口"}, {"weirs", "堰"}, {"pumps", "抽水機"}, {"outlets", "出流設施"}};
    for (auto& [key, group] : kKinds)
        for (auto& l : list(net, key)) {
            json path = json::array(), a = place(l, "from"), b = place(l, "to");
            if (is_line(list(l, "path"))) for (auto& p : l["path"]) path.push_back(json::array({p[0], p[1]}));
            else if (!a.is_null() && !b.is_null()) path = json::array({a, b});
            if (path.size() < 2) continue;
            links.push_back({{"id", text(l, "id")}, {"group", group}, {"path", path}, {"post_only", flag(l, "post_only") || flag(l, "post")}});
        }
    return {{"links", links}, {"nodes", nodes}};
}

// A flood case's network results from its results.flood2d.cases[].network (run_hydro.cpp: each
// link's flow series and full flow, each node's head series, invert and rim; dt the series' step):
// ratio = max Q / Q full, d_ratio = (highest head at its upstream node − its upstream invert) / rise,
// surch_min = minutes with Q > Q full; max_depth = highest head − invert, depth_ratio = max_depth /
// (rim − invert), flood_min = minutes with the head at the rim, overflow = Σ (Q − Q at the rim) · dt
// over them (m³), Q through the link that sets the node's head (its first outgoing, else incoming).
json case_network(const json& net) {
    const json& ser = sub(net, "series");
    const json &tm = list(ser, "t_min"), &heads = list(ser, "head"), &qs = list(ser, "q"), &ls = list(net, "links"), &ns = list(net, "nodes");
    double dt = tm.size() > 1 ? tm[1].get<double>() - tm[0].get<double>() : 0;
    std::map<std::string, double> top;
    for (auto& n : ns) top[text(n, "id")] = num(n, "max_head", 0);
    json links = json::array(), nodes = json::array();
    for (size_t i = 0; i < ls.size(); ++i) {
        const json& l = ls[i];
        double qf = num(l, "q_full_cms", 0), mq = num(l, "max_q_cms", 0), d = num(l, "rise_m", 0), zf = num(l, "z_from", 0), surch = 0;
        if (i < qs.size()) for (auto& q : qs[i]) if (q.is_number() && q.get<double>() > qf) surch += dt;
        auto h = top.find(text(l, "from"));
        links.push_back({{"id", text(l, "id")}, {"ratio", qf > 0 ? r3(mq / qf) : 0.0},
                         {"d_ratio", d > 0 && h != top.end() ? r3(std::max(0.0, h->second - zf) / d) : 0.0},
                         {"max_q", mq}, {"q_full", qf}, {"surch_min", r3(surch)}});
    }
    for (size_t k = 0; k < ns.size(); ++k) {
        const json& n = ns[k];
        std::string id = text(n, "id");
        double rim = num(n, "rim", 0), inv = num(n, "invert_elev", 0), depth = num(n, "max_head", inv) - inv, fmin = 0, over = 0;
        size_t li = ls.size();
        for (size_t m = 0; m < ls.size() && li == ls.size(); ++m) if (text(ls[m], "from") == id) li = m;
        for (size_t m = 0; m < ls.size() && li == ls.size(); ++m) if (text(ls[m], "to") == id) li = m;
        double qRim = li < ls.size() ? num(ls[li], "q_full_cms", 0) * (rim - inv) / std::max(num(ls[li], "rise_m", 0), 1e-9) : 0;
        for (size_t s = 0; k < heads.size() && s < heads[k].size(); ++s) {
            if (!heads[k][s].is_number() || heads[k][s].get<double>() < rim - 5e-4) continue;
            fmin += dt;
            if (li < qs.size() && s < qs[li].size() && qs[li][s].is_number()) over += std::max(0.0, qs[li][s].get<double>() - qRim) * dt * 60;
        }
        nodes.push_back({{"id", id}, {"max_depth", r3(depth)}, {"depth_ratio", rim > inv ? r3(depth / (rim - inv)) : 0.0},
                         {"flood_min", r3(fmin)}, {"overflow", r3(over)}});
    }
    return {{"links", links}, {"nodes", nodes}};
}

// flood2d.buildings: its `items` (or the list itself) {polygon, holes, post} and its plain
// `polygons`; a new building (post = true) stands in the post-development case only, the rest in both.
json map_buildings(const json& b) {
    json out = json::array();
    auto add = [&](const json& ring, const json& holes, bool post) {
        if (!is_line(ring) || ring.size() < 3) return;
        json hs = json::array();
        for (auto& h : holes) if (is_line(h) && h.size() >= 3) hs.push_back(h);
        out.push_back({{"outer", ring}, {"holes", hs}, {"post", post}, {"in_pre", !post}, {"in_post", true}});
    };
    for (auto& it : b.is_array() ? b : list(b, "items")) add(list(it, "polygon"), list(it, "holes"), flag(it, "post"));
    for (auto& p : list(b, "polygons")) add(p, json::array(), false);
    return out;
}

// The flood map's network and buildings from flood2d, and each case's network results (by its key).
void flood_layers(const json& fl, const json& env, json& flood) {
    if (fl.contains("network")) flood["network"] = map_network(sub(fl, "network"));
    if (fl.contains("buildings")) flood["buildings"] = map_buildings(fl["buildings"]);
    const json* rc = find(env, "results.flood2d.cases");
    for (auto& c : flood["cases"])
        for (size_t k = 0; rc && rc->is_array() && k < rc->size(); ++k)
            if ((*rc)[k].value("key", "") == c.value("key", "") && (*rc)[k].contains("network")) c["network"] = case_network((*rc)[k]["network"]);
}

// Slope classes of the DEM by the hill-block (坵塊) method: square blocks of side L
// (terrain.slope_analysis.cell_m, else the DEM's cell; at most 100 a side) from the DEM's north-west
// corner; n = the crossings of the contour levels Δh apart (terrain.contour_interval_m, else L / 10)
// with the block's four sides, each sampled at the DEM's cell (bilinear between cell centres);
// S = n·π·Δh / (8·L) × 100 %, in the soil and water conservation scheme's classes (swc: 一級坡
// S ≤ 5 %, 二級坡 ≤ 15 %, 三級坡 ≤ 30 %, 四級坡 ≤ 40 %, 五級坡 ≤ 55 %, 六級坡 > 55 %). Blocks that
// reach past the data are left out.
json slope_layer(const Grid& g, const json& terr, std::vector<std::string>& notes) {
    static const std::vector<std::array<const char*, 3>> kClasses = {
        {"一級坡", "S ≤ 5%", "#1A9850"}, {"二級坡", "5% < S ≤ 15%", "#91CF60"}, {"三級坡", "15% < S ≤ 30%", "#D9EF8B"},
        {"四級坡", "30% < S ≤ 40%", "#FEE08B"}, {"五級坡", "40% < S ≤ 55%", "#FC8D59"}, {"六級坡", "S > 55%", "#D73027"}};
    const double kUpper[] = {5, 15, 30, 40, 55};
    const json& sa = sub(terr, "slope_analysis");
    if (std::string scheme = text(sa, "scheme", "swc"); scheme != "swc") notes.push_back("坡度分級 scheme「" + scheme + "」未支援：依 swc 分級");
    double top = g.y0 + g.nr * g.cell, w = g.nc * g.cell, h = g.nr * g.cell;
    double L = std::max(num(sa, "cell_m", g.cell), std::max(w, h) / 100), dh = num(terr, "contour_interval_m", 0);
    if (dh <= 0) dh = L / 10;
    if (L > num(sa, "cell_m", L)) notes.push_back("坡度分級坵塊邊長放大為 " + fmt(L) + " m（每邊至多 100 塊）");
    auto at = [&](double x, double y) {
        double u = (x - g.x0) / g.cell - 0.5, v = (top - y) / g.cell - 0.5;
        if (u < -0.5 - 1e-9 || v < -0.5 - 1e-9 || u > g.nc - 0.5 + 1e-9 || v > g.nr - 0.5 + 1e-9) return kNaN;
        u = std::clamp(u, 0.0, g.nc - 1.0);
        v = std::clamp(v, 0.0, g.nr - 1.0);
        int c0 = static_cast<int>(u), r0 = static_cast<int>(v), c1 = std::min(c0 + 1, g.nc - 1), r1 = std::min(r0 + 1, g.nr - 1);
        auto z = [&](int r, int c) { return g.z[static_cast<size_t>(r) * g.nc + c]; };
        double s = u - c0, t = v - r0;
        return (z(r0, c0) * (1 - s) + z(r0, c1) * s) * (1 - t) + (z(r1, c0) * (1 - s) + z(r1, c1) * s) * t;
    };
    int k = std::max(1, static_cast<int>(std::ceil(L / g.cell - 1e-9)));
    json classes = json::array(), cells = json::array();
    for (auto& [name, range, color] : kClasses) classes.push_back({{"name", name}, {"range", range}, {"color", color}});
    for (int r = 0; r < static_cast<int>(std::ceil(h / L - 1e-9)); ++r)
        for (int c = 0; c < static_cast<int>(std::ceil(w / L - 1e-9)); ++c) {
            double x0 = g.x0 + c * L, y0 = top - (r + 1) * L;
            const double cx[5] = {x0, x0 + L, x0 + L, x0, x0}, cy[5] = {y0, y0, y0 + L, y0 + L, y0};
            int n = 0;
            bool ok = true;
            for (int side = 0; side < 4 && ok; ++side)
                for (int j = 1; j <= k && ok; ++j) {
                    double a = at(cx[side] + (cx[side + 1] - cx[side]) * (j - 1) / k, cy[side] + (cy[side + 1] - cy[side]) * (j - 1) / k);
                    double b = at(cx[side] + (cx[side + 1] - cx[side]) * j / k, cy[side] + (cy[side + 1] - cy[side]) * j / k);
                    ok = !std::isnan(a) && !std::isnan(b);
                    if (ok) n += static_cast<int>(std::floor(std::max(a, b) / dh) - std::floor(std::min(a, b) / dh));
                }
            if (!ok) continue;
            double s = n * std::acos(-1.0) * dh / (8 * L) * 100;
            int cls = 1;
            while (cls < 6 && s > kUpper[cls - 1]) ++cls;
            cells.push_back(json::array({r3(x0), r3(y0), cls, std::round(s * 100) / 100, n, std::to_string(r + 1) + "-" + std::to_string(c + 1)}));
        }
    return {{"cell", L}, {"classes", classes}, {"cells", cells}};
}

}  // namespace

void add_scene_map_results(const json& doc, json& env) {
    try {
        json nodes = json::array(), strata = json::array(), anims = json::array(), map = json::object();
        std::vector<std::string> notes;
        json terrainRes = json::object();
        double xmin = 0, xmax = 0, ymin = 0, zmin = 0;
        bool extent = false;
        auto grow = [&](double x0, double x1, double y0, double z0) {
            if (!extent) { xmin = x0; xmax = x1; ymin = y0; zmin = z0; extent = true; return; }
            xmin = std::min(xmin, x0); xmax = std::max(xmax, x1); ymin = std::min(ymin, y0); zmin = std::min(zmin, z0);
        };

        // The terrain: the DEM and what the map and scene draw from it.
        const json& terr = sub(doc, "terrain");
        Grid full;
        if (!terr.empty()) {
            std::string source;
            full = load_dem(terr, source);
            int ms = step_for(full, 200);
            Grid g = coarsen(full, ms);
            Flow f = flow_of(g);
            map["dem"] = grid_json(g);
            if (ms > 1) map["dem_full"] = {{"cell", full.cell}};
            map["contours"] = contours(g, num(terr, "contour_interval_m", 0));
            map["slope"] = slope_layer(g, terr, notes);
            notes.push_back("DEM：" + source + "（" + std::to_string(full.nc) + "×" + std::to_string(full.nr) + " 格，格距 " + fmt(full.cell) + " m）");
            json ws = watershed(g, f, terr, notes);
            if (!ws.is_null()) {
                map["watershed"] = ws;
                terrainRes["watershed"] = {{"area_ha", ws["area_ha"]}, {"longest_path_m", ws["longest_path_m"]},
                                           {"drop_m", ws["drop_m"]}, {"mean_slope_pct", ws["mean_slope_pct"]}};
            }
            std::vector<std::vector<double>> post;
            Grid fg = coarsen(g, step_for(g, 100));
            if (doc.contains("flood2d") && doc["flood2d"].is_object()) {
                json fp = flood_package(doc["flood2d"], fg, flow_of(fg), post);
                if (!fp.is_null()) map["flood"] = fp;
                if (map.contains("flood")) flood_layers(doc["flood2d"], env, map["flood"]);
            }
            int ss = step_for(g, 64);
            Grid sg = coarsen(g, ss);
            double lo = 1e300;
            for (double v : sg.z) if (!std::isnan(v)) lo = std::min(lo, v);
            if (lo > 1e299) lo = 0;
            nodes.push_back(grid_node("現況地形", sg, kTerrain, sg.z, lo));
            grow(sg.x0, sg.x0 + sg.nc * sg.cell, sg.y0, lo);
            if (!post.empty()) {
                // The post-development flood as a water surface whose heights follow the frames.
                int wstep = step_for(fg, 64);
                Grid wg = coarsen(fg, wstep);
                json fz = json::array(), times = json::array();
                std::vector<double> base;
                for (size_t k = 0; k < post.size(); ++k) {
                    std::vector<double> h = block_mean(post[k], fg.nc, fg.nr, wstep), z(h.size());
                    for (size_t i = 0; i < h.size(); ++i)
                        z[i] = std::isnan(wg.z[i]) ? lo : wg.z[i] + (h[i] >= 0.01 ? h[i] : -0.05);
                    json row = json::array();
                    for (double v : z) row.push_back(r3(v));
                    fz.push_back(row);
                    times.push_back(static_cast<double>(k));
                    if (k == 0) base = z;
                }
                json water = grid_node("淹水水面", wg, kWater, base, lo);
                water["frames_z"] = fz;
                const json& fp = map["flood"];
                anims.push_back({{"name", "二維淹水歷程（開發後）"},
                                 {"description", "開發後淹水水面逐時變化，每秒 " + fmt(fp["interval_s"].get<double>() / 60) + " 分鐘"},
                                 {"real_hours_per_second", fp["interval_s"].get<double>() / 3600},
                                 {"real_hours_offset", fp["start_s"].get<double>() / 3600},
                                 {"tracks", {{{"type", "frames"}, {"node", static_cast<int>(nodes.size())}, {"times_s", times}}}}});
                nodes.push_back(water);
            }
        } else {
            // No terrain: each slope's ground line extruded 20 m, the slopes side by side, with the
            // layers as strata (depth below the ground at each layer's bottom vertex).
            const json* slopes = find(doc, "swc.slopes");
            double y = 0;
            if (slopes && slopes->is_array())
                for (auto& s : *slopes) {
                    const json& m = sub(s, "model");
                    const json& gl = list(m, "ground");
                    if (!is_line(gl)) continue;
                    json v = json::array(), t = json::array();
                    double lo = 1e300, x0 = 1e300, x1 = -1e300;
                    for (size_t i = 0; i < gl.size(); ++i) {
                        double x = gl[i][0].get<double>(), z = gl[i][1].get<double>();
                        v.push_back({x, 0.0, z});
                        v.push_back({x, 20.0, z});
                        lo = std::min(lo, z); x0 = std::min(x0, x); x1 = std::max(x1, x);
                        if (i) {
                            int a = 2 * static_cast<int>(i) - 2;
                            t.push_back({a, a + 2, a + 3});
                            t.push_back({a, a + 3, a + 1});
                        }
                    }
                    nodes.push_back(node("地形 " + text(s, "name", "S" + std::to_string(nodes.size() + 1)), 0, y, 0, kTerrain, v, t));
                    grow(x0, x1, y, lo);
                    const json& layers = list(m, "layers");
                    for (size_t k = 0; k < layers.size(); ++k) {
                        if (strata.size() <= k) {
                            double sh = 0.15 * static_cast<double>(k);
                            strata.push_back({{"name", text(sub(layers[k], "soil"), "name", "地層 " + std::to_string(k + 1))},
                                              {"rgba", {0.62 - sh, 0.5 - sh, 0.36 - sh / 2, 1.0}}, {"points", json::array()}});
                        }
                        const json& bl = list(layers[k], "bottom");
                        if (is_line(bl))
                            for (auto& p : bl) {
                                double x = p[0].get<double>();
                                strata[k]["points"].push_back({x, y + 10, r3(std::max(0.0, interp(gl, x) - p[1].get<double>()))});
                            }
                    }
                    y += 30;
                }
        }

        // The grading design: its polygon, each corner at the design points' level (inverse distance).
        const json& des = sub(terr, "design");
        if (is_line(list(des, "polygon")) && des["polygon"].size() >= 3) {
            auto pts = read_points(des);
            const json& poly = des["polygon"];
            map["pad"] = {{"polygon", poly}};
            double x0 = poly[0][0].get<double>(), y0 = poly[0][1].get<double>();
            json v = json::array(), t = json::array();
            auto level = [&](double x, double y) {
                double sw = 0, sz = 0;
                for (auto& q : pts) {
                    double wt = 1 / ((x - q[0]) * (x - q[0]) + (y - q[1]) * (y - q[1]) + 1e-9);
                    sw += wt;
                    sz += wt * q[2];
                }
                return sz / sw;
            };
            for (size_t i = 0; i < poly.size() && !pts.empty(); ++i) {
                double x = poly[i][0].get<double>(), y = poly[i][1].get<double>();
                v.push_back({r3(x - x0), r3(y - y0), r3(level(x, y))});
                if (i >= 2) t.push_back({0, static_cast<int>(i) - 1, static_cast<int>(i)});
            }
            if (!t.empty()) nodes.push_back(node("整地平臺", x0, y0, 0, kGrade, v, t));
            // Cut and fill: each DEM cell whose centre lies in the polygon, its ground against the design level.
            double cut = 0, fill = 0;
            for (int r = 0; r < full.nr && !pts.empty(); ++r)
                for (int c = 0; c < full.nc; ++c) {
                    double x = full.cx(c), y = full.cy(r), z = full.z[static_cast<size_t>(r) * full.nc + c];
                    bool in = false;
                    for (size_t i = 0, j = poly.size() - 1; i < poly.size(); j = i++) {
                        double xi = poly[i][0].get<double>(), yi = poly[i][1].get<double>(), xj = poly[j][0].get<double>(), yj = poly[j][1].get<double>();
                        if ((yi > y) != (yj > y) && x < xi + (xj - xi) * (y - yi) / (yj - yi)) in = !in;
                    }
                    if (!in || std::isnan(z)) continue;
                    double d = (z - level(x, y)) * full.cell * full.cell;
                    (d > 0 ? cut : fill) += d;
                }
            if (full.nc > 0 && !pts.empty()) terrainRes["cut_fill"] = {{"cut_m3", r3(cut)}, {"fill_m3", r3(std::abs(fill))}, {"net_m3", r3(cut + fill)}};
        }

        // Walls, check dams and ponds: plain prisms in a row south of the terrain, each named by its
        // kind unless its own name holds it (in Chinese, or as the node labels give it in English or Japanese).
        auto named = [](const std::string& kind, const std::string& n) {
            json l = scene_node_labels(json::array({kind}))["node_labels"][0];
            for (const std::string k : {kind, l["en"].get<std::string>(), l["ja"].get<std::string>()})
                if (n.find(k) != std::string::npos) return n;
            return kind + " " + n;
        };
        double px = xmin, py = ymin - 15;
        if (const json* walls = find(doc, "swc.walls"); walls && walls->is_array())
            for (size_t i = 0; i < walls->size(); ++i) {
                const json& w = (*walls)[i];
                const json& s = sub(w, "section");
                std::string type = text(s, "type", "inverted_t");
                double h = num(s, "height_m", 4.0), len = num(sub(w, "drainage"), "wall_length_m", 20);
                std::vector<std::vector<std::array<double, 2>>> pieces;
                if (!s.contains("height_m") && !s.contains("type") && !list(w, "bodies").empty()) {
                    for (auto& b : list(w, "bodies")) {
                        std::vector<std::array<double, 2>> p;
                        if (is_line(list(b, "polygon")))
                            for (auto& q : b["polygon"]) p.push_back({q[0].get<double>(), q[1].get<double>()});
                        if (p.size() >= 3) pieces.push_back(p);
                    }
                } else if (type == "gravity") {
                    double bw = num(s, "base_width_m", 2.2), tw = num(s, "top_width_m", 0.5);
                    pieces.push_back({{0, 0}, {bw, 0}, {bw, h}, {bw - tw, h}});
                } else {
                    double toe = type == "l_shape" ? 0 : num(s, "toe_m", 0.7), st = num(s, "stem_top_m", 0.3),
                           sb = num(s, "stem_bottom_m", 0.45), bt = num(s, "base_thickness_m", 0.5), heel = num(s, "heel_m", 1.65);
                    pieces.push_back({{0, 0}, {toe + sb + heel, 0}, {toe + sb + heel, bt}, {0, bt}});
                    pieces.push_back({{toe, bt}, {toe + sb, bt}, {toe + st, h}, {toe, h}});
                }
                if (pieces.empty()) continue;
                double wx = 0;
                for (auto& p : pieces) for (auto& q : p) wx = std::max(wx, q[0]);
                nodes.push_back(prism("3D 擋土牆：" + text(w, "name", "W" + std::to_string(i + 1)), px, py - len, zmin, kConcrete, pieces, len));
                px += wx + 8;
            }
        if (const json* dams = find(doc, "swc.check_dams"); dams && dams->is_array())
            for (size_t i = 0; i < dams->size(); ++i) {
                const json& d = (*dams)[i];
                double ha = num(d, "dam_height_m", 7), cr = num(d, "crest_width_m", 2), us = num(d, "us_slope", 0.8), ds = num(d, "ds_slope", 0.2);
                double base = cr + (us + ds) * ha, len = num(d, "spillway_bottom_m", 8) + 2 * ha;
                nodes.push_back(prism(named("防砂壩", text(d, "name", "D" + std::to_string(i + 1))), px, py - len, zmin, kDam,
                                      {{{0, 0}, {base, 0}, {us * ha + cr, ha}, {us * ha, ha}}}, len));
                px += base + 8;
            }
        std::vector<std::pair<std::string, json>> ponds;
        const json* of = find(doc, "outflow.pond");
        if (of && of->is_object()) ponds.push_back({named("滯洪池", text(*of, "name", "出流管制")), *of});
        if (const json* ps = find(doc, "swc.ponds"); ps && ps->is_array())
            for (size_t i = 0; i < ps->size(); ++i) ponds.push_back({named("滯洪池", text((*ps)[i], "name", std::to_string(i + 1))), (*ps)[i]});
        for (size_t pi = 0; pi < ponds.size(); ++pi) {
            auto& [name, p] = ponds[pi];
            const json& st = sub(p, "storage");
            auto pn = [&](const char* k, double d) { return num(p, k, num(st, k, d)); };
            double zb = pn("bottom_elev", 20), zt = std::max(zb + 0.4, pn("top_elev", 22.5)), l = pn("length_m", 40), w = pn("width_m", 24);
            double e = pn("side_slope", 0.5) * (zt - zb);
            json v = {{e, e, zb}, {e + l, e, zb}, {e + l, e + w, zb}, {e, e + w, zb},
                      {0.0, 0.0, zt}, {l + 2 * e, 0.0, zt}, {l + 2 * e, w + 2 * e, zt}, {0.0, w + 2 * e, zt}};
            json t = {{0, 1, 2}, {0, 2, 3}};
            for (int k = 0; k < 4; ++k) {
                int m = (k + 1) % 4;
                t.push_back({k, m, 4 + m});
                t.push_back({k, 4 + m, 4 + k});
            }
            double ox = r3(px + e), oy = r3(py - w - e);
            if (pi == 0 && of && of->is_object() && map.contains("dem")) map["pond"] = {{"x", r3(ox + l / 2)}, {"y", r3(oy + w / 2)}};  // the outflow pond's place
            nodes.push_back(node(name, px, oy - e, 0, kPond, v, t));
            px += l + 2 * e + 8;
            // The outflow pond's water surface, raised to the routed stage of the design storm
            // (10 animation minutes a second), shown at its highest level in static exports.
            const json* routed = find(env, "results.outflow.routed");
            if (pi > 0 || !of || !of->is_object() || !routed || !routed->is_array() || routed->empty()) continue;
            const json* rp = find(env, "results.outflow.volume_check.return_period");
            const json* ro = &(*routed)[0];
            for (auto& r : *routed) if (rp && r.value("return_period", 0) == rp->get<int>()) ro = &r;
            const json& stage = list(sub(*ro, "result"), "stage_elev");
            const json* dt = find(env, "results.outflow.runoff.0.post.flow.dt_s");
            double dtS = dt && dt->is_number() ? dt->get<double>() : 60;
            if (stage.empty()) continue;
            json times = json::array(), vals = json::array();
            size_t top = 0;
            for (size_t k = 0; k < stage.size(); ++k) {
                times.push_back(r3(k * dtS / 600));
                vals.push_back({ox, oy, stage[k]});
                if (stage[k].get<double>() > stage[top].get<double>()) top = k;
            }
            std::string t_rp = std::to_string(ro->value("return_period", 0)), lvl = fmt(stage[top].get<double>()), min = fmt(top * dtS / 60);
            anims.push_back({{"name", "滯洪池水位（T=" + t_rp + " 年）"},
                             {"description", name + " 水位演算，每秒 10 分鐘"},
                             {"real_hours_per_second", 1.0 / 6}, {"real_hours_offset", 0.0}, {"static_time_s", r3(top * dtS / 600)},
                             {"static_label", {{"zh", "T=" + t_rp + " 年最高水位 " + lvl + " m（第 " + min + " 分鐘）"},
                                               {"en", "T=" + t_rp + " yr peak pond level " + lvl + " m (minute " + min + ")"},
                                               {"ja", "T=" + t_rp + " 年 最高水位 " + lvl + " m（" + min + " 分）"}}},
                             {"tracks", {{{"type", "translation"}, {"node", static_cast<int>(nodes.size())}, {"times_s", times}, {"values", vals}}}}});
            nodes.push_back(node("水面 " + name, ox, oy, zb, kWater,
                                 {{0.0, 0.0, 0.0}, {l, 0.0, 0.0}, {l, w, 0.0}, {0.0, w, 0.0}}, {{0, 1, 2}, {0, 2, 3}}));
        }

        json members = json::array(), legends = json::array(), names = json::array();
        add_braced_cuts(doc, nodes, members, legends, env["checks"]);
        if (!members.empty()) {
            env["scene"]["members"] = members;
            env["scene"]["legends"] = legends;
        }
        for (auto& n : nodes) names.push_back(n["name"]);
        if (!names.empty()) env["scene"]["node_labels"] = scene_node_labels(names)["node_labels"];
        env["scene"]["nodes"] = nodes;
        if (!strata.empty()) env["scene"]["strata"] = strata;
        if (!anims.empty()) env["scene"]["animations"] = anims;
        if (!map.empty()) env["map"] = map;
        if (!terr.empty()) {
            terrainRes["notes"] = notes;
            env["results"]["terrain"] = terrainRes;
        }
    } catch (const std::exception& e) {
        env["ok"] = false;
        env["error"] = e.what();
    }
}

// Node labels in English and Japanese: each of the scene's own name prefixes that the name starts
// with, one after another (spaces between them kept), translated; the rest kept.
json scene_node_labels(const json& names) {
    static const std::vector<std::array<const char*, 3>> kPrefix = {
        {"現況地形", "Existing terrain", "現況地形"}, {"地形", "Terrain", "地形"}, {"3D 擋土牆：", "3D retaining wall: ", "3D 擁壁："},
        {"整地平臺", "Graded platform", "造成平坦面"}, {"水面 ", "Water surface ", "水面 "},
        {"防砂壩", "Check dam", "砂防堰堤"}, {"滯洪池", "Detention pond", "調整池"}, {"淹水水面", "Flood water surface", "浸水水面"},
        {"連續壁", "Diaphragm wall", "地中連続壁"}, {"壓頂梁", "Cap beam", "冠梁"}, {"圍令", "Waler", "腹起し"}, {"內撐", "Strut", "切梁"},
        {"角撐", "Corner brace", "火打ち梁"}, {"型鋼中間柱", "King post", "中間杭"}, {"型鋼托架", "Bracket", "ブラケット"},
        {"出流管制", "Runoff control", "流出抑制"}};
    json labels = json::array();
    if (names.is_array())
        for (auto& n : names) {
            if (!n.is_string()) continue;
            std::string s = n.get<std::string>(), en, ja;
            size_t p = 0;
            for (bool hit = true; hit;) {
                hit = false;
                for (; p < s.size() && s[p] == ' '; ++p) en += ' ', ja += ' ';
                for (auto& [zh, e, j] : kPrefix)
                    if (s.compare(p, std::strlen(zh), zh) == 0) { en += e; ja += j; p += std::strlen(zh); hit = true; break; }
            }
            labels.push_back({{"name", s}, {"en", en + s.substr(p)}, {"ja", ja + s.substr(p)}});
        }
    return {{"ok", true}, {"node_labels", labels}};
}

}  // namespace hy
