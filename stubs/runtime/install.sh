#!/bin/sh
# Installs the Linux stand-ins for the service's native parts into a built service folder:
#   <dir>/fwpuclnt.dll             built from fwpuclnt.c (stand-in for Windows' WFP library; needs cc)
#   <dir>/runtime/sing-box.exe, xray.exe, wintun.dll (stand-ins) and sha256.json (their SHA-256 manifest)
# Usage: stubs/runtime/install.sh <service-output-dir>   e.g. .../bin/Debug/net10.0
set -eu
[ $# -eq 1 ] || { echo "usage: $0 <service-output-dir>" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1/runtime"
${CC:-cc} -shared -fPIC -O2 -o "$1/fwpuclnt.dll" "$here/fwpuclnt.c"
for file in sing-box.exe xray.exe wintun.dll; do cp "$here/$file" "$1/runtime/$file"; done
chmod 755 "$1/runtime/sing-box.exe" "$1/runtime/xray.exe"
cd "$1/runtime"
printf '{"sing-box.exe": "%s", "xray.exe": "%s", "wintun.dll": "%s"}\n' \
    $(sha256sum sing-box.exe xray.exe wintun.dll | cut -d' ' -f1) > sha256.json
