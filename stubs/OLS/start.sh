#!/usr/bin/env bash
# Starts the stand-in of the software service (OLS) on localhost (http 80, https 443), serving the
# launcher file given as its argument. The first time, it makes a self-signed certificate for
# localhost and trusts it on this machine; update-ca-certificates fills Mono's store too, through
# Debian's ca-certificates-mono.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
launcher=$(realpath "${1:?usage: start.sh LAUNCHER_FILE}")
certs=$here/certs
if [ ! -f "$certs/localhost.crt" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$certs/localhost.key" -out "$certs/localhost.crt"
  cp "$certs/localhost.crt" /usr/local/share/ca-certificates/zxpress-ols-localhost.crt
  update-ca-certificates
fi
exec dotnet run --project "$here" -- "$launcher" "$certs/localhost.crt" "$certs/localhost.key"
