#!/usr/bin/env bash
# Starts DBTool under Mono, with the SQL Server stand-in started first when it isn't running.
# Needs a display: run it from a desktop session or as `xvfb-run -a ./dbtool.sh`.
set -eu
cd "$(dirname "$0")"
[ -f DBTool/bin/Debug/net48/DBTool.exe ] || dotnet build DBTool.sln -v quiet -nologo
bash stubs/SqlServer/start.sh
cd DBTool/bin/Debug/net48
export MONO_IOMAP=all TEMP=${TEMP:-${TMPDIR:-/tmp}}
exec mono DBTool.exe "$@"
