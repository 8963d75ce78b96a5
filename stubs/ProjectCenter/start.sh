#!/usr/bin/env bash
# Builds, starts the KIS catalog stand-in on 127.0.0.1:8765 and the ProjectCenter stand-in with the
# add-in manager (under Xvfb where no display is set). The catalog stand-in stops with the host.
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build "$top/AddInManager.slnx" -c Release -nologo -v q >/dev/null
bash "$top/stubs/kis/serve.sh" >/dev/null 2>&1 &
trap "kill $!" EXIT
sleep 1
host=(mono "$top/stubs/ProjectCenter/bin/Release/net48/ProjectCenter.exe" "$top/src/AddInManager/bin/Release/net48/AddInManager.dll")
if [ -n "${DISPLAY:-}" ]; then
  "${host[@]}"
else
  xvfb-run -a -s "-screen 0 1280x900x24" "${host[@]}"
fi
