#!/usr/bin/env bash
# Builds TalroNo.exe and runs its self-tests under Mono with stubs/ on PATH.
# The last line is "N passed, M failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build src/TalroNo.csproj -c Release -nologo -v q || exit 1
mkdir -p out
rm -f out/self-test.txt
PATH="$PWD/stubs:$PATH" mono src/bin/Release/net48/TalroNo.exe --self-test out/self-test.txt
status=$?
if [ $status -ne 0 ] || ! grep -q '^ALL [0-9]* CHECKS PASSED$' out/self-test.txt 2>/dev/null; then
    echo "0 passed, 1 failed"
    exit 1
fi
echo "$(grep -c '^PASS: ' out/self-test.txt) passed, 0 failed"
