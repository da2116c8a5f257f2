#!/usr/bin/env bash
# Builds every part and runs both test projects: 004-007 with dotnet test, 001-002 (net48) under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
out=$(mktemp)
dotnet build CLAudio.sln -c Release -v q -nologo
dotnet test tests/Net10.Tests/Net10.Tests.csproj -c Release --no-build -v q --nologo | tee "$out"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/Net48.Tests/bin/Release/net48/Net48.Tests.dll | tee -a "$out"
# One closing line for both runners.
awk '/Passed!|Failed!/ { gsub(/,/, ""); for (i = 1; i < NF; i++) { if ($i == "Failed:") f += $(i+1); if ($i == "Passed:") p += $(i+1) } }
     /Total: .*Errors: / { gsub(/,/, ""); for (i = 1; i < NF; i++) { if ($i == "Total:") t = $(i+1); if ($i == "Errors:") e = $(i+1); if ($i == "Failed:") x = $(i+1); if ($i == "Skipped:") s = $(i+1) }; p += t - e - x - s; f += e + x }
     END { print p " passed, " f " failed" }' "$out"
rm -f "$out"
