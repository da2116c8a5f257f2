#!/usr/bin/env bash
# Builds every part and runs both test projects: 004-007 with dotnet test, 001-002 (net48) under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build CLAudio.sln -c Release -v q -nologo
dotnet test tests/Net10.Tests/Net10.Tests.csproj -c Release --no-build -v q --nologo
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/Net48.Tests/bin/Release/net48/Net48.Tests.dll
