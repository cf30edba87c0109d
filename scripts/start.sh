#!/usr/bin/env bash
# Installs what is missing, builds and starts PollStudio on http://127.0.0.1:8080: the MongoDB stand-in
# (stubs/mongod) on 127.0.0.1:27017, fastcgi-mono-server4 on the web root src/ (127.0.0.1:9000), nginx in front.
# "scripts/start.sh stop" stops them.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=/tmp/pollstudio
mkdir -p "$run/nginx" /tmp/PollStudio/Mail "$root/src/Temp"
for pid in "$run"/*.pid "$run/nginx/nginx.pid"; do
  [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
  rm -f "$pid"
done
[ "$1" = "stop" ] && exit 0

packages="mono-runtime libmono-system-web4.0-cil mono-fastcgi-server4 nginx-light curl"
if ! dpkg -s $packages > /dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages > /dev/null
fi
[ -d "$root/stubs/mongod/node_modules" ] || (cd "$root/stubs/mongod" && npm ci --silent)
dotnet build "$root/src/PollStudio.csproj" -nologo -v q
sleep 1

node "$root/stubs/mongod/server.js" --port 27017 > "$run/mongod.log" 2>&1 &
echo $! > "$run/mongod.pid"
fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
cat > "$run/nginx/nginx.conf" <<CONF
pid nginx.pid;
error_log error.log;
events { }
http {
  access_log access.log;
  client_max_body_size 100m;
  client_body_temp_path tmp_body;
  fastcgi_temp_path tmp_fastcgi;
  server {
    listen 127.0.0.1:8080;
    root $root/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -p "$run/nginx/" -c "$run/nginx/nginx.conf"

for i in $(seq 1 90); do
  if curl -sf -o /dev/null http://127.0.0.1:8080/abc; then
    echo "PollStudio answers on http://127.0.0.1:8080"
    exit 0
  fi
  sleep 1
done
echo "PollStudio did not start; see $run/*.log" >&2
exit 1
