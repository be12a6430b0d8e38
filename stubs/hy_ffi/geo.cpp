// Stand-in for the calculation core hy_ffi.dll: coordinate systems, shapefiles, GeoTIFF
// georeferencing and IFC import.
#include "core.h"

namespace hy {

json shapefile_to_explicit_ops(const json&, const std::string& path, const std::string&, std::string& err) {
    err = "shapefile_to_explicit is not supported by this core: " + path;
    return json::array();
}

}  // namespace hy
