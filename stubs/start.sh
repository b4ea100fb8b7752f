#!/usr/bin/env bash
# Starts the program with everything it needs from stubs/ (see README): PostgreSQL, moto, the
# licence stand-in and the AWS stand-in's state file, then the web program on 127.0.0.1.
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
source "$ROOT/stubs/services.sh" all
export ASPNETCORE_URLS="${ASPNETCORE_URLS:-http://127.0.0.1:5080}"
exec dotnet run --project "$ROOT/002_WSM/src/WSM.csproj" "$@"
