#!/usr/bin/env bash
# Builds the site and the stand-ins, starts the stand-ins (SQL Server on 127.0.0.1:1433, web services
# on 127.0.0.1:5080), the site under fastcgi-mono-server4 on 127.0.0.1:9001 and nginx on
# http://127.0.0.1:8080/. Ctrl-C stops them all. `./run.sh --reset` rebuilds the database first.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
web=$root/IxteLin/src/IxteLin
run=${RUN_DIR:-$root/.run}
for port in 8080 9001 1433 5080; do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "port $port is in use: is the site already running?"; exit 1; fi
done
dotnet build IxteLin/IxteLin.csproj -v q -nologo
dotnet build stubs/StandIn/StandIn.csproj -c Release -v q -nologo
mkdir -p "$run/logs" "$run/temp"
ln -sfn "$web" "$run/html"
pids=()
nginx=false
stop() { $nginx && nginx -p "$run/" -c "$root/deploy/nginx.conf" -s stop; kill "${pids[@]}" 2>/dev/null || true; }
trap stop EXIT
trap 'exit 0' INT TERM
dotnet stubs/StandIn/bin/Release/net10.0/StandIn.dll "$@" > "$run/standin.log" 2>&1 &
pids+=($!)
until grep -q '^ready' "$run/standin.log"; do kill -0 "${pids[0]}" || { cat "$run/standin.log"; exit 1; }; sleep 0.5; done
fastcgi-mono-server4 /applications=/:"$web"/ /socket=tcp:127.0.0.1:9001 > "$run/fastcgi.log" 2>&1 &
pids+=($!)
nginx -p "$run/" -c "$root/deploy/nginx.conf" && nginx=true
echo "ready: open http://127.0.0.1:8080/ (admin panel http://127.0.0.1:8080/Admin/Login)"
wait "${pids[@]}"
