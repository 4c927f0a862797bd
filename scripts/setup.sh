#!/usr/bin/env bash
# Shared start for ./test.sh and ./example.sh: installs what is missing (Debian's mono-devel and
# mariadb-server), builds the given projects, and offers start_database / stop_database for the
# MariaDB server and the SQL Server stand-in (stubs/SqlServer).
set -euo pipefail
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export MONO_ENV_OPTIONS="${MONO_ENV_OPTIONS:-}"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

install_packages() {
  local missing=()
  command -v mono >/dev/null 2>&1 && command -v csc >/dev/null 2>&1 || missing+=(mono-devel)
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
