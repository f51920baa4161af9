#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono, on a virtual display, with a
# throwaway HOME (so no test touches the real data folder) and the Windows stand-ins of stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/GigaSpare.Tests.csproj -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)" TMPDIR="$(mktemp -d)" MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" tests/bin/Release/net48/GigaSpare.Tests.dll -parallel none -noshadow
