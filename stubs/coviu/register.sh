#!/usr/bin/env bash
# Registers the stand-in COVIU app (stubs/coviu, built by build.sh into out/coviu/) where the
# client's Electron class looks for it, as its installer would for the user on Windows:
#   HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\coviu!UninstallString =
#   "<folder>/Update.exe --uninstall"
# Usage: bash stubs/coviu/register.sh [folder, default out/coviu]   register
#        bash stubs/coviu/register.sh --remove                     unregister
# The Mono registry's current user is the user who runs this; run it as the user who runs the client.
set -e
cd "$(dirname "$0")/../.."
if [ "$1" = "--remove" ]; then
  csharp -e 'Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\coviu", false);'
  echo "stand-in COVIU unregistered"
  exit 0
fi
FOLDER="$(realpath "${1:-out/coviu}")"
[ -x "$FOLDER/Update.exe" ] || { echo "build first: $FOLDER lacks Update.exe" >&2; exit 1; }
FOLDER="$FOLDER" csharp -e 'using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\coviu"))
  k.SetValue("UninstallString", Environment.GetEnvironmentVariable("FOLDER") + "/Update.exe --uninstall");'
echo "stand-in COVIU registered from $FOLDER"
