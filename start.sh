#!/usr/bin/env bash
# Builds, starts the device stand-in (stubs/DeviceStandIn) on 127.0.0.1 with the registers of every
# block, then the program polling it; further arguments are passed on to the program. The
# stand-in is stopped when the program ends.
# Data files go to the current folder.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/iPackAccessDemoClient.sln" -v q -nologo >/dev/null
port=${STANDIN_PORT:-1502}
registers=${STANDIN_REGISTERS:-0-3,1500-1519,2000-2009,2500-2565,2800-2821,3000-3004,4000-4003,4100-4111,4200-4229,4300-4302,4400-4403}
mono "$here"/stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe --tcp 127.0.0.1:$port --registers $registers &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT
mono "$here"/src/bin/Debug/net48/iPackAccessDemoClient.exe -server 127.0.0.1 -port $port "$@"
