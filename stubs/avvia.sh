#!/usr/bin/env bash
# Starts the api.php stand-in (stubs/server) with the demo account, then NorleLin under Mono with
# the stand-ins for the Windows DLLs (stubs/win32) in place. Uses the DISPLAY that is set.
# Sign in with server http://127.0.0.1:8080/appunti/api.php, user demo, password demo-norlelin.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/win32
dotnet build NorleLin.sln -v q -nologo -clp:ErrorsOnly
mono stubs/server/bin/Debug/net48/ServerApi.exe --utente demo --password demo-norlelin &
server=$!
trap 'kill $server' EXIT
w="$PWD/stubs/win32"
PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$w" LD_PRELOAD="$w/libkernel32.so" mono src/bin/Debug/net48/NorleLin.exe
