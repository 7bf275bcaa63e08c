#!/usr/bin/env bash
# Starts the kiosk here: the CUPS queue "Kiosko" (cups-pdf), the TPV server and cloud service stand-ins
# (stubs/servers.py, through stubs/services.sh), and the program under Mono, in Xvfb with a window manager when there is no display.
set -u
cd "$(dirname "$0")"
exe=bin/Debug/net48/Kiosko.exe
dotnet build Kiosko.csproj -v q -nologo >/dev/null || exit 1
. stubs/services.sh
# First start: point the program at the cloud stand-in; the server is asked for at the staff login.
[ -f bin/Debug/net48/kiosko.ini ] || printf '[kiosko]\ncloud_url=http://127.0.0.1:4480/cloud/kiosko/\n' > bin/Debug/net48/kiosko.ini
if [ -n "${DISPLAY:-}" ]; then mono "$exe"
else xvfb-run -a -s "-screen 0 1280x1024x24" sh -c 'openbox & mono "$0"' "$exe"
fi
