// Stand-in for the calculation core hy_ffi.dll: the helpers that every source file of the stand-in
// shares (JSON answers, TOML to JSON, dotted paths, the run envelope). hy_ffi.cpp holds the C entry
// points; each area's own code sits in its own .cpp beside it, and build.sh compiles them all.
#pragma once
#include <nlohmann/json.hpp>

#include <cstdint>
#include <filesystem>
#include <string>
#include <utility>
#include <vector>

namespace hy {

using json = nlohmann::ordered_json;
namespace fs = std::filesystem;

extern thread_local std::string g_last_error;
extern const char* kUnlicensed;

// ---- answers ------------------------------------------------------------------------------
char* dup(const std::string& s);
char* out(const json& j);
char* fail(const std::string& msg, const std::string& code = "", const std::string& field = "");
std::string str(const char* p);

// ---- TOML <-> JSON, dotted paths "a.b.0.c" (also "a.b/0") ------------------------------------
bool parse_toml(const std::string& text, json& j, std::string& err);
std::string write_toml(const json& j);
std::vector<std::string> split_path(const std::string& p);
bool is_index(const std::string& s);
json* walk(json& root, const std::vector<std::string>& segs, size_t n, bool create);
const json* find(const json& root, const std::string& path);
// A member of object j at a dotted key: a number, a string, an array or an object, else the default
// (an empty array or object).
double num(const json& j, const std::string& key, double def);
std::string text(const json& j, const std::string& key, const std::string& def = "");
const json& arr(const json& j, const std::string& key);
const json& obj(const json& j, const std::string& key);
std::string apply_op(json& doc, const json& op);
std::string scalar_text(const json& v);
// Applies the edit ops ({op: set|unset|append|add|remove|rename|shapefile_to_explicit, path, value,
// to}) to the project's TOML text; false with err, an error code and the failing op's path.
bool edit_toml_text(const std::string& text, const json& ops, const std::string& baseDir, std::string& result,
                    std::string& err, std::string& code, std::string& path);
// geo.cpp: the plain edit ops that turn the source at `path` (a shapefile, CSV point file or rules
// file named in the project, relative to baseDir) into explicit values; edit_toml_text applies them
// in place of a shapefile_to_explicit op.
json shapefile_to_explicit_ops(const json& doc, const std::string& path, const std::string& baseDir, std::string& err);
// geo.cpp: the run's reading of every shapefile source that shapefile_to_explicit knows (*_shp,
// flood2d.zones.N.shp, flood2d.buildings' shp / post_shp, flood2d.network.import's nodes_shp /
// links_shp) into the project in memory, by those same ops, the files untouched; "" or the error.
std::string read_shapefile_sources(json& doc, const std::string& baseDir);
void leaves(const json& j, const std::string& prefix, std::vector<std::pair<std::string, json>>& outv);
std::string project_name(const json& j);
std::string now_iso();
std::string read_file(const fs::path& p);

// A data file shipped beside the stand-in's source (stubs/hy_ffi/data/NAME).
fs::path data_path(const std::string& name);
// Its tab-separated rows, '#' lines and blank lines left out.
std::vector<std::vector<std::string>> tsv_rows(const std::string& name);

// ---- runs -----------------------------------------------------------------------------------
struct Ctl;
// The whole run: parse, overrides, every engine's results, report; writes the deliverables to
// writeDir when it is given.
json run_envelope(const std::string& toml, const std::string& overrides, const std::string& writeDir, Ctl* c);
json apply_overrides(json doc, const std::string& overrides);

// Each area adds its results to the envelope `env` ({ok, exportable, results{project, input,
// params}, markdown, scene{nodes}, checks, files, map}) from the project `doc` (overrides applied).
void add_hydro_results(const json& doc, json& env);      // run_hydro.cpp: outflow, flood2d, scenarios, checks, quantities
void add_section_results(const json& doc, json& env);    // run_sections.cpp: swc slopes, walls, dams, geotech, gabion, MSE
void add_geotech_results(const json& doc, json& env);    // run_geotech.cpp: liquefaction, piles, pile groups, excavations
void add_scene_map_results(const json& doc, json& env);  // run_scene.cpp: scene nodes, map DEM, watershed, flood
void write_report_markdown(const json& doc, json& env);  // run_hydro.cpp: the report's markdown from the results

// ---- geo.cpp: CRS (PROJ), shapefiles (shapelib), GeoTIFF georeferencing (libgeotiff), IFC ------
char* geo_shp_json(const char* path, const char* crs);
char* geo_crs_catalog_json();
char* geo_project_crs_json(const char* toml, const char* baseDir);
char* geo_crs_info_json(const char* code);
char* geo_crs_suggest_json(double lon, double lat);
int geo_crs_transform(const char* code, int inverse, double* xy, size_t n);
char* geo_bim_import_json(const char* path, const char* opts);
char* geo_geotiff_georef_json(const char* path);
// run_scene.cpp: the project's folder of the run in progress (set by the run entry points), against
// which relative input paths resolve; the scene's node labels in English and Japanese.
extern thread_local std::string g_base_dir;
json scene_node_labels(const json& names);

// ---- toml.cpp: the parameter schema and a new list element's fields ----------------------------
char* param_schema_answer(const std::string& toml, const std::string& extraJson);
char* new_element_answer(const std::string& toml, const std::string& arrayPath);

// ---- tools.cpp: the engineering tools (catalog in data/tools.json) ------------------------------
char* tool_list();
char* tool_catalog_l10n();
char* tool_run(const std::string& name, const std::string& input);
char* tool_sketch(const std::string& spec, const std::string& input, double w, double h);
char* tool_export(const std::string& name, const std::string& input);

// ---- report_lib.cpp: report layout and date, custom libraries, data-source keys, export gate ----
char* report_layout_answer(const std::string& toml);
char* report_date_answer(const std::string& date, const std::string& style, const std::string& locale,
                         const std::string& unitSystem);
char* customlib_answer(const std::string& projectPath, const std::string& toml, const std::string& opJson);
char* data_key_status_answer();
char* data_key_set_answer(const std::string& source, const std::string& key);
// The licence refusal of an export while the prepared run is not exportable; nullptr otherwise.
char* export_refusal(const json& env);

// ---- refdata.cpp: reference tables, seismic places and coefficients, photo table, benchmarks ----
char* refdata_answer(const std::string& kind);
char* seismic_places_answer();
char* seismic_answer(const std::string& county, const std::string& township, const std::string& li, double vs30,
                     const std::string& faultsJson);
char* photo_table_answer(const std::string& pathsJson);
char* verify_benchmarks_answer(const std::string& outDir, bool includeSlow);
// The project with the station picks filled in from the sample tables: outflow / swc.rainfall
// .horner_station {id, distribution, return_periods} (or its .near) adds that station's horner rows,
// and swc.rainfall.annual_rainfall_station gives annual_rainfall_mm; explicit values win.
json resolve_station_picks(const json& doc);
// The seismic lookup that hy_seismic_json answers ({ok, site, spectrum{sds, sms, …}, need_vs30} or
// {ok: false, error}), for a place by its own or English names; faults [{fault, r_km}].
json seismic_lookup(const std::string& county, const std::string& township, const std::string& li, double vs30,
                    const json& faults);

}  // namespace hy
