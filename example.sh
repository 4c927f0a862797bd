#!/usr/bin/env bash
# Builds the example, starts MariaDB and the SQL Server stand-in with the schema and the example's
# rows, and runs it under Mono: ./example.sh 113 1 P01
set -euo pipefail
source "$(dirname "$0")/scripts/setup.sh"
install_packages
build stubs/SqlServer/SqlServerStandIn.csproj example/example.csproj
start_database
"$standin" --mariadb "$MARIADB_CONN" --database Budget --load "$top/sql/example-data.sql" >/dev/null
cd "$top/example/bin/Release/net48"
mono example.exe "$@"
