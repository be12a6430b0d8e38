#!/usr/bin/env bash
# Builds the calculation core's stand-in (hy_ffi.cpp) and places it as hy_ffi.dll in each given
# directory: Native.cs imports "hy_ffi.dll", and .NET on Linux loads a shared object of that exact name.
# Usage: bash stubs/hy_ffi/build.sh OUTDIR [OUTDIR...]   (needs g++, libcpptoml-dev, nlohmann-json3-dev)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
[ $# -ge 1 ] || { echo "usage: $0 OUTDIR [OUTDIR...]" >&2; exit 2; }
obj="$(mktemp -d)"
trap 'rm -rf "$obj"' EXIT
g++ -std=c++20 -O1 -shared -fPIC -Wl,--version-script="$here/exports.map" \
    -o "$obj/hy_ffi.so" "$here/hy_ffi.cpp"
for dir in "$@"; do
    mkdir -p "$dir"
    cp "$obj/hy_ffi.so" "$dir/hy_ffi.dll"
done
