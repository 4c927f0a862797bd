#!/usr/bin/env bash
# Builds the library and its tests, starts what they need, and runs the tests under Mono.
set -euo pipefail
source "$(dirname "$0")/scripts/setup.sh"
install_packages
build stubs/SqlServer/SqlServerStandIn.csproj tests/shareFunction01.Tests.csproj
start_database

cd "$top/tests/bin/Release/net48"
runner=$(ls "$HOME"/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
mono "$runner" shareFunction01.Tests.dll -noshadow "$@" | tee /tmp/xunit-output.$$
status=${PIPESTATUS[0]}
set -e
grep -E "Total: [0-9]+" /tmp/xunit-output.$$ | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/' \
  | awk '{printf "%d passed, %d failed, %d skipped\n", $1-$2-$3-$4, $2+$3, $4}'
rm -f /tmp/xunit-output.$$
exit "$status"
