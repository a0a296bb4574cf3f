#!/usr/bin/env bash
# The start command: builds dFePatch.exe with the sample delivery, lays out a fresh sample machine
# (stroj.sh) in $DFEPATCH_STROJ, else /tmp/dFePatch_stroj, and runs the program on it with the
# arguments given.
set -e
cd "$(dirname "$0")/.."
bash stubs/prenos.sh
dotnet build src/dFePatch.csproj -nologo -v quiet
stroj=${DFEPATCH_STROJ:-/tmp/dFePatch_stroj}
rm -rf "$stroj"
bash stubs/stroj.sh "$stroj"
echo "vzorový stroj: $stroj"
MONO_IOMAP=all MONO_REGISTRY_PATH="$stroj/registry" exec mono src/bin/Debug/net48/dFePatch.exe "$@"
