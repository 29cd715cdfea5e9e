#!/usr/bin/env bash
# Starts A-HAP as it is installed (published output, Production environment, run from its own
# folder) with the stand-ins from stubs/: the licence server stand-in on 127.0.0.1:5390 and
# maildev as the SMTP server (SMTP 127.0.0.1:1025, mail view http://127.0.0.1:1080).
# The data folder is ./data unless A_HAP_DATA_DIR names another.
set -euo pipefail
cd "$(dirname "$0")"
export A_HAP_DATA_DIR="${A_HAP_DATA_DIR:-$PWD/data}"
export ASPNETCORE_ENVIRONMENT=Production
[ -d stubs/node_modules ] || npm ci --prefix stubs --no-audit --no-fund
dotnet publish src/A-HAP.csproj -c Release -o publish
trap 'kill $(jobs -p) 2>/dev/null' EXIT
node stubs/license-server.js 5390 &
stubs/node_modules/.bin/maildev --ip 127.0.0.1 --web-ip 127.0.0.1 --smtp 1025 --web 1080 &
cd publish
dotnet A-HAP.dll
