#!/usr/bin/env bash
# Builds the whole product: the native stand-ins under stubs/ with gcc, then the solution.
#   ./build.sh        build everything
#   ./build.sh test   build everything, then run every test project under Mono (xvfb-run)
set -e
cd "$(dirname "$0")"
root=$PWD

# Native stand-ins (see README): shared libraries into stubs/bin.
mkdir -p stubs/bin
cflags="-shared -fPIC -O2"
gcc $cflags -o stubs/bin/libKERNEL32.so stubs/kernel32/kernel32.c -ldl
# -Bsymbolic: each driver library calls its own functions even when several are loaded at once.
for driver in CULN3R32 CIL7R32 NULN3R32 NULN2R32; do
    gcc $cflags -D_GNU_SOURCE -Wl,-Bsymbolic -DDRIVER_NAME="\"$driver\"" -o stubs/bin/lib$driver.so stubs/rp1210/*.c stubs/adapter/adapter.c stubs/adapter/session.c -lpthread
done
# The wireless adapters' stand-in (a program; see README).
gcc -O2 -o stubs/bin/usblink-wireless stubs/wireless/wireless.c stubs/adapter/adapter.c stubs/adapter/session.c

dotnet build J1939DatalinkDiagnosticTool.sln -nologo -v q

if [ "$1" = "test" ]; then
    runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
    export LD_LIBRARY_PATH=$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
    export WINDIR=$root/stubs/windows
    export MONO_IOMAP=all
    rm -rf TestResults && mkdir -p TestResults
    status=0
    for dll in tests/*/bin/Debug/net48/*.Tests.dll; do
        name=$(basename "$dll" .dll)
        xvfb-run -a mono "$runner" "$dll" -noshadow -xml "TestResults/$name.xml" || status=1
    done
    exit $status
fi
