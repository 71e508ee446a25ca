#!/bin/bash
# Builds the program and runs the test suite under Mono and Xvfb, with the Windows stand-ins of
# stubs/ in front and Mono's registry in a temporary folder.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
cd "$root"
bash stubs/setup.sh
export NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages}
export DOTNET_CLI_HOME=${DOTNET_CLI_HOME:-$HOME}
dotnet build tests/EvteZo.Tests/EvteZo.Tests.csproj -nologo -v quiet
. stubs/env.sh
scratch=$(mktemp -d)
export HOME="$scratch/home" MONO_REGISTRY_PATH="$scratch/registry" EVTEZO_STUB_LOG="$scratch/stub-calls.log"
mkdir -p "$HOME" "$MONO_REGISTRY_PATH"
status=0
timeout 1500 xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/EvteZo.Tests/EvteZo.Tests.csproj --no-build -nologo || status=$?
rm -rf "$scratch"
exit $status
