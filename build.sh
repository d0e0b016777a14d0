#!/usr/bin/env bash
# Builds everything into out/ (stand-ins, plug-in PrisaRio.rhp + prisario_crypto.dll, installer, server,
# host) and runs the tests under Mono. Needs: dotnet SDK, mono-complete, gcc, libssl-dev.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/PrisaRio.Tests/PrisaRio.Tests.csproj -v q -nologo
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
MONO_IOMAP=all mono "$runner" out/PrisaRio.Tests.dll -parallel none -noshadow "$@"
