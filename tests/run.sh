#!/usr/bin/env bash
# Builds everything in Bradaza.sln and runs every test; prints "N passed, N failed" at the end.
set -u
cd "$(dirname "$0")/.."
rm -rf TestResults
dotnet build Bradaza.sln -c Release -nologo -v q || exit 1
status=0
dotnet test Bradaza.sln -c Release --no-build --logger "trx" --results-directory TestResults || status=1
# The launcher's tests are net48 and run under Mono (with Xvfb for its window) with xunit's console runner.
xvfb-run -a mono tests/Launcher.Tests/bin/Release/net48/xunit.console.exe tests/Launcher.Tests/bin/Release/net48/Launcher.Tests.dll -xml TestResults/launcher.xml || status=1
passed=0; failed=0
for f in TestResults/*.trx; do
  [ -f "$f" ] || continue
  c=$(grep -o '<Counters [^>]*>' "$f")
  passed=$((passed + $(echo "$c" | sed -E 's/.*passed="([0-9]+)".*/\1/')))
  failed=$((failed + $(echo "$c" | sed -E 's/.*failed="([0-9]+)".*/\1/')))
done
if [ -f TestResults/launcher.xml ]; then
  c=$(grep -o '<assembly [^>]*>' TestResults/launcher.xml)
  passed=$((passed + $(echo "$c" | sed -E 's/.* passed="([0-9]+)".*/\1/')))
  failed=$((failed + $(echo "$c" | sed -E 's/.* failed="([0-9]+)".*/\1/')))
else status=1; fi
echo "$passed passed, $failed failed"
[ "$passed" -gt 0 ] || status=1
exit $status
