#!/usr/bin/env bash
# Installs and registers the stand-in programs of stubs/devices (built into out/devices/) where the
# plug-ins' IsInstalled looks, as the vendors' installers would on Windows:
#   Blue Cherry (026): HKLM\...\Uninstall\{6A5E8F44-0B3D-4C59-9D1E-3B7C2F1A0C26} (DisplayName "Blue Cherry",
#                      InstallLocation = folder of HealthManager.exe)
#   Veldano     (025): "C:\Veldano\Spiro2000\Spiro2000.ini" and "C:\ProgramData\Veldano\Veldano.ini", which under
#                      Mono are files of those names in the client's working folder (links to C:/Veldano/… and
#                      C:/ProgramData/…, where MONO_IOMAP writes them): PersonsAndStudies.exe as the program, XML
#                      exchange, Input/Output files and PDF export in <devices>/Veldano/Datatransfer
#   Beneware    (008): HKLM\...\Uninstall\Beneware ABPM (DisplayName, InstallLocation = <devices>/Beneware,
#                      where UIADriven.exe is copied as BeneABPMonitor.exe)
#   A&D         (009): <working folder>/ANDTools/AND.Client.exe (ProgramFiles\ANDTools: Mono names no program
#                      files folder, so the path is relative to the client's working folder)
#   Huntleigh   (027): HKLM\...\Uninstall\Dopplex DR4 (DisplayName, InstallLocation = <devices>/Huntleigh with DR4.exe)
# Beneware and A&D start their program by file name in its folder, which Mono only finds on PATH: run the
# client with PATH="$PATH:<devices>/Beneware:<working folder>/ANDTools".
# Usage: bash stubs/devices/register-more.sh [working folder of the client, default out]   register
#        bash stubs/devices/register-more.sh --remove [working folder]                    unregister
# The Mono registry lives in /etc/mono/registry (or $MONO_REGISTRY_PATH); run it as the user who runs the client.
set -e
cd "$(dirname "$0")/../.."
UNINSTALL='SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall'
if [ "$1" = "--remove" ]; then
  WORK="$(realpath "${2:-out}")"
  UNINSTALL="$UNINSTALL" csharp -e 'var u = Environment.GetEnvironmentVariable("UNINSTALL") + @"\"; var m = Microsoft.Win32.Registry.LocalMachine;
    foreach (var k in new[] { "{6A5E8F44-0B3D-4C59-9D1E-3B7C2F1A0C26}", "Beneware ABPM", "Dopplex DR4" }) m.DeleteSubKeyTree(u + k, false);'
  rm -f "$WORK/C:\\Veldano\\Spiro2000\\Spiro2000.ini" "$WORK/C:\\ProgramData\\Veldano\\Veldano.ini" "$WORK/ANDTools/AND.Client.exe"
  rm -rf "$WORK/C:"
  echo "stand-in Blue Cherry, Veldano, Beneware, A&D and Huntleigh programs unregistered"
  exit 0
fi
WORK="$(realpath "${1:-out}")"
DEVICES="$(realpath out/devices)"
for f in BlueCherry/HealthManager.exe Veldano/PersonsAndStudies.exe UIADriven/UIADriven.exe; do
  [ -f "$DEVICES/$f" ] || { echo "build first: $DEVICES lacks $f" >&2; exit 1; }
done
mkdir -p "$DEVICES/Beneware" "$DEVICES/Huntleigh" "$WORK/ANDTools" "$DEVICES/Veldano/Datatransfer/PDF" "$WORK/C:/Veldano/Spiro2000" "$WORK/C:/ProgramData/Veldano"
install -m 755 "$DEVICES/UIADriven/UIADriven.exe" "$DEVICES/Beneware/BeneABPMonitor.exe"
install -m 755 "$DEVICES/UIADriven/UIADriven.exe" "$DEVICES/Huntleigh/DR4.exe"
install -m 755 "$DEVICES/UIADriven/UIADriven.exe" "$WORK/ANDTools/AND.Client.exe"
ln -sfn "$WORK/C:/Veldano/Spiro2000/Spiro2000.ini" "$WORK/C:\\Veldano\\Spiro2000\\Spiro2000.ini"
ln -sfn "$WORK/C:/ProgramData/Veldano/Veldano.ini" "$WORK/C:\\ProgramData\\Veldano\\Veldano.ini"
X="$DEVICES/Veldano/Datatransfer"
printf '[Environment]\r\nExternalPersonBrowserPath=%s\r\nWindowStartupSize=2\r\n[PDF_Image]\r\nActionName1=SAVING_SESSION\r\nActionEnabled1=1\r\nDestinationFolder1=%s\r\nAutoFileNaming1=1\r\nNameElement1_1=LASTNAMEFIRSTNAME\r\nNameElement2_1=PERSONID\r\nNameElement3_1=SESSIONDATEANDTIME\r\nNameElement4_1=\r\nImageFormat1=\r\n' \
  "$DEVICES/Veldano/PersonsAndStudies.exe" "$X/PDF" > "$WORK/C:/Veldano/Spiro2000/Spiro2000.ini"
printf '[UI]\nenable_statusbar=false\ndefault_geometry=0\n[HIS]\ninput_files=, %s, %s, %s\noutput_files=, %s, %s, %s\nauto_export_option=0\nexport_session_data=0\nsystem=3\n' \
  "$X/Input.gdt" "$X/Input.gdt" "$X/Input.xml" "$X/Output.gdt" "$X/Output.gdt" "$X/Output.xml" > "$WORK/C:/ProgramData/Veldano/Veldano.ini"
UNINSTALL="$UNINSTALL" DEVICES="$DEVICES" csharp -e 'var u = Environment.GetEnvironmentVariable("UNINSTALL") + @"\"; var d = Environment.GetEnvironmentVariable("DEVICES");
  var m = Microsoft.Win32.Registry.LocalMachine;
  foreach (var e in new[] { new[] { "{6A5E8F44-0B3D-4C59-9D1E-3B7C2F1A0C26}", "Blue Cherry", "BlueCherry" }, new[] { "Beneware ABPM", "Beneware ABPM", "Beneware" }, new[] { "Dopplex DR4", "Dopplex DR4", "Huntleigh" } })
    using (var k = m.CreateSubKey(u + e[0])) { k.SetValue("DisplayName", e[1]); k.SetValue("InstallLocation", System.IO.Path.Combine(d, e[2])); }'
echo "stand-in Blue Cherry, Veldano, Beneware, A&D and Huntleigh programs registered from $DEVICES for a client working in $WORK"
echo "run the client with PATH=\"\$PATH:$DEVICES/Beneware:$WORK/ANDTools\""
