# Source this (from bash: `. stubs/env.sh`) to let EvteZo run against the stand-ins in stubs/:
# stubs/bin first on PATH (Windows programs by name), stubs/psmodules on PSModulePath
# (stand-in cmdlets), MONO_IOMAP=all, and EVTEZO_STUB_LOG (kept if set, else a file in /tmp)
# naming the file where the stand-ins record their calls.
_evtezo_stubs=$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)
case ":$PATH:" in
    *":$_evtezo_stubs/bin:"*) ;;
    *) PATH="$_evtezo_stubs/bin:$PATH" ;;
esac
case ":${PSModulePath:-}:" in
    *":$_evtezo_stubs/psmodules:"*) ;;
    *) PSModulePath="$_evtezo_stubs/psmodules${PSModulePath:+:$PSModulePath}" ;;
esac
MONO_IOMAP=all
# The variables every Windows session has, which the code's scripts read ($env:SystemRoot...).
SystemDrive=${SystemDrive:-C:}
SystemRoot=${SystemRoot:-'C:\Windows'}
windir=${windir:-$SystemRoot}
EVTEZO_STUB_LOG=${EVTEZO_STUB_LOG:-/tmp/evtezo-stub-calls.log}
export PATH PSModulePath MONO_IOMAP EVTEZO_STUB_LOG SystemDrive SystemRoot windir
unset _evtezo_stubs
