// Stand-in for the calculation core hy_ffi.dll: a run's sections (slopes, walls, check dams,
// soil profiles, gabion and MSE walls).
#include "core.h"

namespace hy {

namespace {

// ---- gabion and MSE walls ------------------------------------------------------------------

void add_gabion_mse_results(const json&, json&) {}

}  // namespace

void add_section_results(const json& doc, json& env) {
    add_gabion_mse_results(doc, env);
}

}  // namespace hy
