#!/usr/bin/env bash
# Stand-in for the update server, which can't be reached from here. Publishes a stand-in main program
# for VERSION as relay/StreamRelay-VERSION.exe with relay/update.json (version, a relative url, and the
# size and md5 of that file) in a new temporary folder, and serves the folder on 127.0.0.1:PORT (8080
# unless given) with python3's http.server. Point the installer at it: RELAY_UPDATES_URL=http://127.0.0.1:PORT/
set -eu
version=${1:?usage: update-server.sh VERSION [PORT]}
port=${2:-8080}
root=$(mktemp -d)
mkdir "$root/relay"
exe="StreamRelay-$version.exe"
printf 'StreamRelay.exe %s: stand-in for the relay server main program\n' "$version" >"$root/relay/$exe"
size=$(wc -c <"$root/relay/$exe")
md5=$(md5sum "$root/relay/$exe" | cut -d' ' -f1)
printf '{"version":"%s","url":"relay/%s","size":%s,"md5":"%s"}\n' "$version" "$exe" "$size" "$md5" >"$root/relay/update.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
