#!/usr/bin/env bash
# Builds the calculation core's stand-in (every .cpp here) and places it as hy_ffi.dll in each given
# directory: Native.cs imports "hy_ffi.dll", and .NET on Linux loads a shared object of that exact name.
# A source file names the Debian packages it needs in a "// apt:" line and its link flags in a
# "// link:" line; .ci/run installs the first, this script links the second.
# Usage: bash stubs/hy_ffi/build.sh OUTDIR [OUTDIR...]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
[ $# -ge 1 ] || { echo "usage: $0 OUTDIR [OUTDIR...]" >&2; exit 2; }
obj="$(mktemp -d)"
trap 'rm -rf "$obj"' EXIT
pids=()
for src in "$here"/*.cpp; do
    g++ -std=c++20 -O1 -fPIC -DHY_STUB_DIR="\"$here\"" $(sed -n 's,^// cflags: ,,p' "$src") \
        -c "$src" -o "$obj/$(basename "$src" .cpp).o" &
    pids+=($!)
done
for p in "${pids[@]}"; do wait "$p"; done
g++ -shared -Wl,--version-script="$here/exports.map" -o "$obj/hy_ffi.so" "$obj"/*.o \
    $(sed -n 's,^// link: ,,p' "$here"/*.cpp)
for dir in "$@"; do
    mkdir -p "$dir"
    cp "$obj/hy_ffi.so" "$dir/hy_ffi.dll"
done
