#!/usr/bin/env bash
# Stand-in for a Windows machine with the add-on and two instances of the dFeFakturaSvc.exe service.
# Usage: stroj.sh DIR. Lays out in DIR Mono's file registry (point MONO_REGISTRY_PATH at DIR/registry):
# services sluzbaa (ImagePath quoted, with an argument), sluzbab (bare, with an argument) and an
# unrelated one, and the SAP Business One install path DIR/SAP; under it the add-on folder
# AddOns/CALLAZA/AB1A/X64Client with AB1A.exe and an older dFeFaktura.dll. The config of sluzbaa
# names that folder in AddOnPath. The old binaries are plain text files: nothing here runs them.
set -e
d=$(realpath -m "$1")
reg=$d/registry/LocalMachine
addon=$d/SAP/AddOns/CALLAZA/AB1A/X64Client

hodnota() {  # key (lower-case), value name, string value
    local v=${3//&/&amp;}
    mkdir -p "$reg/$1"
    printf '<values>\n<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "${v//</&lt;}" > "$reg/$1/values.xml"
}

hodnota system/currentcontrolset/services/sluzbaa ImagePath "\"$d/SluzbaA/dFeFakturaSvc.exe\" -servis"
hodnota system/currentcontrolset/services/sluzbab ImagePath "$d/SluzbaB/dFeFakturaSvc.exe -servis"
hodnota system/currentcontrolset/services/spooler ImagePath "$d/Windows/spoolsv.exe"
hodnota "software/sap/sap manage/sap business one" Path "$d/SAP"

mkdir -p "$addon" "$d/SluzbaA" "$d/SluzbaB"
echo "AddOn" > "$addon/AB1A.exe"
echo "dFeFaktura 1.0" > "$addon/dFeFaktura.dll"
echo "dFeFakturaSvc 1.0" | tee "$d/SluzbaA/dFeFakturaSvc.exe" > "$d/SluzbaB/dFeFakturaSvc.exe"
cat > "$d/SluzbaA/dFeFakturaSvc.exe.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="AddOnPath" value="$addon" />
  </appSettings>
</configuration>
XML
