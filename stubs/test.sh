#!/usr/bin/env bash
# Builds the solution and runs the tests, with the PostgreSQL they need started from stubs/.
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
source "$ROOT/stubs/services.sh" pg
cd "$ROOT" && dotnet test WSM.sln "$@"
