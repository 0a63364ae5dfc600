#!/usr/bin/env bash
# Starts the Norverex Apps4 web application: the private MariaDB (scripts/db.sh), a site root in .run/site
# (markup files, Web.config, bin/, and the WSAcces stand-in from stubs/ in ws/), fastcgi-mono-server4 and nginx
# on 127.0.0.1, port NORVEREX_PORT (8080 by default). Started again, it replaces the running one.
set -euo pipefail
cd "$(dirname "$0")/.."
RUN=$PWD/.run
SITE=$RUN/site
PORT=${NORVEREX_PORT:-8080}
FCGI_PORT=${NORVEREX_FCGI_PORT:-9081}
SRC=Norvatro.Norverex.Apps4

scripts/db.sh
dotnet build Backend.sln -nologo -v q -clp:ErrorsOnly

for pid in "$RUN/fastcgi.pid" "$RUN/nginx.pid"; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
done

rm -rf "$SITE"
mkdir -p "$SITE/bin" "$SITE/ws" "$RUN/tmp"
cp "$SRC/Index.aspx" "$SRC/Global.asax" "$SRC"/Maintenance/*.aspx "$SITE/"
sed -e "s/127.0.0.1:8080/127.0.0.1:$PORT/" -e "s/Port=3307/Port=${NORVEREX_DB_PORT:-3307}/" "$SRC/Web.config" >"$SITE/Web.config"
cp "$SRC"/bin/Debug/net48/*.dll "$SITE/bin/"
cp stubs/wsacces.asmx "$SITE/ws/"

fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:"$FCGI_PORT" >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/tmp/body;
    fastcgi_temp_path $RUN/tmp/fastcgi;
    proxy_temp_path $RUN/tmp/proxy;
    uwsgi_temp_path $RUN/tmp/uwsgi;
    scgi_temp_path $RUN/tmp/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf" -p "$RUN"

for _ in $(seq 120); do
    curl -sf -o /dev/null "http://127.0.0.1:$PORT/Maintenance.aspx" && break
    sleep 1
done
echo "Norverex Apps4: http://127.0.0.1:$PORT/Index.aspx (maintenance: /Maintenance.aspx, tests: /TestActions.aspx)"
