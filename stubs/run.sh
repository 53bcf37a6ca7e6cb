#!/usr/bin/env bash
# Starts the stand-ins for the servers this app can't reach here: the chat and payments proxy
# over HTTPS on 8443 (with a self-signed localhost certificate made in stubs/.cert) and the update
# feed over http on 8480, offering the version given (default 99.0.0, newer than any build).
# Prints the settings that point the app at them. Extra arguments go to the proxy (--fail CODE).
set -e
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$here/.cert"
if [ ! -f "$here/.cert/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$here/.cert/key.pem" -out "$here/.cert/cert.pem" 2>/dev/null
fi
python3 "$here/proxy_server.py" 8443 "$here/.cert/cert.pem" "$here/.cert/key.pem" "$@" >"$here/.cert/proxy.log" 2>&1 &
python3 "$here/update_server.py" 8480 "${UPDATE_VERSION:-99.0.0}" >"$here/.cert/update.log" 2>&1 &
echo "export FENNEFEN_PROXY=https://localhost:8443"
echo "export SSL_CERT_FILE=$here/.cert/cert.pem"
echo "export FENNEFEN_UPDATE_FEED=http://127.0.0.1:8480/version.json"
