#!/usr/bin/env bash
# Stand-in for the KIS server: zips each folder of packages/ to <AddInName>.zip beside the sample
# catalog (www/) in out/, and serves out/ on 127.0.0.1 with python3's http.server.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/out"
rm -rf "$out"
mkdir -p "$out"
cp "$here"/www/* "$out"/
for dir in "$here"/packages/*/; do
  (cd "$dir" && python3 -m zipfile -c "$out/$(basename "$dir").zip" *)
done
exec python3 -m http.server "${KIS_PORT:-8765}" --bind 127.0.0.1 --directory "$out"
