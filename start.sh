#!/bin/sh
# Starts the worker with what it needs: PostgreSQL (the worker migrates both databases at start),
# the OpenSSL 3.5 stand-in, and the stand-in program on port 5590 (hub, CPR, task server, EFS).
set -eu
cd "$(dirname "$0")"
. scripts/setup.sh
dotnet build -v q stubs/Stubs.csproj
dotnet build -v q 003_WorkerService/WorkerService.csproj
dotnet stubs/bin/Debug/net10.0/Security.Stubs.dll 5590 &
stubs=$!
(cd 003_WorkerService && exec dotnet bin/Debug/net10.0/WorkerService.dll "$@") &
worker=$!
trap 'kill $stubs $worker 2>/dev/null' EXIT INT TERM
wait $worker
