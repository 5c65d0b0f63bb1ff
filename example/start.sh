#!/usr/bin/env bash
# Builds ControlLoading.dll and serves the example site (or the site folder given second) on
# 127.0.0.1:PORT, with nginx in front of fastcgi-mono-server4. Ctrl-C or a signal stops both.
set -eu
port=${1:?usage: bash example/start.sh PORT [SITE_FOLDER]}
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${2:-$here}" && pwd)

dotnet build "$here/../src/ControlLoading" -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false >&2
[ "$site" = "$here" ] || cp -r "$here/bin" "$site/"

fastcgi_port=9000
while (exec 3<>"/dev/tcp/127.0.0.1/$fastcgi_port") 2>/dev/null; do fastcgi_port=$((fastcgi_port + 1)); done

run=$(mktemp -d)
chmod 755 "$run"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$port;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fastcgi_port;
        }
    }
}
CONF

pids=()
stop()
{
    trap - INT TERM EXIT
    kill "${pids[@]}" 2>/dev/null || true
    wait
    rm -rf "$run"
}
trap stop INT TERM EXIT

fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fastcgi_port /printlog=False &
pids+=($!)
nginx -p "$run" -e "$run/error.log" -c "$run/nginx.conf" &
pids+=($!)
echo "Serving $site on http://127.0.0.1:$port/" >&2
wait -n
