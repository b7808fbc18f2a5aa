#!/usr/bin/env bash
# Registers the stand-in spirometry programs (stubs/devices/winspiroPRO, stubs/devices/MIRSpiro,
# built into out/devices/) in the Mono registry where the plug-ins' IsInstalled looks, as their
# installers would on Windows:
#   winspiroPRO (017): HKLM\SOFTWARE\WSP\VERS!Path = folder of winspiroPRO.exe (also its exchange folder)
#   MIR Spiro   (018): HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIR Spiro
#                      (DisplayName "Mir Spiro", InstallLocation = folder of "MIR Spiro.exe"),
#                      HKLM\SOFTWARE\MIRSPIRO\VERS!Path = its exchange folder (<folder>/Data)
# Usage: bash stubs/devices/register.sh [devices folder, default out/devices]   register
#        bash stubs/devices/register.sh --remove                               unregister
# The Mono registry lives in /etc/mono/registry (or $MONO_REGISTRY_PATH); run it as the user who runs the client.
set -e
cd "$(dirname "$0")/../.."
if [ "$1" = "--remove" ]; then
  csharp -e 'var m = Microsoft.Win32.Registry.LocalMachine;
    m.DeleteSubKeyTree(@"SOFTWARE\WSP\VERS", false);
    m.DeleteSubKeyTree(@"SOFTWARE\MIRSPIRO\VERS", false);
    m.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIR Spiro", false);'
  echo "stand-in spirometry programs unregistered"
  exit 0
fi
DEVICES="$(realpath "${1:-out/devices}")"
[ -f "$DEVICES/winspiroPRO/winspiroPRO.exe" ] && [ -f "$DEVICES/MIRSpiro/MIR Spiro.exe" ] || { echo "build first: $DEVICES lacks the stand-ins" >&2; exit 1; }
mkdir -p "$DEVICES/MIRSpiro/Data"
DEVICES="$DEVICES" csharp -e 'var d = Environment.GetEnvironmentVariable("DEVICES"); var m = Microsoft.Win32.Registry.LocalMachine;
  using (var k = m.CreateSubKey(@"SOFTWARE\WSP\VERS")) k.SetValue("Path", d + "/winspiroPRO");
  using (var k = m.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIR Spiro")) {
    k.SetValue("DisplayName", "Mir Spiro"); k.SetValue("InstallLocation", d + "/MIRSpiro"); k.SetValue("InstallDate", DateTime.Today.ToString("yyyyMMdd")); }
  using (var k = m.CreateSubKey(@"SOFTWARE\MIRSPIRO\VERS")) k.SetValue("Path", d + "/MIRSpiro/Data");'
echo "stand-in spirometry programs registered from $DEVICES"
