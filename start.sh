#!/usr/bin/env bash
# Starts the whole example on this machine: a PostgreSQL cluster of its own, the tables and the
# sample data, the stand-in server (127.0.0.1:5081) and the example host (127.0.0.1:5080).
#   bash start.sh      everything; Ctrl+C stops the two servers
#   bash start.sh db   only PostgreSQL on 127.0.0.1:55432 (what .ci/run uses)
set -euo pipefail
cd "$(dirname "$0")"
PGPORT=55432
PGROOT="${TMPDIR:-/tmp}/crm-pg"
DB="Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=crm"

as_postgres() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$1"; else bash -c "$1"; fi; }

start_db() {
    if ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    fi
    local bin; bin=$(dirname "$(ls /usr/lib/postgresql/*/bin/initdb | sort -V | tail -1)")
    mkdir -p "$PGROOT"
    [ "$(id -u)" = 0 ] && chown postgres "$PGROOT"
    # initdb refuses to run as root, so the cluster belongs to the postgres user.
    [ -f "$PGROOT/data/PG_VERSION" ] || as_postgres "$bin/initdb -D '$PGROOT/data' -U postgres --auth=trust >/dev/null"
    as_postgres "$bin/pg_ctl -D '$PGROOT/data' status >/dev/null" ||
        as_postgres "$bin/pg_ctl -D '$PGROOT/data' -l '$PGROOT/log' -w -o \"-p $PGPORT -k '$PGROOT' -c listen_addresses=127.0.0.1\" start >/dev/null"
}

load_db() {
    local psql="psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p $PGPORT -U postgres"
    $psql -d postgres -c "DROP DATABASE IF EXISTS crm WITH (FORCE)" -c "CREATE DATABASE crm"
    $psql -d crm -f stubs/stand-ins.sql -f TELTATRO.CRM.Infrastructure/schema.sql -f stubs/sample-data.sql
}

start_db
[ "${1:-}" = db ] && exit 0
load_db

# The pages are written for Bootstrap 5; the host serves it from wwwroot/lib (not committed).
if [ ! -f example/wwwroot/lib/bootstrap/css/bootstrap.min.css ]; then
    npm install --silent --no-save --prefix "$PGROOT/npm" bootstrap@5
    mkdir -p example/wwwroot/lib && cp -r "$PGROOT/npm/node_modules/bootstrap/dist" example/wwwroot/lib/bootstrap
fi
# The pages draw their icons with Open Iconic's font (class "oi").
if [ ! -f example/wwwroot/lib/open-iconic/font/css/open-iconic-bootstrap.min.css ]; then
    npm install --silent --no-save --prefix "$PGROOT/npm" open-iconic@1.1.1
    mkdir -p example/wwwroot/lib/open-iconic && cp -r "$PGROOT/npm/node_modules/open-iconic/font" example/wwwroot/lib/open-iconic/font
fi

dotnet build -v q -nologo
trap 'kill 0' EXIT
STANDINS=http://127.0.0.1:5081
# The cron-jobs page and the cron stand-in read these from the environment.
export CRON_SERVICE_URL=$STANDINS AGENTS_API_KEY=local-example-key
dotnet run --no-build --project stubs/TELTATRO.StandIns.Server -- --urls $STANDINS "--ConnectionStrings:Crm=$DB" &
dotnet run --no-build --project example -- --urls http://127.0.0.1:5080 "--ConnectionStrings:Crm=$DB" \
    --StandIns:ServerUrl=$STANDINS --CrmApi:BaseUrl=$STANDINS --NoteStream:BaseUrl=$STANDINS --Agents:BaseUrl=$STANDINS --CrmDeepLinkBaseUrl=http://127.0.0.1:5080 &
echo "Open http://127.0.0.1:5080/"
wait
