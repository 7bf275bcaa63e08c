#!/usr/bin/env bash
# Builds the program and its tests, starts what the tests use (the CUPS queue "Kiosko" and the stand-ins
# in stubs/), and runs the tests under Mono in Xvfb.
set -u
cd "$(dirname "$0")"
dotnet build tests/Kiosko.Tests.csproj -nologo -v q || exit 1
. stubs/services.sh
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
xvfb-run -a -s "-screen 0 1280x1024x24" sh -c 'openbox & mono "$0" tests/bin/Debug/net48/Kiosko.Tests.dll -noshadow -parallel none "$@"' "$runner" "$@"
