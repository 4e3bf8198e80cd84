#!/usr/bin/env bash
# Builds the launcher, its tests and the stand-ins of stubs/ (kernel32's into stubs/bin/).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -Wall -O2 -shared -fPIC -o stubs/bin/libkernel32.so stubs/kernel32.c
dotnet build Origins.slnx -nologo -v quiet
