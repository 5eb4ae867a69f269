#!/usr/bin/env bash
# Builds the launcher, starts the stand-in game server and update server from stubs/, and opens the
# launcher window under Xvfb. The update server serves bin/update-files (seeded from data/ on the
# first run); change a file there and the launcher fetches it.
set -e
cd "$(dirname "$0")"
dotnet build CyvaTor.csproj -v q -nologo
if [ ! -d bin/update-files ]; then mkdir -p bin/update-files && cp -r data bin/update-files/; fi
python3 stubs/game_server.py 7171 & game=$!
python3 stubs/update_server.py bin/update-files 8181 & update=$!
trap 'kill $game $update 2>/dev/null' EXIT
sleep 1
xvfb-run -a -s "-screen 0 1280x1024x24" mono bin/Debug/net48/CyvaTor.exe "$@"
