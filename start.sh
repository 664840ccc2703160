#!/usr/bin/env bash
# Builds, then starts the device stand-in (stubs/DeviceStandIn) with the registers of every block
# (or the ranges in STANDIN_REGISTERS) on 127.0.0.1 port 1502 (or STANDIN_PORT) and on the far end
# of a virtual serial line (socat), then the program polling it over TCP, with the serial-line
# stand-in (stubs/serial) preloaded; further arguments are passed on to the program. The
# stand-ins are stopped when the program ends. Data files go to the current folder.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/iPackAccessDemoClient.sln" -v q -nologo >/dev/null
gcc -shared -fPIC -o "$here/stubs/serial/serialline.so" "$here/stubs/serial/serialline.c" -ldl
port=${STANDIN_PORT:-1502}
registers=${STANDIN_REGISTERS:-0-3,1500-1519,2000-2009,2500-2565,2800-2821,3000-3004,4000-4003,4100-4111,4200-4229,4300-4302,4400-4403}
standin="$here/stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe"
line="$(mktemp -d)"
socat pty,raw,echo=0,link="$line/com" pty,raw,echo=0,link="$line/device" &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
mono "$standin" --tcp 127.0.0.1:$port --registers $registers &
pids="$pids $!"
while [ ! -e "$line/device" ]; do sleep 0.1; done
mono "$standin" --rtu "$line/device" --registers $registers &
pids="$pids $!"
echo "RTU: COM port $line/com, 19200, Even, 1 stop bit, client id 1"
LD_PRELOAD="$here/stubs/serial/serialline.so" mono "$here/src/bin/Debug/net48/iPackAccessDemoClient.exe" -server 127.0.0.1 -port $port "$@"
