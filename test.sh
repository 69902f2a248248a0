#!/usr/bin/env bash
# Installs Wine when it is missing, publishes the updater and the stand-in in stubs/ for Windows
# into out/, makes the project's Wine prefix out/wine and runs the tests.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
if [ ! -x /usr/lib/wine/wine64 ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y wine64
fi
case "$(uname -m)" in aarch64 | arm64) rid=win-arm64 ;; *) rid=win-x64 ;; esac
mkdir -p "$here/out"
# Wine's Mono and Gecko are left out of the new prefix; the runs need mscoree, so only this line
# turns it off.
if [ ! -f "$here/out/wine/system.reg" ]; then
    WINEPREFIX="$here/out/wine" WINEDEBUG=-all WINEDLLOVERRIDES="mscoree,mshtml=" /usr/lib/wine/wine64 wineboot -i
fi
dotnet publish "$here/src" -r "$rid" --self-contained -o "$here/out/updater"
dotnet publish "$here/stubs" -r "$rid" --self-contained -o "$here/out/standin"
dotnet test "$here/tests"
