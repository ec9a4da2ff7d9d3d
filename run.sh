#!/usr/bin/env bash
# Builds and runs evleVex and evleVexCore with their stand-ins (see README.md).
#   ./run.sh test            build everything that compiles and run every test
#   ./run.sh core ARGS...    run evleVexCore with the sing-box stand-in beside it
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
CORE_DIR="$ROOT/001_NortaFenCore/bin/Release/net10.0"

build_core() {
    dotnet build -c Release -v q -nologo -clp:NoSummary 001_NortaFenCore/evleVexCore.csproj >&2
    install -m 755 stubs/sing-box/sing-box.py "$CORE_DIR/sing-box.exe"
}

case "${1:-}" in
    test)
        build_core
        dotnet test -c Release -nologo tests/Core.Tests/Core.Tests.csproj
        ;;
    core)
        shift
        build_core
        exec "$CORE_DIR/evleVexCore" "$@"
        ;;
    *)
        sed -n '2,4p' "$0"
        exit 2
        ;;
esac
