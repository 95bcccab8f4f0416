#!/usr/bin/env bash
# Starts every stand-in on this machine: SA-MP query port, launcher API + log relay, https file server.
# Makes a certificate for the launcher's download hosts, trusts it for Mono, points the host names at 127.0.0.1.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cert="$here/.cert"
mkdir -p "$cert" "$here/files"
if [ ! -f "$cert/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=NorvoLia stand-in" \
    -addext "subjectAltName=DNS:dl.game-launcher.example,DNS:dl.game-downloads.example" \
    -addext "basicConstraints=critical,CA:TRUE" -keyout "$cert/server.key" -out "$cert/server.pem" 2>/dev/null
fi
cert-sync --user "$cert/server.pem" >/dev/null
for h in dl.game-launcher.example dl.game-downloads.example; do
  grep -q " $h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
python3 "$here/samp_server.py" &
python3 "$here/launcher_api.py" &
python3 "$here/file_server.py" --cert "$cert/server.pem" --key "$cert/server.key" &
wait
