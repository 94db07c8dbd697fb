#!/usr/bin/env bash
# Scale stand-in: replaces a weighing scale in continuous mode on a serial port.
# Usage: stubs/scale.sh PORTNAME WEIGHT [WEIGHT...]
# Makes a pty pair with socat, one end at PORTNAME (what the service opens), and once that end is
# open writes frames to the other end, ten a second without a pause: STX, " 1   ", the weight in
# six digits, "    00", CR LF. Each weight is sent for five frames, then the last one is held.
port=$1
shift
mkdir -p "$(dirname "$port")"
socat pty,raw,echo=0,link="$port",wait-slave pty,raw,echo=0,link="$port.scale" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; exit' INT TERM
while [ ! -e "$port.scale" ]; do sleep 0.1; done
exec 3<>"$port.scale"
frame()
{
    printf '\002 1   %06d    00\r\n' "$1" >&3 2>/dev/null || exit
    sleep 0.1
}
for weight in "$@"; do
    for i in 1 2 3 4 5; do frame "$weight"; done
done
while :; do frame "${@: -1}"; done
