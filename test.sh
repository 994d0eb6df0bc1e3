#!/bin/sh
# Builds the solution and runs every test, installing and starting what they need first.
set -eu
cd "$(dirname "$0")"
. scripts/setup.sh
dotnet test Security.sln "$@"
