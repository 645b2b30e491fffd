#!/usr/bin/env bash
# Builds FileUploadWeb and serves it at http://127.0.0.1:$PORT/FUWebService.asmx:
# fastcgi-mono-server4 on 127.0.0.1:$FCGI_PORT behind nginx. Stopping this script stops both.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
dotnet build src -nologo -v q
run=$(mktemp -d)
sed -e "s|@RUN@|$run|" -e "s|@PORT@|$PORT|" -e "s|@ROOT@|$PWD/src|" -e "s|@FCGI_PORT@|$FCGI_PORT|" nginx.conf > "$run/nginx.conf"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:$FCGI_PORT & mono=$!
nginx -e stderr -c "$run/nginx.conf" &
trap "kill $mono $!; rm -rf '$run'" EXIT
wait -n
