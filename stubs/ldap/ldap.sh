#!/bin/bash
# A stand-in for an Active Directory domain controller: runs Debian's slapd with garmemex.schema
# and the seed.ldif tree (dc=garmemex,dc=local) on ldap://127.0.0.1:$GARMEMEX_LDAP_PORT/ (3890 by
# default). Anonymous binds may read; cn=admin,dc=garmemex,dc=local with password "secret" may
# write. Its data lives in a run folder of its own and never touches the system's slapd.
#   ldap.sh start   stop any instance on that port, load a fresh copy of the seed, start, wait
#   ldap.sh stop    stop it and remove its run folder
set -euo pipefail

PORT="${GARMEMEX_LDAP_PORT:-3890}"
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="${TMPDIR:-/tmp}/garmemex-ldap-$PORT"
URL="ldap://127.0.0.1:$PORT/"

stop() {
    if [ -f "$RUN/slapd.pid" ]; then
        local pid
        pid="$(cat "$RUN/slapd.pid")"
        # Its data is thrown away, so no clean shutdown (which takes slapd about two seconds).
        kill -9 "$pid" 2>/dev/null || true
        # Gone, or a zombie (its port is free then) that the machine's init has yet to reap.
        for _ in $(seq 100); do
            case "$(ps -o stat= -p "$pid")" in ""|Z*) break ;; esac
            sleep 0.05
        done
    fi
    rm -rf "$RUN"
}

start() {
    stop
    mkdir -p "$RUN/db"
    # AD keeps streetAddress apart from street and returns it under its own name, while core.schema
    # makes it an alias that slapd returns as street: drop the alias (and cosine's uses of it),
    # garmemex.schema defines it.
    sed "s/NAME ( 'street' 'streetAddress' )/NAME 'street'/" /etc/ldap/schema/core.schema > "$RUN/core.schema"
    sed "s/streetAddress/street/" /etc/ldap/schema/cosine.schema > "$RUN/cosine.schema"
    sed -e "s|@STUBS@|$HERE|g" -e "s|@RUN@|$RUN|g" "$HERE/slapd.conf" > "$RUN/slapd.conf"
    slapadd -q -f "$RUN/slapd.conf" -l "$HERE/seed.ldif"
    # Detached from the caller's pipes, so a caller reading this script's output is not held open.
    if ! slapd -f "$RUN/slapd.conf" -h "$URL" </dev/null >"$RUN/slapd.log" 2>&1; then
        echo "slapd did not start on $URL" >&2
        cat "$RUN/slapd.log" >&2
        return 1
    fi
    for _ in $(seq 100); do
        # Our own slapd, not some other server on the port, must be the one answering.
        if [ -f "$RUN/slapd.pid" ] && kill -0 "$(cat "$RUN/slapd.pid")" 2>/dev/null &&
            ldapsearch -x -H "$URL" -b "" -s base >/dev/null 2>&1; then
            return 0
        fi
        sleep 0.1
    done
    echo "slapd did not answer on $URL" >&2
    cat "$RUN/slapd.log" >&2
    return 1
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
