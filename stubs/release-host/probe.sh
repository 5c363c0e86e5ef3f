#!/usr/bin/env bash
# Runs `TalroNo.exe --probe` and `--github-live` against the release-host stand-in (server.py)
# on a client folder and release made for the purpose; prints probe.txt and the live check's
# output. Not part of the product: a check helper for this machine.
# Usage: stubs/release-host/probe.sh [PATH/TO/TalroNo.exe] [WORKDIR]  (default: the Release build,
#   a new temporary folder). PORT (default 18443): the stand-in's port. CORRUPT=1: the bundle
#   is changed after its manifest was written, which both modes must refuse.
set -uo pipefail
here=$(cd "$(dirname "$0")" && pwd)
exe=${1:-$here/../../src/bin/Release/net48/TalroNo.exe}
work=${2:-$(mktemp -d)}
port=${PORT:-18443}
rm -rf "$work/client" "$work/changed" "$work/release" "$work/probe" "$work/live"
mkdir -p "$work/client/system" "$work/live"

# A certificate for the hosts the code names, trusted by Mono in a private store only.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=release host stand-in" \
    -addext "subjectAltName=DNS:release-feed.example,DNS:api.github.com,DNS:github.com" \
    -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null || exit 1
export XDG_CONFIG_HOME=$work/config
cert-sync --quiet --user "$work/cert.pem" >/dev/null || exit 1

# The client: small files, an empty one, one that does not compress and one of 9 MiB (the
# probe's multi-part pick; the live check's file, as the first path with a chunk).
printf 'alpha\n' > "$work/client/system/version.txt"
printf '[Net]\nPort=7777\n' > "$work/client/system/options.ini"
: > "$work/client/system/empty.dat"
head -c 200000 /dev/urandom > "$work/client/system/noise.bin"
yes 'a line of a large client file' | head -c 9437184 > "$work/client/system/large.dat"
if [ -n "${CORRUPT:-}" ]; then
    cp -r "$work/client" "$work/changed"
    printf 'A' | dd of="$work/changed/system/large.dat" conv=notrunc 2>/dev/null  # same size
fi
python3 "$here/make_release.py" "$work/client" "$work/release" ${CORRUPT:+--bundle-from "$work/changed"} || exit 1

python3 "$here/server.py" --release "$work/release" --cert "$work/cert.pem" --key "$work/key.pem" \
    --port "$port" 2> "$work/server.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done

unset no_proxy NO_PROXY
export https_proxy=http://127.0.0.1:$port HTTPS_PROXY=http://127.0.0.1:$port
mono "$exe" --probe "$work/probe" 10
probe=$?
cat "$work/probe/probe.txt"
mono "$exe" --github-live "$work/live/live.txt"
live=$?
[ $live -eq 0 ] && cat "$work/live/live.txt"
[ $probe -eq 0 ] && [ $live -eq 0 ] && exit 0
echo "FAILED: --probe exit $probe, --github-live exit $live (requests: $work/server.log)"
exit 1
