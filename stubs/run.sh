#!/usr/bin/env bash
# Runs the monitor on the stand-ins: dnsmasq for DNS, the SQL Server stand-in, and the web host with the PowerShell
# stand-in first on PATH and stubs/config.json as its settings (data folder .data/). Ctrl+C stops them together.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build SqlClusterMonitor.slnx -v q -nologo
mkdir -p .data && cp stubs/config.json .data/config.json
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dnsmasq --conf-file="$PWD/stubs/dnsmasq.conf" --keep-in-foreground &
dotnet stubs/SqlServerStub/bin/SqlServerStub.dll stubs/scenario.json &
PATH="$PWD/stubs/bin:$PATH" SQLCLUSTERMONITOR_DATA="$PWD/.data" dotnet host/bin/Debug/net10.0/SqlClusterMonitor.dll --urls "${URLS:-http://127.0.0.1:5080}"
