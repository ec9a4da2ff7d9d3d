#!/usr/bin/env bash
# Builds and runs evleVex and evleVexCore with their stand-ins (see README.md).
#   ./run.sh test            build everything and run every test
#   ./run.sh core ARGS...    run evleVexCore with the sing-box stand-in beside it
#   ./run.sh client [PORT]   start the client on $DISPLAY with the control-plane stand-in
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
CORE_DIR="$ROOT/NortaFen.Core/bin/Release/net10.0"
CLIENT_DIR="$ROOT/NortaFen/bin/Release/net48"
XUNIT_CONSOLE="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

build_core() {
    dotnet build -c Release -v q -nologo -clp:NoSummary NortaFen.Core/evleVexCore.csproj >&2
    install -m 755 stubs/sing-box/sing-box.py "$CORE_DIR/sing-box.exe"
}

build_client() {
    gcc -shared -fPIC -O2 -o stubs/win32/libkernel32.so stubs/win32/win32.c
    cp stubs/win32/libkernel32.so stubs/win32/libuser32.so
    dotnet build -c Release -v q -nologo -clp:NoSummary "${1:-NortaFen/evleVex.csproj}" >&2
}

export EVLEVEX_CORE_HELPER="$CORE_DIR/evleVexCore"
export LD_LIBRARY_PATH="$ROOT/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_IOMAP=all

case "${1:-}" in
    test)
        build_core
        build_client tests/Client.Tests/Client.Tests.csproj
        dotnet test -c Release -nologo tests/Core.Tests/Core.Tests.csproj
        # The client's tests get their own data folder and shut down the core they started.
        XDG_DATA_HOME="$(mktemp -d)" xvfb-run -a -s "-screen 0 1280x900x24" \
            mono "$XUNIT_CONSOLE" tests/Client.Tests/bin/Release/net48/Client.Tests.dll -noshadow -parallel none
        ;;
    core)
        shift
        build_core
        cd "$OLDPWD"  # the caller's folder, for relative --config paths
        exec "$CORE_DIR/evleVexCore" "$@"
        ;;
    client)
        build_core
        build_client
        python3 stubs/control-plane/control_plane.py "${2:-8787}" --bootstrap "$CLIENT_DIR/bootstrap.json" &
        CONTROL_PLANE=$!
        trap 'kill $CONTROL_PLANE' EXIT
        sleep 1
        mono "$CLIENT_DIR/evleVex.exe"
        ;;
    *)
        sed -n '2,5p' "$0"
        exit 2
        ;;
esac
