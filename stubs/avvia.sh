#!/usr/bin/env bash
# Starts NorleLin under Mono with the stand-ins for the Windows DLLs (stubs/win32) in place.
# Uses the DISPLAY that is set.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/win32
dotnet build src/NorleLin.csproj -v q -nologo
w="$PWD/stubs/win32"
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$w" LD_PRELOAD="$w/libkernel32.so"
exec mono src/bin/Debug/net48/NorleLin.exe
