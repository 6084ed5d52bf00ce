#!/usr/bin/env bash
# TorveNor's commands (see README.md):
#   ./run.sh test                  install what is missing, build, run the tests under Mono and Xvfb
#   ./run.sh start [POINT_CLOUD..] build, start the processing service stand-in and the Revit
#                                  stand-in with the add-in and a document holding the point clouds
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
PORT=${PORT:-8765}
ACCOUNT=${ACCOUNT:-demo@example.com:demo}

install() {
    local missing=""
    command -v mono >/dev/null || missing="mono-complete"
    command -v xvfb-run >/dev/null || missing="$missing xvfb xauth"
    command -v gcc >/dev/null || missing="$missing gcc"
    if [ -n "$missing" ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
    fi
}

case "${1:-}" in
test)
    install
    xvfb-run -a dotnet test tests/TorveNor.Tests/TorveNor.Tests.csproj --logger "console;verbosity=normal"
    ;;
start)
    shift
    install
    for project in stubs/Revit/Revit.csproj stubs/ProcessingService/ProcessingService.csproj src/TorveNor.csproj; do
        dotnet build -nologo -v q "$project"
    done
    addin=src/bin/Debug/net48
    gcc -shared -fPIC -o $addin/libadvapi32.so stubs/advapi32/advapi32.c
    # The add-in's service address (Properties.Settings) points at the stand-in on this machine.
    sed "s|SERVICE|http://127.0.0.1:$PORT|" stubs/Revit/Revit.exe.config > stubs/Revit/bin/Debug/net48/Revit.exe.config
    mono stubs/ProcessingService/bin/Debug/net48/ProcessingService.exe --port "$PORT" --account "$ACCOUNT" &
    service=$!
    trap 'kill $service' EXIT
    mono stubs/Revit/bin/Debug/net48/Revit.exe $addin/TorveNor.addin "$@"
    ;;
*)
    sed -n '2,5p' "$0"
    exit 2
    ;;
esac
