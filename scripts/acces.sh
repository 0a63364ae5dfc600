#!/usr/bin/env bash
# Starts the Acces service (Service.Acces) on the private MariaDB (scripts/db.sh), with the GCM stand-in
# (stubs/GcmServer) playing the AX500 turnstiles: the events read on stdin go to the stand-in, which prints the frames
# both ways. At the end of stdin the stand-in closes the link and the service stops; its output is in .run/acces.log,
# the frames it recorded (RecordTrace) in .run/tramesGCM_<date>.txt, its logs under
# /usr/share/Norvatro Solution/Logs/Acces (Mono's common application data folder).
set -euo pipefail
cd "$(dirname "$0")/.."
RUN=$PWD/.run
scripts/db.sh
dotnet build Service.Acces/Service.Acces.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/GcmServer/GcmServer.csproj -nologo -v q -clp:ErrorsOnly
BIN=Service.Acces/bin/Debug/net48
sed -i "s/Port=[0-9]*;/Port=${NORVEREX_DB_PORT:-3307};/" $BIN/Service.Acces.exe.config
rm -f "$RUN/acces.fifo" "$RUN/gcm.fifo"
mkfifo "$RUN/acces.fifo" "$RUN/gcm.fifo"
(cd "$RUN" && exec mono "$OLDPWD/$BIN/Service.Acces.exe") < "$RUN/acces.fifo" > "$RUN/acces.log" 2>&1 &
SERVICE=$!
exec 3> "$RUN/acces.fifo"
mono stubs/GcmServer/bin/Debug/net48/GcmServer.exe < "$RUN/gcm.fifo" &
GCM=$!
cat > "$RUN/gcm.fifo"
wait $GCM
exec 3>&-
wait $SERVICE
cat "$RUN/acces.log"
