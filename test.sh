#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono with the kernel32 stand-in preloaded.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
LD_PRELOAD="$PWD/stubs/bin/libkernel32.so" MONO_IOMAP=all dotnet test Origins.slnx --no-build -nologo "$@"
