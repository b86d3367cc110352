#!/bin/sh
# Builds HardwareShared and runs its tests. Needs root: it installs and starts CUPS so that
# HardwareDiscovery has a printer queue to list.
set -e
cd "$(dirname "$0")/.."

if ! command -v cupsd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y cups-daemon cups-client
fi
# cupsd answers a moment after it forks, and lpadmin fails if it asks sooner. A cupsd that
# has just ended may linger as a zombie, so only a live one counts as started.
for i in $(seq 30); do
    lpstat -r | grep -q 'scheduler is running' && break
    pgrep -x -r R,S,D cupsd >/dev/null || cupsd
    sleep 1
done
lpstat -r | grep -q 'scheduler is running' || tail -20 /var/log/cups/error_log
# The queue only has to exist; nothing is printed to it.
lpadmin -p TestPrinter -E -v ipp://127.0.0.1:8631/ipp/print -m raw

dotnet build example
dotnet build stubs/Server
dotnet test tests/HardwareShared.Tests.csproj
