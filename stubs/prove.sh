#!/usr/bin/env bash
# Builds everything and runs all the tests under Xvfb, inside a network namespace that holds a
# Tailscale-range address (100.64.0.1 on a veth pair, both ends up). Needs root for `ip netns`.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/win32
dotnet build NorleLin.sln
ns=norlelin-prove
# The program's files and Mono's registry (~/.mono/registry) go to a home of their own.
casa=$(mktemp -d)
trap 'ip netns del "$ns" 2>/dev/null || true; rm -rf "$casa"' EXIT
ip netns del "$ns" 2>/dev/null || true
ip netns add "$ns"
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip link add ts0 type veth peer name ts1
ip netns exec "$ns" ip addr add 100.64.0.1/24 dev ts0
ip netns exec "$ns" ip link set ts0 up
ip netns exec "$ns" ip link set ts1 up
w="$PWD/stubs/win32"
ip netns exec "$ns" env HOME="$casa" XDG_CONFIG_HOME="$casa/.config" DOTNET_CLI_HOME="$casa" \
    PATH="$PWD/stubs:$PATH" TAILSCALE_PARI=100.64.0.1 LD_LIBRARY_PATH="$w" LD_PRELOAD="$w/libkernel32.so" \
    xvfb-run -a -s "-screen 0 1280x900x24" dotnet test NorleLin.sln --no-build
