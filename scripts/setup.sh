#!/usr/bin/env bash
# Shared start for ./test.sh and ./example.sh: installs what is missing (Debian's mono-devel and
# mariadb-server), builds the given projects, and offers start_database / stop_database for the
# MariaDB server and the SQL Server stand-in (stubs/SqlServer).
set -euo pipefail
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

install_packages() {
  local missing=()
  command -v mono >/dev/null 2>&1 && command -v mcs >/dev/null 2>&1 || missing+=(mono-devel)
  command -v mariadbd >/dev/null 2>&1 || missing+=(mariadb-server)
  if [ ${#missing[@]} -gt 0 ]; then
    echo "installing ${missing[*]}"
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
  fi
}

build() {
  for project in "$@"; do
    dotnet build "$top/$project" -c Release -nologo -v q
  done
}

# MariaDB in a temporary folder on its own port, and the SQL Server stand-in in front of it,
# with sql/schema.sql loaded through the stand-in. stop_database ends both and removes the folder.
MARIADB_PORT=${MARIADB_PORT:-3307}
STANDIN_PORT=${STANDIN_PORT:-14330}
MARIADB_CONN="Server=127.0.0.1;Port=$MARIADB_PORT;User ID=root"
standin="$top/stubs/SqlServer/bin/Release/net10.0/SqlServerStandIn"

start_database() {
  dbdir=$(mktemp -d)
  mariadb-install-db --no-defaults --datadir="$dbdir/data" --user=root --auth-root-authentication-method=normal >"$dbdir/install.log" 2>&1
  mariadbd --no-defaults --datadir="$dbdir/data" --user=root --bind-address=127.0.0.1 --port="$MARIADB_PORT" \
    --socket="$dbdir/mariadb.sock" --pid-file="$dbdir/mariadb.pid" --lower-case-table-names=1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --skip-log-bin >"$dbdir/mariadb.log" 2>&1 &
  mariadb_pid=$!
  trap stop_database EXIT
  for _ in $(seq 1 60); do
    mariadb-admin --no-defaults --socket="$dbdir/mariadb.sock" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
  done
  "$standin" --mariadb "$MARIADB_CONN" --database Budget --load "$top/sql/schema.sql"
  "$standin" --port "$STANDIN_PORT" --mariadb "$MARIADB_CONN" >"$dbdir/standin.log" 2>&1 &
  standin_pid=$!
  for _ in $(seq 1 60); do
    (exec 3<>"/dev/tcp/127.0.0.1/$STANDIN_PORT") 2>/dev/null && break
    sleep 0.5
  done
}

stop_database() {
  [ -n "${standin_pid:-}" ] && kill "$standin_pid" 2>/dev/null || true
  [ -n "${mariadb_pid:-}" ] && kill "$mariadb_pid" 2>/dev/null && wait "$mariadb_pid" 2>/dev/null || true
  [ -n "${dbdir:-}" ] && rm -rf "$dbdir"
  standin_pid= mariadb_pid= dbdir=
}
