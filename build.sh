#!/usr/bin/env bash
# Builds every part of the solution into out/.
set -e
cd "$(dirname "$0")"
dotnet build Program.slnx -c Debug -nologo -v q
