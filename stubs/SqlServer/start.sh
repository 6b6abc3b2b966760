#!/usr/bin/env bash
# Starts the SQL Server stand-in (built by `dotnet build DBTool.sln`) in the background unless its
# port already answers, then waits for the port. Settings: SQLSERVER_PORT, SQLSERVER_DATA.
# The id of a stand-in that it starts goes to standin.pid in the data folder.
set -u
here=$(cd "$(dirname "$0")" && pwd)
port=${SQLSERVER_PORT:-14330}
data=${SQLSERVER_DATA:-${TMPDIR:-/tmp}/dbtool-sqlserver}
if (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then exit 0; fi
mkdir -p "$data"
MONO_IOMAP=all setsid mono "$here/bin/Debug/net48/SqlServer.exe" --port "$port" --data "$data" < /dev/null > "$data/standin.log" 2>&1 &
echo $! > "$data/standin.pid"
for _ in $(seq 1 100); do
  if (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then exit 0; fi
  sleep 0.2
done
echo "SQL Server stand-in did not start; see $data/standin.log" >&2
exit 1
