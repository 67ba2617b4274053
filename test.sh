#!/usr/bin/env bash
# Builds Scanner.sln and runs the tests under Mono; closes with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build Scanner.sln -c Release -nologo -clp:ErrorsOnly || exit 1
mkdir -p stubs/Instrument/bin && gcc -shared -fPIC -o stubs/Instrument/bin/ptyshim.so stubs/Instrument/ptyshim.c -ldl || exit 1
export LD_PRELOAD=$PWD/stubs/Instrument/bin/ptyshim.so  # SerialPort.Open on the stand-in's pty under Mono
out=tests/Scanner.Tests/bin/Release/net48
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
log=$(mktemp)
mono "$runner" "$out/Scanner.Tests.dll" -noshadow -parallel none "$@" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
sum=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$log" | tail -1)
read -r total errors failed skipped <<<"$(echo "$sum" | grep -Eo '[0-9]+' | tr '\n' ' ')"
echo "$((${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
[ -n "$sum" ] && [ "$rc" -eq 0 ]
