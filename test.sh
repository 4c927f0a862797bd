#!/usr/bin/env bash
# Builds the library and its tests, starts what they need, and runs the tests under Mono.
set -euo pipefail
source "$(dirname "$0")/scripts/setup.sh"
install_packages
build stubs/SqlServer/SqlServerStandIn.csproj tests/shareFunction01.Tests.csproj
start_database

cd "$top/tests/bin/Release/net48"
packages=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
output=$(mktemp)
status=0
# Once a test makes an HttpContext, Mono's System.Web swaps in its web configuration for the whole
# process, and App.config's settings are gone; so the Web Forms tests run in a process of their own.
mono "$runner" shareFunction01.Tests.dll -noshadow -noclass shareFunction01.Tests.WebFormsTests "$@" | tee -a "$output" || status=1
mono "$runner" shareFunction01.Tests.dll -noshadow -class shareFunction01.Tests.WebFormsTests "$@" | tee -a "$output" || status=1
grep -E "Total: [0-9]+" "$output" | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' \
  | awk '{t+=$1; f+=$2+$3; s+=$4} END {printf "%d passed, %d failed, %d skipped\n", t-f-s, f, s}'
rm -f "$output"
exit "$status"
