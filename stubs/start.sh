#!/usr/bin/env bash
# Starts the built service under mono-service, which stands in for the Windows service control
# manager, with the scale stand-in on the PortName and the HTTP host stand-in on the i21Host of
# its scale.txt. Usage: stubs/start.sh WEIGHT [WEIGHT...]
# Ctrl-C or SIGTERM stops the service through OnStop, then the stand-ins.
cd "$(dirname "$0")/.."
dir=src/bin/Debug/net48
setting()
{
    sed -n "s/^$1=//p" "$dir/scale.txt" | head -1 | tr -d '\r'
}
folder=$(setting FilePath)
gcc -shared -fPIC -o "$dir/ptymodem.so" stubs/ptymodem.c -ldl || exit 1
stubs/scale.sh "$(setting PortName)" "$@" &
scale_pid=$!
stubs/host.py "$(setting i21Host)" "$(setting CompanyName)" "$folder/host-record.txt" &
host_pid=$!
sleep 1
rm -f "$dir/service.lock"
MONO_IOMAP=all MONO_THREADS_PER_CPU=8 LD_PRELOAD="$PWD/$dir/ptymodem.so" \
    mono-service --no-daemon -l:"$dir/service.lock" "$dir/ScaleSerialService.exe" &
service_pid=$!
trap 'kill -TERM $service_pid' INT TERM
wait $service_pid
wait $service_pid
kill $scale_pid $host_pid
wait
