#!/usr/bin/env bash
# Builds, puts the sample add-in and its manifest into the per-user add-in folder that
# ManagedAddInManager.Load reads (below $XDG_CONFIG_HOME, else ~/.config, under Mono) and starts
# the Fabrication host stand-in. Arguments go to the host (an AddInId runs only that add-in).
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build "$top/AddInManager.slnx" -c Release -nologo -v q >/dev/null
addins="${XDG_CONFIG_HOME:-$HOME/.config}/Autodesk/Fabrication/Addins/2027"
mkdir -p "$addins"
cp "$top"/stubs/FabricationHost/SampleAddin/bin/Release/net48/SampleAddin.{dll,addin} "$addins/"
exec mono "$top/stubs/FabricationHost/Host/bin/Release/net48/FabricationHost.exe" "$@"
