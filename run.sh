#!/usr/bin/env bash
# Starts the published updater under Wine, in the project's own prefix out/wine, with the options
# given here. Installs and packages live under out/wine/drive_c and are passed as C:\... paths.
here="$(cd "$(dirname "$0")" && pwd)"
export WINEPREFIX="$here/out/wine" WINEDEBUG=-all
exec /usr/lib/wine/wine64 "$here/out/updater/PoeAutoPricerUpdater.exe" "$@"
