#!/usr/bin/env bash
# Starts the stand-in update server (stubs/server) and the PrisaRix service under Mono's service host;
# `bash run-service.sh stop` stops the service (SIGTERM, which runs OnStop) and the server.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
bin="$root/PrisaRix.WindowsService/bin/Debug/net48"
run="${PRISARIX_RUN:-/tmp/prisarix}"
mkdir -p "$run"
export MONO_IOMAP=all
export MONO_EVENTLOG_TYPE="local:$run/eventlog"

case "${1:-start}" in
    start)
        bash "$root/stubs/server/prepare.sh"
        nohup bash "$root/stubs/server/serve.sh" > "$run/server.log" 2>&1 &
        echo $! > "$run/server.pid"
        mono-service -l:"$run/service.lock" -n:PrisaRix -d:"$bin" "$bin/PrisaRixWindowsService.exe"
        echo "PrisaRix started; log: /usr/share/Torritix/PrisaRix/Logs/PrisaRixService.log, event log: $run/eventlog"
        ;;
    stop)
        if [ -f "$run/service.lock" ]; then
            pid="$(cat "$run/service.lock")"
            kill "$pid" || true
            while kill -0 "$pid" 2>/dev/null; do sleep 1; done
            rm -f "$run/service.lock"
        fi
        if [ -f "$run/server.pid" ]; then
            kill "$(cat "$run/server.pid")" 2>/dev/null || true
            rm -f "$run/server.pid"
        fi
        echo "PrisaRix stopped"
        ;;
esac
