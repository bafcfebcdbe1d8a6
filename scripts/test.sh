#!/usr/bin/env bash
# Installs what is needed, builds, and runs the tests in a 32-bit Mono process (under Xvfb, for the
# message box that ConvertToken shows on an error).
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build tests/ImpCad_CLR.Tests/ImpCad_CLR.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe"
xvfb-run -a scripts/mono32 "$runner" tests/ImpCad_CLR.Tests/bin/Release/net48/ImpCad_CLR.Tests.dll -noappdomain
