#!/usr/bin/env bash
# Starts the stand-in for the DORROBEX ONLINE account backend and game server (stubs/AccountServer) in the background:
# builds it if needed, starts it on https://127.0.0.1:443 (restarts it if it runs with other options or an older build) and waits
# until https://accounts.example answers.
# Usage: start.sh [release-dir] [more server options]   |   start.sh stop
# Folder: $BRADAZA_STANDIN_DIR (default /var/lib/bradaza-standin): certificate, data/store.json, server.log, server.pid.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
DIR="${BRADAZA_STANDIN_DIR:-/var/lib/bradaza-standin}"
LOG="$DIR/server.log"; PIDFILE="$DIR/server.pid"
stop() { if [ -s "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then kill "$(cat "$PIDFILE")"; for _ in $(seq 50); do kill -0 "$(cat "$PIDFILE")" 2>/dev/null || break; sleep 0.1; done; fi; rm -f "$PIDFILE"; }
if [ "${1:-}" = "stop" ]; then stop; echo "stand-in stopped"; exit 0; fi
[ -s "$DIR/server.crt" ] && grep -q accounts.example /etc/hosts || BRADAZA_STANDIN_DIR="$DIR" "$HERE/setup-local.sh"
ARGS=(--data "$DIR/data" --cert-dir "$DIR")
if [ $# -gt 0 ] && [ "${1#--}" = "$1" ]; then ARGS+=(--release "$(cd "$1" && pwd)"); shift; fi
dotnet build "$HERE/AccountServer.csproj" -c Release --nologo -v q -clp:ErrorsOnly >/dev/null || dotnet build "$HERE/AccountServer.csproj" -c Release --nologo -v q
DLL="$HERE/bin/Release/net10.0/AccountServer.dll"
SIG="$(sha256sum "$DLL" | cut -c1-64) ${ARGS[*]} $*"
if [ -s "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null && [ "$(cat "$DIR/server.args" 2>/dev/null)" = "$SIG" ]; then
  echo "stand-in already running: PID $(cat "$PIDFILE"), log $LOG"; exit 0
fi
stop
nohup dotnet "$DLL" "${ARGS[@]}" "$@" >"$LOG" 2>&1 < /dev/null &
echo $! > "$PIDFILE"; echo "$SIG" > "$DIR/server.args"
for _ in $(seq 150); do
  if ! kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then echo "stand-in failed to start:" >&2; tail -20 "$LOG" >&2; exit 1; fi
  [ "$(curl -s -o /dev/null -w '%{http_code}' -X POST https://accounts.example/bradaza_api/online_verify.php -d '{}' || true)" = 401 ] && { echo "stand-in running: PID $(cat "$PIDFILE"), log $LOG"; exit 0; }
  sleep 0.2
done
echo "stand-in did not answer in 30 s; log $LOG" >&2; exit 1
