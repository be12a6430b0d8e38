// Stand-in for the calculation core hy_ffi.dll: a run's hydrology results (outflow, 2D flood,
// scenarios and sweeps, checks, quantities) and the report's markdown.
#include "core.h"

namespace hy {

void add_hydro_results(const json&, json&) {}
void write_report_markdown(const json&, json&) {}

}  // namespace hy
