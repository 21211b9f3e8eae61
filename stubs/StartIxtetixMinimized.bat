#!/bin/sh
# Stand-in for StartIxtetixMinimized.bat, which starts the IxteTix server on Windows. It starts
# the server stand-in (Ixtetix_Main.dll) from this folder as a process named IxteTix: through a
# copy of the mono binary of that name. It runs it without exec, so that this script stays its
# parent, as cmd.exe does on Windows.
cd "$(dirname "$0")" || exit 1
# The server takes a few seconds to come up. Mono writes the monitor's registry key back whole
# about 3 s after the monitor's own change, so the server's "running" 1 lands after that.
sleep 4
[ -x IxteTix ] || cp "$(readlink -f "$(command -v mono)")" IxteTix
./IxteTix Ixtetix_Main.dll
