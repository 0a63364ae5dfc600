#!/usr/bin/env bash
# Starts this checkout's private MariaDB (data in .run/mariadb, on 127.0.0.1, port NORVEREX_DB_PORT, 3307 by default)
# and, the first time or with --reset,, creates the norverex database and user and loads the schema that ships with the code.
set -euo pipefail
cd "$(dirname "$0")/.."
RUN=$PWD/.run
DB_PORT=${NORVEREX_DB_PORT:-3307}
SQL="mariadb --no-defaults --socket=$RUN/mariadb.sock -uroot"
mkdir -p "$RUN"

if ! $SQL -e "SELECT 1" >/dev/null 2>&1; then
    if [ ! -d "$RUN/mariadb" ]; then
        mariadb-install-db --no-defaults --datadir="$RUN/mariadb" --user="$(id -un)" \
            --auth-root-authentication-method=normal >"$RUN/mariadb-install.log" 2>&1
    fi
    mariadbd --no-defaults --datadir="$RUN/mariadb" --user="$(id -un)" --socket="$RUN/mariadb.sock" \
        --bind-address=127.0.0.1 --port="$DB_PORT" --pid-file="$RUN/mariadb.pid" \
        --log-error="$RUN/mariadb.log" >/dev/null 2>&1 &
    for _ in $(seq 60); do $SQL -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
fi

[ "${1:-}" = --reset ] && $SQL -e "DROP DATABASE IF EXISTS norverex"
if [ -z "$($SQL -N -e "SHOW DATABASES LIKE 'norverex'")" ]; then
    $SQL -e "CREATE DATABASE norverex;
        CREATE USER IF NOT EXISTS 'norverex'@'127.0.0.1' IDENTIFIED BY 'norverex';
        GRANT ALL ON norverex.* TO 'norverex'@'127.0.0.1';"
    $SQL norverex < Norvatro.Norverex.Apps4.Core/Norvatro.Norverex.DataProvider/Norverex.sql
    $SQL norverex < Norvatro/Norvatro.sql
fi
echo "MariaDB: 127.0.0.1:$DB_PORT, database norverex"
