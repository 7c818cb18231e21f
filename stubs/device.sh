#!/usr/bin/env bash
# Starts the stand-in Modbus device on a virtual serial line made by socat: the device listens on
# /tmp/ttyEvreNo1, and the library opens /tmp/ttyEvreNo0. Usage: stubs/device.sh [SLAVE]
set -euo pipefail
cd "$(dirname "$0")/.."
socat pty,raw,echo=0,link=/tmp/ttyEvreNo0 pty,raw,echo=0,link=/tmp/ttyEvreNo1 &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null || true' EXIT
for _ in $(seq 50); do [ -e /tmp/ttyEvreNo1 ] && break; sleep 0.1; done
dotnet run --project stubs/ModbusDevice -- /tmp/ttyEvreNo1 "${1:-1}"
