#!/usr/bin/env bash
# Builds the launcher, the stand-in client and the tests, then runs all tests under Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build tests/CyvaTor.Tests.csproj -v q -nologo
xvfb-run -a -s "-screen 0 1280x1024x24" mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/CyvaTor.Tests.dll -parallel none
