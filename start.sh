#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1 and then the installer under Mono.
# Usage: bash start.sh [port] [sa-password]   (databases kept in .sqldata; without a display: xvfb-run -a bash start.sh)
set -eu
cd "$(dirname "$0")"
port=${1:-14330}
password=${2:-Sa_Install_2026}
dotnet build stubs/SqlServer -nologo -v q
dotnet build 001_InstallMSSQLandDB -nologo -v q
mkdir -p .sqldata
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port "$port" --data .sqldata --sa-password "$password" > .sqldata/server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
until grep -q '^listening on' .sqldata/server.log; do
  kill -0 $server 2>/dev/null || { cat .sqldata/server.log; exit 1; }
  sleep 0.2
done
echo "SQL Server: 127.0.0.1,$port (sa / $password); the server list asks its SQL Browser on 127.0.0.1:1434"
cd 001_InstallMSSQLandDB/bin/Debug/net48
MONO_IOMAP=all LANG=ru_RU.UTF-8 mono InstallMSSQLandDB.exe
