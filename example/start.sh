#!/usr/bin/env bash
# Builds the part, deploys it into this example site as SharePoint deploys a solution, and serves
# the site with fastcgi-mono-server4 behind nginx on http://127.0.0.1:${PORT:-8080}/.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
fcgi_port=${FASTCGI_PORT:-9000}
dotnet build "$here/../src/AEBlogRollupWebpart.csproj" -c Release -nologo -v q
out="$here/../src/bin/Release/net48"
mkdir -p "$here/bin" "$here/_layouts/15/images" "$here/_layouts/images"
cp "$out/AEBlogRollupWebpart.dll" "$out/Microsoft.SharePoint.dll" "$here/bin/"
# The product's layouts and images folders, under /_layouts/15/ (and /_layouts/ for version 14).
if [ -d "$out/Layouts" ]; then cp -r "$out/Layouts/." "$here/_layouts/15/"; fi
cp -r "$out/Images/." "$here/_layouts/15/images/"
cp -r "$out/Images/." "$here/_layouts/images/"
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  include /etc/nginx/mime.types;
  access_log $run/access.log;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  scgi_temp_path $run/scgi;
  uwsgi_temp_path $run/uwsgi;
  server {
    listen 127.0.0.1:$port;
    root $here;
    index default.aspx;
    location / {
      try_files \$uri @mono;
    }
    location ~ \.(aspx|axd)$ {
      try_files /dev/null @mono;
    }
    location @mono {
      fastcgi_pass 127.0.0.1:$fcgi_port;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$here"/ /socket=tcp:127.0.0.1:"$fcgi_port" > "$run/mono.log" 2>&1 &
mono_pid=$!
trap 'kill $mono_pid 2>/dev/null; rm -rf "$run"' EXIT
echo "Serving http://127.0.0.1:$port/ (Ctrl+C stops)"
nginx -c "$run/nginx.conf"
