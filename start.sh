#!/usr/bin/env bash
# Starts the Node-RED that the configurator edits (installed from the npm registry when missing),
# waits until it answers, then runs the configurator with NodeRedPath set to Node-RED's user
# folder. Node-RED stops when the configurator does.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
cd "$root"
if [ ! -f node-red/node_modules/node-red/red.js ]; then
    npm install --prefix node-red --no-audit --no-fund --no-package-lock
fi
export PATH="$root/stubs/bin:$PATH"
systemctl restart nodered
trap 'kill "$(cat node-red/data/node-red.pid)" 2>/dev/null || true' EXIT
for _ in $(seq 60); do
    curl -s -o /dev/null http://127.0.0.1:1880/ && break
    sleep 1
done
curl -s -o /dev/null http://127.0.0.1:1880/ || { echo "Node-RED did not start; see node-red/data/node-red.log" >&2; exit 1; }
NodeRedPath="$root/node-red/data" dotnet run --project Rentenia.Configurator.InternalAPI.Host
