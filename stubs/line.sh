#!/usr/bin/env bash
# Stand-in for the serial line and the device: builds the modem-lines shim (stubs/modemlines.so,
# for the tool's LD_PRELOAD), opens a socat pty pair (/tmp/ttyMB0 for the tool, /tmp/ttyMB1 for
# the device) and starts the device stand-in on it in the background, with the options given here.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
rm -f /tmp/ttyMB0 /tmp/ttyMB1
socat pty,raw,echo=0,link=/tmp/ttyMB0 pty,raw,echo=0,link=/tmp/ttyMB1 &
while [ ! -e /tmp/ttyMB1 ]; do sleep 0.1; done
dotnet build Device -v q -nologo >/dev/null
dotnet Device/bin/Debug/net10.0/Device.dll -p /tmp/ttyMB1 "$@" &
