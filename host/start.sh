#!/usr/bin/env bash
# Startar webbgränssnittet på 127.0.0.1: programserverns ersättning (stubs/AppServer),
# mono-fastcgi-server4 med src/Mobile och nginx framför. Ctrl-C stoppar allt som startats.
# Sidorna bygger absoluta länkar utan port, så webbservern lyssnar på port 80.
# Miljö: HTTP_ADDR (127.0.0.1), WEB_DIR (src/Mobile), APP_LOG (programserverns logg),
# APP_PORT (porten i settings.ini), NO_APP=1 startar ingen programserver.
set -eu
ROOT=$(cd "$(dirname "$0")/.." && pwd)
WEB=${WEB_DIR:-$ROOT/src/Mobile}
HTTP_ADDR=${HTTP_ADDR:-127.0.0.1}
if [ ! -f "$ROOT/src/Mobile/bin/Mobile.dll" ] || [ -n "$(find "$ROOT/src" "$ROOT/stubs" -newer "$ROOT/src/Mobile/bin/Mobile.dll" -name '*.cs')" ]; then
	dotnet build "$ROOT/Mobile.slnx" -nologo -v q
fi
RUN=$(mktemp -d)
PIDS=""
trap 'kill $PIDS 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
if [ -z "${NO_APP:-}" ]; then
	APP_PORT=${APP_PORT:-$(sed -n 's/^port=\([0-9]*\).*/\1/Ip' "$WEB/settings.ini" 2>/dev/null)}
	mono "$ROOT/stubs/AppServer/bin/AppServer.exe" "${APP_PORT:-5000}" "${APP_LOG:-$RUN/appserver.log}" &
	PIDS="$PIDS $!"
fi
# Loggmappen innan settings.ini lästs är c:\tmp, relativt arbetsmappen här.
mkdir -p "$RUN/c:/tmp"
cd "$RUN"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$WEB" /socket=unix:"$RUN/fastcgi.sock" &
PIDS="$PIDS $!"
sed -e "s|@RUN@|$RUN|g" -e "s|@WEB@|$WEB|g" -e "s|@HTTP_ADDR@|$HTTP_ADDR|g" "$ROOT/host/nginx.conf" > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf" -p "$RUN" &
PIDS="$PIDS $!"
echo "http://$HTTP_ADDR/start.aspx (loggar i $RUN)"
wait
