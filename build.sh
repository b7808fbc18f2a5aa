#!/usr/bin/env bash
# Builds every part of the solution into out/.
set -e
cd "$(dirname "$0")"
dotnet build Program.slnx -c Debug -nologo -v q
# The Windows API stand-in (stubs/win32): one native library per DLL, out/lib<dll>.so, where Mono
# finds [DllImport("<dll>.dll")] beside the assemblies.
for c in stubs/win32/*.c; do
    gcc -shared -fPIC -O2 -Wall -o "out/lib$(basename "$c" .c).so" "$c"
done
# The notification-area stand-in (stubs/tray): a system tray for Xvfb, out/tray.
gcc -O2 -Wall -o out/tray stubs/tray/tray.c -lX11
# The COVIU video-consultation app stand-in (stubs/coviu): Squirrel's Update.exe and the app.
mkdir -p out/coviu/app-1.0.0
gcc -O2 -Wall -o out/coviu/Update.exe stubs/coviu/coviu.c
cp out/coviu/Update.exe out/coviu/app-1.0.0/COVIU.exe
# The package inside 013's SelfUnzip.exe is the suite as built: staged from out/ now that
# everything is there, and built into SelfUnzip.exe again.
dotnet build 013_SelfUnzip/SelfUnzip.csproj -c Debug -nologo -v q -p:StagePackage=true
