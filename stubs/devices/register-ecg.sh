#!/usr/bin/env bash
# Installs and registers the stand-in ECG programs and Best Practice of stubs/devices (built into
# out/devices/) where the plug-ins and the Best Practice library look, as their installers would
# on Windows:
#   touchECG     (003): %LOCALAPPDATA%\Cardioline\touchECG\touchECG.exe (~/.local/share/Cardioline/touchECG)
#   ECGpro       (004): HKLM\SOFTWARE\AMEDTEC\S05!Path = <devices>/s05Main (s05Main.exe)
#   Norav        (015): <working folder>/"Norav Medical\PCECG" (ProgramFiles\Norav Medical\PCECG: Mono names
#                       no program files folder, so the path is one folder of that name in the client's working
#                       folder) and <working folder>/Norav Medical/PCECG (where Mono starts its programs, turning
#                       the backslash round), both links to <devices>/Norav
#   EldeRa       (029): HKLM\SOFTWARE\EldeRa!Path = <devices>/EldeRa (EldeRa.exe)
#   CardioPerfect(011): HKLM\...\Uninstall\Welch Allyn CardioPerfect and \Welch Allyn GDT Interface
#                       (UninstallString "<devices>/CardioPerfect/UNWISE.EXE …"), \Welch Allyn CardioPerfect File
#                       Link (InstallLocation, CPFileLinkPlugins.dll), the GDT Interface's Settings.xml in
#                       %ProgramData%\Welch Allyn\GDT Interface, and <devices>/CardioPerfect/mdw, a copy of mono
#                       that runs mdw.exe under the process name mdw as on Windows
#   Best Practice(001): HKLM\SOFTWARE\Best Practice Software\Best Practice\General!EXEPath = <devices>/BestPractice
# Run the client from the working folder with TEMP set (ECGpro's exchange files are %TEMP%\AmedTec*.gdt),
# MONO_IOMAP=all, and <devices>/Norav on PATH (the Norav plug-in starts RestEcg.exe by name):
#   cd out && TEMP=/tmp MONO_IOMAP=all PATH="$PATH:$PWD/devices/Norav" mono EvlaLor.exe
# Usage: bash stubs/devices/register-ecg.sh [working folder of the client, default out]   register
#        bash stubs/devices/register-ecg.sh --remove [working folder]                    unregister
# The Mono registry lives in /etc/mono/registry (or $MONO_REGISTRY_PATH); run it as the user who runs the client.
set -e
cd "$(dirname "$0")/../.."
UNINSTALL='SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall'
SETTINGS="/usr/share/Welch Allyn/GDT Interface/Settings.xml"
if [ "$1" = "--remove" ]; then
  WORK="$(realpath "${2:-out}")"
  UNINSTALL="$UNINSTALL" csharp -e 'var u = Environment.GetEnvironmentVariable("UNINSTALL") + @"\"; var m = Microsoft.Win32.Registry.LocalMachine;
    foreach (var k in new[] { u + "Welch Allyn CardioPerfect", u + "Welch Allyn GDT Interface", u + "Welch Allyn CardioPerfect File Link",
      @"SOFTWARE\AMEDTEC\S05", @"SOFTWARE\EldeRa", @"SOFTWARE\Best Practice Software" }) m.DeleteSubKeyTree(k, false);'
  rm -f "$HOME/.local/share/Cardioline/touchECG/touchECG.exe" "$WORK/Norav Medical\\PCECG" "$WORK/Norav Medical/PCECG" "out/devices/CardioPerfect/mdw"
  echo "stand-in ECG programs and Best Practice unregistered"
  exit 0
fi
WORK="$(realpath "${1:-out}")"
DEVICES="$(realpath out/devices)"
for f in touchECG/touchECG.exe s05Main/s05Main.exe Norav/RestEcg.exe EldeRa/EldeRa.exe CardioPerfect/mdw.exe CardioPerfect/GDTInterface.exe "BestPractice/Best Practice.EXE"; do
  [ -f "$DEVICES/$f" ] || { echo "build first: $DEVICES lacks $f" >&2; exit 1; }
done
install -D -m 644 "$DEVICES/touchECG/touchECG.exe" "$HOME/.local/share/Cardioline/touchECG/touchECG.exe"
mkdir -p "$WORK/Norav Medical"
ln -sfn "$DEVICES/Norav" "$WORK/Norav Medical\\PCECG"
ln -sfn "$DEVICES/Norav" "$WORK/Norav Medical/PCECG"
install -m 755 "$(readlink -f "$(command -v mono)")" "$DEVICES/CardioPerfect/mdw"
mkdir -p "$(dirname "$SETTINGS")"
[ -f "$SETTINGS" ] || printf '<SETTINGS>\r\n\t<INCOMING_GDT_FILE_DIRECTORY>\r\n\t\t<VALUE>C:\\GDT</VALUE>\r\n\t</INCOMING_GDT_FILE_DIRECTORY>\r\n\t<OUTGOING_GDT_FILE_DIRECTORY>\r\n\t\t<VALUE>C:\\GDT\\Output</VALUE>\r\n\t</OUTGOING_GDT_FILE_DIRECTORY>\r\n</SETTINGS>\r\n' > "$SETTINGS"
UNINSTALL="$UNINSTALL" DEVICES="$DEVICES" csharp -e 'var u = Environment.GetEnvironmentVariable("UNINSTALL") + @"\"; var d = Environment.GetEnvironmentVariable("DEVICES");
  var m = Microsoft.Win32.Registry.LocalMachine;
  using (var k = m.CreateSubKey(@"SOFTWARE\AMEDTEC\S05")) k.SetValue("Path", d + "/s05Main");
  using (var k = m.CreateSubKey(@"SOFTWARE\EldeRa")) k.SetValue("Path", d + "/EldeRa");
  string cp = d + "/CardioPerfect/";
  foreach (var name in new[] { "Welch Allyn CardioPerfect", "Welch Allyn GDT Interface" })
    using (var k = m.CreateSubKey(u + name)) k.SetValue("UninstallString", cp + "UNWISE.EXE " + cp + "INSTALL.LOG");
  using (var k = m.CreateSubKey(u + "Welch Allyn CardioPerfect File Link")) { k.SetValue("DisplayName", "Welch Allyn CardioPerfect File Link"); k.SetValue("InstallLocation", cp); }
  using (var hklm32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
  using (var k = hklm32.CreateSubKey(@"SOFTWARE\Best Practice Software\Best Practice\General")) k.SetValue("EXEPath", d + "/BestPractice");'
echo "stand-in ECG programs and Best Practice registered from $DEVICES for a client working in $WORK"
