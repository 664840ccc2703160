#!/usr/bin/env bash
# Installs what is missing, builds the solution and runs the xunit tests under Mono.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-xml-linq4.0-cil socat gcc libc6-dev tcpdump; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need
fi
dotnet build iPackAccessDemoClient.sln -v q -nologo
gcc -shared -fPIC -o stubs/serial/serialline.so stubs/serial/serialline.c -ldl
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)"
HOME="$(mktemp -d)" LD_PRELOAD="$PWD/stubs/serial/serialline.so" mono "$runner" tests/bin/Debug/net48/iPackAccessDemoClient.Tests.dll -parallel none -noappdomain
