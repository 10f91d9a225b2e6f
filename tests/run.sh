#!/bin/bash
# Builds the launcher, the stand-ins and the tests, and runs the tests under Mono (in Xvfb when
# there is no display). Ends with a line "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")/.."
dotnet build JaldaLix.slnx -c Release || { echo "0 passed, 1 failed"; exit 1; }
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe)
run=(mono "$runner" tests/JaldaLix.Launcher.Tests/bin/Release/net48/JaldaLix.Launcher.Tests.dll -noshadow "$@")
[ -z "$DISPLAY" ] && run=(xvfb-run -a "${run[@]}")
"${run[@]}" | tee /tmp/jaldalix-tests.log
status=$?
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' /tmp/jaldalix-tests.log | tail -1)
total=$(echo "$summary" | sed -E 's/Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+), Failed: ([0-9]+).*/\1 + \2/')
failed=$(( ${failed:-1} ))
echo "$(( ${total:-0} - failed )) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]
