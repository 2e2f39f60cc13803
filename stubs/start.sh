#!/bin/sh
# Starts SyviDor on Linux: builds it and the user32/shell32 stand-in, starts Xvfb with a primary
# and a secondary screen and trayer as the system tray, then runs SyviDor under Mono with the
# stand-in on its library path. The X display is :1 unless SYVIDOR_DISPLAY names another.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
display="${SYVIDOR_DISPLAY:-:1}"
sh "$root/stubs/build.sh"
dotnet build "$root/src/SyviDor.csproj" -nologo -v q
Xvfb "$display" -screen 0 1600x900x24 -screen 1 1280x720x24 +xinerama &
xvfb=$!
trap 'kill $tray $xvfb 2>/dev/null' EXIT
sleep 1
export DISPLAY="$display"
trayer --edge top --align right --widthtype request --height 24 &
tray=$!
LD_LIBRARY_PATH="$root/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" mono "$root/src/bin/Debug/net48/SyviDor.exe"
