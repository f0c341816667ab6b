#!/usr/bin/env bash
# Builds PelveNor and its stand-ins, starts the job server stand-in with the queue of jobs in $1
# (default stubs/jobs.txt) and the scale stand-in with $GRAMS on it (default 1250) behind a
# pseudo-terminal, then PelveNor in its window under Xvfb. The job server prints each result that
# comes back; Ctrl-C stops everything.
set -euo pipefail
cd "$(dirname "$0")/.."
queue=${1:-stubs/jobs.txt}
port=${PORT:-8080}
dotnet build tests -nologo -v q
key=$(mktemp) # the bridge stand-in refuses every call while the key file at pathtocrt is missing
trap 'kill $(jobs -p) 2>/dev/null; rm -f "$key"' EXIT
mono stubs/JobServer/bin/Debug/net48/JobServer.exe "$port" acme cashier secret "$queue" &
socat PTY,link=/tmp/pelvenor-scale,raw,echo=0 EXEC:"stubs/scale/scale ${GRAMS:-1250}" &
sleep 1
xvfb-run -a env LD_PRELOAD="$PWD/stubs/scale/modemlines.so" mono src/bin/Debug/net48/PelveNor.exe company=acme login=cashier password=secret \
  url=http://127.0.0.1:$port fiscalname=kasa1 fiscaltype=cashalotapibridge pathtocrt="$key" passforcrt=none weightport=/tmp/pelvenor-scale
