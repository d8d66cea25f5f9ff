#!/usr/bin/env bash
# Builds everything and runs all tests: SFTP tests against a local sshd, window tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/SftpTasks.Tests -nologo -v q
eval "$(bash tests/sshd.sh)"
trap 'kill "$(cat "$SFTP_TEST_PIDFILE")" 2>/dev/null || true' EXIT
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/SftpTasks.Tests/bin/Debug/net48/SftpTasks.Tests.dll "$@"
