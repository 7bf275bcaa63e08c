#!/usr/bin/env bash
# Builds the program and its tests, starts what the tests use (the CUPS queue "Kiosko" and the stand-ins
# in stubs/), and runs the tests under Mono in Xvfb.
set -u
cd "$(dirname "$0")"
dotnet build tests/Kiosko.Tests.csproj -nologo -v q || exit 1
pids=()
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
up 631 || { cupsd -f >/dev/null 2>&1 & pids+=($!); for _ in 1 2 3 4 5 6 7 8 9 10; do sleep 1; up 631 && break; done; }
lpstat -p Kiosko >/dev/null 2>&1 || lpadmin -p Kiosko -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
if ! up 4406; then python3 stubs/servers.py --cloud-port 4480 >/dev/null 2>&1 & pids+=($!); sleep 1; fi
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
xvfb-run -a -s "-screen 0 1280x1024x24" sh -c 'openbox & mono "$0" tests/bin/Debug/net48/Kiosko.Tests.dll -noshadow -parallel none "$@"' "$runner" "$@"
