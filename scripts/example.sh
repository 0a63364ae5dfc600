#!/usr/bin/env bash
# Runs the example of the Mivirio libraries (example/Program.cs) on the private MariaDB (scripts/db.sh),
# after entering three events in it.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/db.sh
mariadb --no-defaults --socket=.run/mariadb.sock -uroot norverex \
    -e "INSERT IGNORE INTO Manifestation VALUES (1, 'Concert'), (2, 'Cirque'), (3, 'Opéra')"
mariadb --no-defaults --socket=.run/mariadb.sock -uroot norverex < example/Spectacles.sql
dotnet build example/Example.csproj -nologo -v q -clp:ErrorsOnly
mono example/bin/Debug/net48/Example.exe \
    "Driver={MariaDB Unicode};Server=127.0.0.1;Port=${NORVEREX_DB_PORT:-3307};Database=norverex;User=norverex;Password=norverex;"
