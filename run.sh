#!/usr/bin/env bash
# Start: builds the player and the stand-ins, serves a data folder with the game-server
# stand-in on 127.0.0.1 and runs the launcher under Mono.
#   ./run.sh [data folder] [launcher arguments]
#   GAME_INSTALL_DIRS="dir1 dir2" places the game client stand-in (Catchfish.run) in those folders.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data="$here/example/data"
if [ $# -gt 0 ] && [ -d "$1" ]; then
    data=$(cd "$1" && pwd)
    shift
fi
port=${GAME_SERVER_PORT:-8642}
dotnet build "$here/example/Player.csproj" -nologo -v q >&2
dotnet build "$here/stubs/GameServer/GameServer.csproj" -nologo -v q >&2
cc -O2 -o "$here/stubs/Game/Catchfish.run" "$here/stubs/Game/catchfish.c"
for dir in ${GAME_INSTALL_DIRS:-}; do
    mkdir -p "$dir"
    install -m 755 "$here/stubs/Game/Catchfish.run" "$dir/Catchfish.run"
done
export MONO_IOMAP=all
mono "$here/stubs/GameServer/bin/Debug/net48/GameServer.exe" "$data" "$port" > /tmp/gameserver.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
export UNITY_STANDIN_WEB="http://127.0.0.1:$port"
mono "$here/example/bin/Debug/net48/Launcher.exe" "$@"
