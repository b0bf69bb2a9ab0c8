#!/bin/sh
# Starts the launcher with its stand-ins from stubs/: builds it, lays the dev-tools stand-in
# beside Client.exe (once; later starts keep what an install changed), serves the update
# server's files on loopback, runs Client.exe under Mono and stops the server afterwards.
set -e
cd "$(dirname "$0")"
dotnet build Client -v q -nologo
out="$PWD/Client/bin/Debug/net48"
[ -d "$out/zsoft-wam-devs" ] || cp -r stubs/zsoft-wam-devs "$out/"
python3 -m http.server --directory stubs/server --bind 127.0.0.1 8765 >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
sleep 1
export MONO_IOMAP=all PATH="$out/zsoft-wam-devs/devtools:$PWD/stubs:$PATH"
cd "$out"
run='mono Client.exe; while pgrep -f '生产线[.]exe' >/dev/null; do sleep 1; done'
if [ -n "$DISPLAY" ]; then sh -c "$run"; else xvfb-run -a sh -c "$run"; fi
