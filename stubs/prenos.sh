#!/usr/bin/env bash
# Lays the sample delivery into src/PRENOS, which the build embeds (built, never committed): the
# stand-ins for dFeInstalSluzby.exe, dFeFaktura.dll and dFeFakturaSvc.exe, a nested folder x64/
# and a root SQL/ folder, each with a file.
set -e
cd "$(dirname "$0")"
p=../src/PRENOS
rm -rf "$p"
mkdir -p "$p/x64" "$p/SQL"
mcs -out:"$p/dFeInstalSluzby.exe" dFeInstalSluzby.cs
mcs -target:library -out:"$p/dFeFaktura.dll" dFeFaktura.cs
mcs -out:"$p/dFeFakturaSvc.exe" dFeFaktura.cs
echo "natívna knižnica 2.0" > "$p/x64/native.dll"
echo "SELECT 1;" > "$p/SQL/upgrade.sql"
