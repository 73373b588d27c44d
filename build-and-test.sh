#!/usr/bin/env bash
# Builds ToolControl.sln and runs both test projects: the net10.0 tests with dotnet test,
# the net48 (service side) tests with xunit.runner.console under Mono.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null 2>&1; then
    sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
    $sudo apt-get update
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y mono-complete xvfb
fi
dotnet build ToolControl.sln -c Release -nologo
dotnet test tests/UnitTests/UnitTests.csproj -c Release --no-build -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/ServiceTests/bin/Release/net48/ServiceTests.dll -noshadow
