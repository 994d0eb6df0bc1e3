#!/bin/sh
# Starts the worker with what it needs: PostgreSQL (the worker migrates both databases at start),
# the OpenSSL 3.5 stand-in, and the stand-in program on port 5590 (hub, CPR, task server, EFS).
set -eu
cd "$(dirname "$0")"
. scripts/setup.sh
dotnet build -v q stubs/Stubs.csproj
dotnet build -v q 003_WorkerService/WorkerService.csproj
dotnet run --no-build --project stubs/Stubs.csproj -- 5590 &
stubs=$!
trap 'kill $stubs 2>/dev/null' EXIT INT TERM
cd 003_WorkerService
dotnet run --no-build "$@"
