#!/usr/bin/env bash
# Stand-in for the Node download mirror (npmmirror / nodejs.org can't be reached here).
# Builds vX.Y.Z/node-vX.Y.Z-win-x64.zip (holding node-vX.Y.Z-win-x64/node.exe = NodeShim.cs)
# beside index.json in a temporary folder and serves it on 127.0.0.1.
# Usage: bash stubs/node-mirror/serve.sh [PORT]   then NODE_MIRROR=http://127.0.0.1:PORT
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8765}
ver=v22.12.0   # the LTS that index.json leads to
www=$(mktemp -d)
mkdir -p "$www/$ver/node-$ver-win-x64"
mcs -out:"$www/$ver/node-$ver-win-x64/node.exe" "$here/NodeShim.cs"
cp "$here/index.json" "$www/"
cd "$www/$ver"
python3 -m zipfile -c "node-$ver-win-x64.zip" "node-$ver-win-x64"
rm -r "node-$ver-win-x64"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$www"
