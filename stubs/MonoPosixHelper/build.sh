#!/bin/sh
# Stand-in for Mono's native MonoPosixHelper library, of which DomainSocketServer's [DllImport] calls only
# getpeereid (see getpeereid.c): builds libMonoPosixHelper.so beside this script, or into the folder given as $1.
set -e; out="$(cd "${1:-$(dirname "$0")}" && pwd)"; cc -shared -fPIC -O2 -Wall -o "$out/libMonoPosixHelper.so" "$(dirname "$0")/getpeereid.c"
