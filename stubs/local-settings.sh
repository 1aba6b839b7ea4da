#!/bin/sh
# Points the program's outside addresses (settings in VeldaTor.exe.config, see src/App.config) at
# this machine: the METAR service stand-in (stubs/MetarService), an update manifest in stubs/update
# and ForeFlight on 127.0.0.1. Usage: stubs/local-settings.sh [older|newer] [metar port]
cd "$(dirname "$0")/.." || exit 1
CONFIG=src/bin/Debug/VeldaTor.exe.config
sed -i \
    -e "/\"MetarServiceUrl\"/{n;s|<value>.*</value>|<value>http://127.0.0.1:${2:-51090}/api/data/dataserver</value>|}" \
    -e "/\"UpdateManifestUrl\"/{n;s|<value>.*</value>|<value>file://$PWD/stubs/update/${1:-older}/version.xml</value>|}" \
    -e "/\"ForeFlightAddress\"/{n;s|<value>.*</value>|<value>127.0.0.1</value>|}" \
    "$CONFIG"
grep "<value>" "$CONFIG"
