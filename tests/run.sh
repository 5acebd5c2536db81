#!/usr/bin/env bash
# Builds everything and runs the tests under Mono (see README). Prints the runner's summary.
set -eu
cd "$(dirname "$0")/.."
dotnet build stubs/SqlServer -nologo -v q
dotnet build tests/tests.csproj -nologo -v q
out=tests/bin/Debug/net48
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472)
# Application.StartupPath is the runner's folder: run a copy beside the tests, SCRIPT and settings.
cp -u "$runner"/* "$out"/
cd "$out"
export MONO_IOMAP=all LANG=ru_RU.UTF-8 LC_ALL=ru_RU.UTF-8
xvfb-run -a mono xunit.console.exe tests.dll -noshadow -parallel none "$@"
