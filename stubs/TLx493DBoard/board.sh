#!/usr/bin/env bash
# Stands in for the TLx493D sensor board on its USB serial port: socat links a pty as
# /dev/ttyUSB<name> to the board program (TLx493DBoard.exe under mono), the registry entry that
# PortManagerSerial walks names that port under $MONO_REGISTRY_PATH, and ptyshim.so (LD_PRELOAD)
# lets Mono's SerialPort open the pty.
#   board.sh start [--type TLV_A1B6|TLE_A2B6|TLE_W2B6|TLI_W2BW] [--fw 1.4.2]   prints the exports
#   board.sh stop
#   board.sh run CMD...      start, run CMD with the exports, stop; exits with CMD's code
# The name is $TLX493D_BOARD_NAME, by default TLx493D (start/stop) or TLx493D<pid> (run).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cmd="${1:-}"
shift || true
name="${TLX493D_BOARD_NAME:-TLx493D$([ "$cmd" = run ] && echo $$ || true)}"
dir="${TMPDIR:-/tmp}/tlx493d-board-$name"
dev="/dev/ttyUSB$name"
shim="$here/bin/ptyshim.so"
exe="$here/bin/Debug/net48/TLx493DBoard.exe"

start() {
    if [ ! -f "$shim" ] || [ "$here/ptyshim.c" -nt "$shim" ]; then
        mkdir -p "$here/bin"
        gcc -shared -fPIC -O2 -o "$shim" "$here/ptyshim.c" -ldl >&2
    fi
    if [ ! -f "$exe" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
        dotnet build "$here/TLx493DBoard.csproj" -nologo -v q >&2
    fi
    [ ! -e "$dir" ] || { echo "board.sh: $name is running; stop it first" >&2; exit 1; }
    mkdir -p "$dir"
    # the board runs from a copy, so a rebuild does not touch the running program
    cp "$exe" "$dir/"
    socat "PTY,link=$dev,rawer" "EXEC:mono $dir/TLx493DBoard.exe${*:+ $*}" >/dev/null 2>"$dir/board.log" &
    echo $! >"$dir/socat.pid"
    for _ in $(seq 100); do [ -e "$dev" ] && break; sleep 0.1; done
    [ -e "$dev" ] || { cat "$dir/board.log" >&2; stop; exit 1; }
    # holding the pty open keeps socat alive when the port is closed and opened again
    sleep infinity 3<>"$dev" >/dev/null 2>&1 &
    echo $! >"$dir/hold.pid"
    # Mono keeps a key as a folder of its lower-case name
    local key="$dir/registry/LocalMachine/system/currentcontrolset/enum/usb/vid_1366&pid_0105&mi_00/${name,,}"
    mkdir -p "$key/device parameters"
    printf '<values>\n<value name="PortName" type="string">%s</value>\n</values>\n' "$dev" >"$key/device parameters/values.xml"
    echo "export MONO_REGISTRY_PATH='$dir/registry'"
    echo "export LD_PRELOAD='$shim'"
    echo "export TLX493D_BOARD_PORT='$dev'"
}

stop() {
    for p in hold socat; do
        [ -f "$dir/$p.pid" ] && kill "$(cat "$dir/$p.pid")" 2>/dev/null || true
    done
    rm -rf "$dir"
    [ -L "$dev" ] && rm -f "$dev" || true
}

case "$cmd" in
    start) start "$@" ;;
    stop) stop ;;
    run)
        exports="$(start)"
        trap stop EXIT
        eval "$exports"
        set +e
        "$@"
        exit $?
        ;;
    *) sed -n '2,9p' "$0" >&2; exit 2 ;;
esac
