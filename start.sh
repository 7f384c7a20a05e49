#!/bin/bash
# Starts the device stand-in, the helper (as a web page starts it, under Xvfb) and, in front, the
# server stand-in: type its commands there (sendMap, update sample, firmware sample, logout, or
# hex bytes such as aa 73 04 09 00 04 55). Build first with `make`. Usage: ./start.sh [UID]
here=$(cd "$(dirname "$0")" && pwd)
run=${RUN_FOLDER:-/tmp/swami-run}
mkdir -p "$run/usb"
cd "$run" || exit 1
export MONO_REGISTRY_PATH=$run/registry USB_DEVICE_FOLDER=$run/usb MONO_IOMAP=all
rm -f device.in && mkfifo device.in
python3 "$here/stubs/device.py" < device.in > device.log 2>&1 &
exec 3> device.in
LD_PRELOAD=$here/build/libserialshim.so xvfb-run -a mono "$here/build/SWAMIHelper2.exe" \
    "swamihelper2:/${1:-1234},6001,localhost/,8080/" > helper.log 2>&1 &
helper=$!
trap 'exec 3>&-; kill $helper 2>/dev/null' EXIT
echo "device stand-in: what it decodes is in $run/device.log; type at it with"
echo "  echo 'GPS TEXT' > $run/device.in   or   echo unplug > $run/device.in"
python3 "$here/stubs/server.py" 6001 8080 "$here/stubs/sample"
