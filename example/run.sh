#!/usr/bin/env bash
# Lance le rig stand-in (drivers + box sur pseudo-terminaux) puis l'exemple pendant N secondes.
# À lancer en root : unshare -m sh -c 'mount -t tmpfs tmpfs /sys/class && bash example/run.sh 10'
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/Rig -v q -nologo >/dev/null
dotnet build example -v q -nologo >/dev/null
work=$(mktemp -d)
mkdir -p "$work/PluginsData/Common"
cp example/settings.json "$work/PluginsData/Common/VectorM5HomingPlugin.GeneralSettings.json"
dotnet stubs/Rig/bin/Debug/net10.0/Rig.dll /dev/ttyUSB90 /dev/ttyACM90 &
rig=$!
trap 'kill $rig 2>/dev/null' EXIT
while [ ! -e /dev/ttyUSB90 ] || [ ! -e /dev/ttyACM90 ]; do sleep 0.2; done
(cd "$work" && dotnet "$OLDPWD/example/bin/Debug/net10.0/Example.dll" "${1:-10}")
echo "--- $work/PluginsData/V-TRAX"
tail -n 20 "$work"/PluginsData/V-TRAX/*.log
