#!/bin/sh
# Builds libMonoPosixHelper.so (stand-in, see getpeereid.c) beside this script, or into the folder given as $1.
set -e; out="$(cd "${1:-$(dirname "$0")}" && pwd)"; cc -shared -fPIC -O2 -Wall -o "$out/libMonoPosixHelper.so" "$(dirname "$0")/getpeereid.c"
