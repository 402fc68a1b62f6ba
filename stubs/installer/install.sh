#!/bin/bash
# Stand-in for the macOS installer package (not in the tree): lays out what it installs on this
# machine and enrols the agent with a server, as root.
#   install.sh [server]   server: the stand-in cloud's base URL, e.g. http://127.0.0.1:8780
# Without a server it only lays out the printer drivers, their scripts, the CUPS backend and the
# JobSender launcher (which runs the repo's built JobSender: build first).
set -e
root="$(cd "$(dirname "$0")/../.." && pwd)"
base="/Library/Application Support/Evritro"
mkdir -p "$base/PrintScout/PrinterDrivers"
cp "$root"/008_SecurePullPrint/PrinterDrivers/* "$root/007_PpdParser/src/Evritro/Mps/PpdParser/Resources/ippeve.ppd" "$base/PrintScout/PrinterDrivers/"
install -m 700 "$root/stubs/cups/paagent" /usr/lib/cups/backend/paagent
launcher="$base/PrintScout/JobSender.app/Contents/MacOS/JobSender"
mkdir -p "$(dirname "$launcher")"
cat > "$launcher" <<EOF
#!/bin/bash
# Stand-in for the JobSender program of the app bundle (JobSender.app): runs the repo's built JobSender.
exec dotnet "$root/003_ElteLixPrintAgent/bin/Debug/net10.0/JobSender.dll" "\$@"
EOF
chmod 755 "$launcher"
[ -n "$1" ] || exit 0
# The install config the server issues (with a customer key), and the server's URL in the settings.
mkdir -p "$base/PrintScout/Deployment"
curl -sf "${1%/}/beacon/installconfig" > "$base/PrintScout/Deployment/InstallConfig.ini"
python3 - "$base/PrintScout.plist" "${1%/}/beacon/" <<'PY'
import os, plistlib, sys
path, url = sys.argv[1], sys.argv[2]
data = plistlib.load(open(path, "rb")) if os.path.exists(path) else {}
data["ServerUrl"] = url
plistlib.dump(data, open(path, "wb"))
PY
