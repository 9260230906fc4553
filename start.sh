#!/usr/bin/env bash
# Starts Program here with its stand-ins: builds, starts the service stand-in on localhost (PORT,
# 8443 by default), saves its address as the entry when none is saved, and runs Program.exe with
# Mono on the current display, or on Xvfb with icewm when there is none.
set -euo pipefail
cd "$(dirname "$0")"
port="${PORT:-8443}"
dotnet build -nologo -v q src/Program.csproj
dotnet build -nologo -v q stubs/service
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet stubs/service/bin/Debug/net10.0/Service.dll "$port" &
pids+=($!)
until curl -sk -o /dev/null "https://localhost:$port/"; do
    kill -0 "${pids[0]}" 2>/dev/null || { echo "The service stand-in did not start on port $port." >&2; exit 1; }
    sleep 0.5
done
config="${XDG_DATA_HOME:-$HOME/.local/share}/LANVORIO"
if [ ! -f "$config/entry.txt" ]; then
    mkdir -p "$config"
    echo "https://localhost:$port/" > "$config/entry.txt"
fi
if [ -z "${DISPLAY:-}" ]; then
    number=99
    while [ -e "/tmp/.X11-unix/X$number" ]; do number=$((number + 1)); done
    export DISPLAY=":$number"
    Xvfb "$DISPLAY" -screen 0 1400x900x24 &
    pids+=($!)
    sleep 1
    icewm &
    pids+=($!)
fi
echo "Log: $config/program.log"
mono src/bin/Debug/net48/Program.exe
