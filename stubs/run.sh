#!/usr/bin/env bash
# Starts the program with the stand-ins: two pty pairs in run/, COM1 to the Modbus device
# stand-in (slave 1) and COM2 to the echoing controller stand-in, each with a .device end.
# The stand-ins stop when the window closes. Build first: dotnet build
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/Jaldalix/bin/Debug/net48
line=$root/stubs/ptyline.so
[ -e "$line" ] || gcc -shared -fPIC -o "$line" "$root/stubs/ptyline.c" -ldl
mkdir -p "$root/run"
cd "$root/run"
rm -f COM1 COM1.device COM2 COM2.device
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
for port in COM1 COM2; do
	socat pty,raw,echo=0,link=$port pty,raw,echo=0,link=$port.device &
	pids+=($!)
done
until [ -e COM1.device ] && [ -e COM2.device ]; do sleep 0.1; done
LD_PRELOAD=$line mono "$bin/Stubs.exe" device COM1.device 1 &
pids+=($!)
LD_PRELOAD=$line mono "$bin/Stubs.exe" echo COM2.device &
pids+=($!)
LD_PRELOAD=$line mono "$bin/Jaldalix.exe"
