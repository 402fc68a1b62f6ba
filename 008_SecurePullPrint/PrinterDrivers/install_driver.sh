#!/bin/bash
# Makes the PPDs beside this script readable by CUPS before a queue is made from them.
dir="$(cd "$(dirname "$0")" && pwd)"
chmod 644 "$dir"/*.ppd
echo "PPDs ready in $dir"
