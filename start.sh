#!/usr/bin/env bash
# Starts the kiosk here: the CUPS queue "Kiosko" (cups-pdf), the TPV server and cloud service stand-ins
# (stubs/servers.py), and the program under Mono, in Xvfb with a window manager when there is no display.
set -u
cd "$(dirname "$0")"
exe=bin/Debug/net48/Kiosko.exe
dotnet build Kiosko.csproj -v q -nologo >/dev/null || exit 1
pids=()
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
up 631 || { cupsd -f >/dev/null 2>&1 & pids+=($!); for _ in 1 2 3 4 5 6 7 8 9 10; do sleep 1; up 631 && break; done; }
lpstat -p Kiosko >/dev/null 2>&1 || lpadmin -p Kiosko -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
if ! up 4406; then python3 stubs/servers.py --cloud-port 4480 & pids+=($!); sleep 1; fi
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
# First start: point the program at the cloud stand-in; the server is asked for at the staff login.
[ -f bin/Debug/net48/kiosko.ini ] || printf '[kiosko]\ncloud_url=http://127.0.0.1:4480/cloud/kiosko/\n' > bin/Debug/net48/kiosko.ini
if [ -n "${DISPLAY:-}" ]; then mono "$exe"
else xvfb-run -a -s "-screen 0 1280x1024x24" sh -c 'openbox & mono "$0"' "$exe"
fi
