#!/usr/bin/env bash
# Stand-in for the update server behind UpdateChecker.LatestUrl: serves latest.json from this
# folder as https://updates.example/downloads/latest.json with Debian's openssl and a self-signed
# certificate for that host name. Point the name at this machine and have Mono trust the
# certificate as the README says. Not run in CI.
#   sudo stubs/update-server/serve.sh        (PORT=443 unless given)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${UPDATE_SERVER_DIR:-/tmp/lighttranslate-update-server}
mkdir -p "$work/downloads"
cp "$here/latest.json" "$work/downloads/latest.json"
if [ ! -f "$work/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=updates.example" \
        -addext "subjectAltName=DNS:updates.example" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
fi
echo "certificate: $work/cert.pem"
cd "$work"
exec openssl s_server -quiet -accept "${PORT:-443}" -cert cert.pem -key key.pem -WWW
