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
void leaves(const json& j, const std::string& prefix, std::vector<std::pair<std::string, json>>& outv);
std::string project_name(const json& j);
std::string now_iso();
std::string read_file(const fs::path& p);

// A data file shipped beside the stand-in's source (stubs/hy_ffi/data/NAME).
fs::path data_path(const std::string& name);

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
void add_scene_map_results(const json& doc, json& env);  // run_scene.cpp: scene nodes, map DEM, watershed, flood
void write_report_markdown(const json& doc, json& env);  // run_hydro.cpp: the report's markdown from the results

}  // namespace hy
