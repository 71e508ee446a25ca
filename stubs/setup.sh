#!/bin/bash
# Sets up the stand-ins in stubs/ (see README.md): installs the real PowerShell 7.6.10 (NuGet dotnet
# tool) into stubs/.tools/pwsh behind bin/powershell.exe, and builds the reg.exe replacement in
# stubs/reg. Idempotent: a second run only checks. Needs the dotnet SDK; Mono (mono-complete) runs reg.exe.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

if [ ! -x "$here/.tools/pwsh/pwsh" ]; then
    # Without --version the tool resolves to a later release that fails here.
    dotnet tool install PowerShell --version 7.6.10 --tool-path "$here/.tools/pwsh"
fi


reg="$here/reg/bin/Release/net48/reg.exe"
if [ ! -f "$reg" ] || [ "$here/reg/Program.cs" -nt "$reg" ] || [ "$here/reg/RegStandIn.csproj" -nt "$reg" ]; then
    dotnet build "$here/reg/RegStandIn.csproj" -c Release -nologo -v quiet
fi
echo "stubs ready; use: . $here/env.sh"
