#!/bin/bash
# Starts GarmeMex as a service in mono-service, in the foreground, with its stand-ins: the
# directory (slapd, stubs/ldap), the SCIM service and the update server (stubs/servers), and
# Msiexec.exe (stubs/) on PATH. Builds first when needed. Ctrl+C, or the "shutdown" message on
# the service's pipe, ends it; the stand-ins started here are stopped on the way out.
#   stubs/start.sh [settings file, default stubs/garmemex.config]
# The log goes to $GARMEMEX_LOG (default /tmp/garmemex.log).
set -euo pipefail

ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
CONFIG="$(realpath "${1:-$ROOT/stubs/garmemex.config}")"
LOG="${GARMEMEX_LOG:-/tmp/garmemex.log}"
EXE="$ROOT/src/bin/Debug/net48/GarmeMex.exe"
SERVERS="$ROOT/stubs/servers/bin/Debug/net48/Servers.exe"

if [ ! -f "$EXE" ] || [ ! -f "$SERVERS" ] ||
    [ -n "$(find "$ROOT/src" "$ROOT/stubs/servers" -name '*.cs' -newer "$EXE" -o -name '*.cs' -newer "$SERVERS")" ]; then
    dotnet build "$ROOT/GarmeMex.slnx"
fi

PIDS=()
cleanup() {
    for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null || true; done
    "$ROOT/stubs/ldap/ldap.sh" stop
}
trap cleanup EXIT

GARMEMEX_LDAP_PORT=3890 "$ROOT/stubs/ldap/ldap.sh" start
mono "$SERVERS" scim http://127.0.0.1:9440/v2/ stand-in-token garmemex.local corp.garmemex.local &
PIDS+=($!)
mono "$SERVERS" update http://127.0.0.1:9441/ "$ROOT/stubs/updates" &
PIDS+=($!)
sleep 1

export PATH="$ROOT/stubs:$PATH"
echo "GarmeMex log: $LOG"
touch "$LOG"
FROM=$(($(stat -c %s "$LOG") + 1))
# mono-service leaves its lock file behind when killed, and then refuses to start: clear it.
rm -f /tmp/garmemex.lock
mono-service --no-daemon -l:/tmp/garmemex.lock "$EXE" -c "$CONFIG" -l "$LOG" &
SERVICE=$!
# Ctrl+C reaches the script only: stop the service as the service manager would, with SIGTERM.
trap 'kill -TERM $SERVICE' INT TERM
# A service that stopped itself (the pipe's "shutdown") leaves mono-service waiting for a signal;
# its closed log tells that OnStop has run.
while kill -0 $SERVICE 2>/dev/null; do
    if tail -c +$FROM "$LOG" | grep -q '\[LOG\] log closed'; then
        kill -KILL $SERVICE
    fi
    sleep 1
done
wait $SERVICE || true
