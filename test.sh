#!/usr/bin/env bash
# Builds the whole solution and runs every test under Mono (and Xvfb for the WinForms tests).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CertGuard.sln -c Release -v q -nologo
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
xvfb-run -a mono "$runner" tests/bin/Release/net48/CertGuard.Tests.dll -noshadow -parallel none
