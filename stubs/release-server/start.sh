#!/usr/bin/env bash
# Starts the stand-in for the maker's release server on this machine:
#   start.sh GAME_FOLDER REVISION [INSTALLER]
# publishes REVISION of GAME_FOLDER with the installer (by default the one built in src/bin/Debug/net48) into site/,
# signed with the project's stand-in key, and serves it with nginx over HTTPS on localhost:443, with a certificate for
# localhost from a CA that Mono is made to trust. Run it again with the next revision to publish into the same site.
# Start the installer with TTR_RELEASE_ORIGIN=https://localhost.
set -eu
here=$(cd "$(dirname "$0")" && pwd); state=$here/state; site=$here/site
game=$1 revision=$2 installer=${3:-$here/../../src/bin/Debug/net48/TheTenthRiftSetup.exe}
export TTR_RELEASE_ORIGIN=https://localhost
dotnet build "$here/Publisher" -nologo -v q
mono "$here/Publisher/bin/Debug/net48/ReleasePublisher.exe" "$game" "$revision" "$installer" "$site"
mkdir -p "$state"
if [ ! -f "$state/localhost.crt" ]; then
  stamp=$(date +%s)
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=The Tenth Rift stand-in CA $stamp" -keyout "$state/ca.key" -out "$state/ca.crt"
  openssl req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout "$state/localhost.key" -out "$state/localhost.csr"
  printf 'subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n' > "$state/localhost.ext"
  openssl x509 -req -in "$state/localhost.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial -days 30 -extfile "$state/localhost.ext" -out "$state/localhost.crt"
  cp "$state/ca.crt" "/usr/local/share/ca-certificates/ttr-stand-in-ca-$stamp.crt"
  update-ca-certificates
fi
sed -e "s|@STATE@|$state|g" -e "s|@SITE@|$site|g" "$here/nginx.conf" > "$state/nginx.conf"
if [ -f "$state/nginx.pid" ] && kill -0 "$(cat "$state/nginx.pid")" 2>/dev/null; then nginx -c "$state/nginx.conf" -s reload; else nginx -c "$state/nginx.conf"; fi
echo "Build $revision is served at https://localhost/downloads/pc-release/latest.json"
