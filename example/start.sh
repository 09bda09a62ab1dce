#!/usr/bin/env bash
# The start: runs the web service stand-in and the start program together.
# Usage: example/start.sh [game folder] [script] [server options]
#   (defaults: a new temporary folder, example/demo.txt, none; e.g. "--interpreter-status 429")
set -euo pipefail
cd "$(dirname "$0")/.."
game=${1:-$(mktemp -d)}
script=${2:-example/demo.txt}
server_options=${3:-}
dotnet build RENMETO.sln -v quiet -nologo >/dev/null
dotnet stubs/Overpass/bin/Debug/net10.0/OverpassStandIn.dll --port 8790 $server_options >"$game.overpass.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
export STANDIN_HOSTS="overpass-api.de=127.0.0.1:8790 overpass.kumi.systems=127.0.0.1:8790 overpass.private.coffee=127.0.0.1:8790 api.openstreetmap.org=127.0.0.1:8790"
dotnet example/bin/Debug/net10.0/Example.dll "$game" "$script"
