#!/usr/bin/env bash
# Starts the launcher with its stand-ins, all on 127.0.0.1: the update server (serving stubs/files and
# the game stand-in), the game's login and game servers, the tunnel gateway and Discord. The launcher
# is copied into an empty folder, ORIGINS_RUN/player, and started there under Mono (under Xvfb where
# there is no display). Arguments go to the launcher, e.g. --uninstall.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
run=${ORIGINS_RUN:-/tmp/origins-run}
login=5816 game=5817 gateway=5820 update=8088
rm -rf "$run/served" && mkdir -p "$run/player" && cp -r stubs/files "$run/served"
cp stubs/Conquer/bin/Debug/net48/Conquer.exe "$run/served/"
cp src/OriginsLauncher/bin/Debug/net48/OriginsLauncher.exe "$run/player/"

trap 'kill $(jobs -p) 2>/dev/null' EXIT
python3 stubs/servers.py $login $game &
mono stubs/Gateway/bin/Debug/net48/Gateway.exe $gateway $login $game &
mono stubs/Discord/bin/Debug/net48/Discord.exe &
python3 stubs/update_server.py "$run/served" $update $login $gateway $game &
sleep 1

export ORIGINS_UPDATE_URL=http://127.0.0.1:$update/ MONO_IOMAP=all PATH="$PWD/stubs/cmd:$PATH"
export LD_PRELOAD="$PWD/stubs/bin/libkernel32.so"
cd "$run/player"
if [ -n "${DISPLAY:-}" ]; then mono OriginsLauncher.exe "$@"; else xvfb-run -a mono OriginsLauncher.exe "$@"; fi
# A launcher that moved itself into a folder of its own runs on from there; the stand-ins stay while it does.
while pgrep -f OriginsLauncher.exe >/dev/null; do sleep 1; done
