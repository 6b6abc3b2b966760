#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in and runs all the tests under Mono and Xvfb.
set -eu
cd "$(dirname "$0")/.."
dotnet build DBTool.sln -v quiet -nologo
bash stubs/SqlServer/start.sh
out=tests/bin/Debug/net48
export MONO_IOMAP=all TEMP=${TEMP:-${TMPDIR:-/tmp}}
status=0
runner=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
# DBTool reads T_ASDB.txt from the current directory, as beside DBTool.exe.
(cd "$out" && xvfb-run -a mono "$runner" \
  Tests.dll -noappdomain -xml results.xml) || status=$?
passed=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*' || echo 0)
failed=$(grep -o '<assembly [^>]*' "$out/results.xml" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*' || echo 1)
echo "$passed passed, $failed failed"
exit $status
