// Stand-in for the calculation core hy_ffi.dll: a run's 3D scene and map package (DEM, watershed,
// flood layers).
#include "core.h"

namespace hy {

void add_scene_map_results(const json&, json&) {}

}  // namespace hy
