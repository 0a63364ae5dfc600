#!/usr/bin/env bash
# Builds everything, starts the private MariaDB and the web application (scripts/web.sh), then runs the tests
# (under Xvfb: some open WinForms dialogs).
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/db.sh --reset
for schema in tests/*/*.sql; do
    if [ -e "$schema" ]; then mariadb --no-defaults --socket=.run/mariadb.sock -uroot norverex < "$schema"; fi
done
scripts/web.sh
export NORVEREX_URL="http://127.0.0.1:${NORVEREX_PORT:-8080}/"
export NORVEREX_CONNECTION="Driver={MariaDB Unicode};Server=127.0.0.1;Port=${NORVEREX_DB_PORT:-3307};Database=norverex;User=norverex;Password=norverex;"
export NORVEREX_SITE="$PWD/.run/site"
xvfb-run -a dotnet test Backend.sln -nologo
