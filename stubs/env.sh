# Sourced by stubs/run, tests/run and .ci/run (not part of the program): the environment the
# program runs in here, and the local server (stubs/server/server.py, reached through http_proxy).
#   standin_env STATE_DIR   registry (MONO_REGISTRY_PATH, HKLM), HOME (HKCU) under STATE_DIR,
#                           MONO_IOMAP, LD_LIBRARY_PATH and HOME/.mono/config (the native
#                           user32/kernel32, stubs/native), http_proxy
#   start_server STATE_DIR  starts the server on $STANDIN_PORT (18080) with its state (requests.log)
#                           in STATE_DIR, and exports STANDIN_STATE and http_proxy; keeps the server
#                           that answers there when STANDIN_STATE is set (its starter exported it),
#                           else, when another's server holds the port, takes a free port; sets
#                           STARTED_SERVER to the pid when this call started it
#   without_proxy COMMAND   runs a build with no proxy setting: restores and builds reach NuGet
#                           directly, never through the server, whatever the caller's environment holds
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
STANDIN_PORT="${STANDIN_PORT:-18080}"
export STANDIN_PORT

standin_env() {
    mkdir -p "$1/registry" "$1/home"
    export MONO_IOMAP=all
    export MONO_REGISTRY_PATH="$1/registry"
    export HOME="$1/home"
    mkdir -p "$HOME/.mono" && cp "$ROOT/stubs/native/mono.config" "$HOME/.mono/config"
    export LD_LIBRARY_PATH="$ROOT/out/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
    set_proxy
}

set_proxy() {
    export http_proxy="http://127.0.0.1:$STANDIN_PORT" HTTP_PROXY="http://127.0.0.1:$STANDIN_PORT"
    export no_proxy="" NO_PROXY=""
}

without_proxy() { env -u http_proxy -u HTTP_PROXY -u https_proxy -u HTTPS_PROXY -u all_proxy -u ALL_PROXY "$@"; }

server_up() { (exec 3<>"/dev/tcp/127.0.0.1/$STANDIN_PORT") 2>/dev/null; }

STARTED_SERVER=""
start_server() {
    if server_up; then
        [ -n "${STANDIN_STATE:-}" ] && { set_proxy; return 0; }
        STANDIN_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
        echo "port in use by another server: the local server takes port $STANDIN_PORT" >&2
    fi
    mkdir -p "$1"
    export STANDIN_STATE="$1"
    set_proxy
    python3 "$ROOT/stubs/server/server.py" "$STANDIN_PORT" >>"$1/server.out" 2>&1 &
    STARTED_SERVER=$!
    for _ in $(seq 50); do server_up && return 0; sleep 0.1; done
    echo "the server did not start on port $STANDIN_PORT (see $1/server.out)" >&2
    return 1
}
