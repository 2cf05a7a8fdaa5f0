#!/usr/bin/env bash
# Starts the SQL Server stand-in with the replica metadata in $1 (default example/replicas.xml)
# and resolves the conflict between example/publisher.xml and example/subscriber.xml as the Merge Agent would.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/SqlServer -v q -nologo
dotnet build example/MergeAgent -v q -nologo
export NTLM_USER_FILE=$PWD/stubs/ntlm_user
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 "${1:-example/replicas.xml}" &
server=$!
trap 'kill $server' EXIT
until (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null; do kill -0 $server; sleep 0.2; done
mono example/MergeAgent/bin/Debug/net48/MergeAgent.exe localhost,14330 tcp:localhost,14330 distributor SalesPub SalesSub Customer example/publisher.xml example/subscriber.xml
