#!/usr/bin/env bash
# Builds every project and runs both test assemblies under Mono (and Xvfb where no display is set).
# Ends with a line "N passed, N failed"; exits non-zero when the build or a test fails.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build AddInManager.slnx -c Release -nologo -v q || exit 1

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
console="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results=$(mktemp -d)
export XDG_CONFIG_HOME="$results/config"
xvfb=()
[ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)

status=0
for project in AddInManager.Tests FabricationAddin.Tests; do
  # One process for each test assembly: the two libraries' names differ only in case.
  "${xvfb[@]}" mono "$console" "tests/$project/bin/Release/net48/$project.dll" -noshadow -parallel none -xml "$results/$project.xml" || status=1
done

passed=0; failed=0
for xml in "$results"/*.xml; do
  line=$(grep -m1 '<assembly ' "$xml")
  passed=$((passed + $(sed -E 's/.* passed="([0-9]+)".*/\1/' <<<"$line")))
  failed=$((failed + $(sed -E 's/.* failed="([0-9]+)".*/\1/' <<<"$line")))
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ -f "$results/AddInManager.Tests.xml" ] && [ -f "$results/FabricationAddin.Tests.xml" ] || status=1
exit $status
