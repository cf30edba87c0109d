#!/usr/bin/env bash
# Starts PollStudio on http://127.0.0.1:8080: the MongoDB stand-in (stubs/mongod) on 127.0.0.1:27017,
# fastcgi-mono-server4 on the web root src/ (127.0.0.1:9000) and nginx in front of it.
# "scripts/start.sh stop" stops them. Build first (scripts/test.sh does both).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=/tmp/pollstudio
mkdir -p "$run/nginx" /tmp/PollStudio/Mail

for pid in "$run"/*.pid; do
  [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
  rm -f "$pid"
done
[ -f "$run/nginx/nginx.pid" ] && kill "$(cat "$run/nginx/nginx.pid")" 2>/dev/null || true
[ "$1" = "stop" ] && exit 0
sleep 1

node "$root/stubs/mongod/server.js" --port 27017 > "$run/mongod.log" 2>&1 &
echo $! > "$run/mongod.pid"

fastcgi-mono-server4 /applications=/:"$root/src/" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx/nginx.conf" <<CONF
worker_processes 1;
pid nginx.pid;
error_log error.log;
events { worker_connections 256; }
http {
  access_log access.log;
  client_max_body_size 100m;
  client_body_temp_path tmp_body;
  fastcgi_temp_path tmp_fastcgi;
  fastcgi_read_timeout 300;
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

for i in $(seq 1 60); do
  if curl -sf -o /dev/null http://127.0.0.1:8080/abc; then
    echo "PollStudio answers on http://127.0.0.1:8080"
    exit 0
  fi
  sleep 1
done
echo "PollStudio did not start; see $run/*.log" >&2
exit 1
