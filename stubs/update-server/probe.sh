#!/usr/bin/env bash
# Runs `TalroNo.exe --server-admin-probe KEYFOLDER ROOT REPORT` against the update-server stand-in
# (server.py beside this script) on a client folder made for the purpose, and prints the report.
# Not part of the product: a check helper for this machine.
#
# Usage: stubs/update-server/probe.sh [PATH/TO/TalroNo.exe] [WORKDIR]
#   default exe: src/bin/Release/net48/TalroNo.exe; default WORKDIR: a new temporary folder;
#   PORT (default 18765) is where the stand-in listens.
set -uo pipefail
here=$(cd "$(dirname "$0")" && pwd)
exe=${1:-$here/../../src/bin/Release/net48/TalroNo.exe}
work=${2:-$(mktemp -d)}
port=${PORT:-18765}
rm -rf "$work/client" "$work/server" "$work/report"
mkdir -p "$work/keys" "$work/client/system" "$work/server/files/system" "$work/report"

# The administrator's key for this stand-in only.
[ -s "$work/keys/upload_key" ] || head -c 32 /dev/urandom | od -An -tx1 | tr -d ' \n' > "$work/keys/upload_key"

# The client folder: one file already published, one edited since, one new; the server also holds
# one file the client no longer has. The server's state is what it stores under --data.
printf 'alpha\n' > "$work/client/system/a.dat"
printf 'beta, edited\n' > "$work/client/system/b.dat"
printf 'gamma\n' > "$work/client/system/c.dat"
printf 'trace\n' > "$work/client/system/skip.log"
cp "$work/client/system/a.dat" "$work/server/files/system/a.dat"
printf 'beta\n' > "$work/server/files/system/b.dat"
printf 'old\n' > "$work/server/files/system/old.dat"

python3 "$here/server.py" --quiet --port "$port" --data "$work/server" --key-file "$work/keys/upload_key" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done

TALRONO_UPDATE_SERVER="http://127.0.0.1:$port/" mono "$exe" --server-admin-probe "$work/keys" "$work/client" "$work/report/report.txt"
rc=$?
cat "$work/report/report.txt"
exit $rc
