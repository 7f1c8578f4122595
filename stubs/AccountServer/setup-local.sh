#!/usr/bin/env bash
# Stand-in setup for the DORROBEX ONLINE account backend and game server (stubs/AccountServer): points accounts.example and
# game-server.example at 127.0.0.1, makes a local CA and a server certificate (outside git), and makes the system store and
# Mono's store trust that CA. Idempotent; run as root. Folder: $BRADAZA_STANDIN_DIR (default /var/lib/bradaza-standin).
set -euo pipefail
DIR="${BRADAZA_STANDIN_DIR:-/var/lib/bradaza-standin}"
mkdir -p "$DIR"; chmod 700 "$DIR"; cd "$DIR"
for h in accounts.example game-server.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+([^#]*[[:space:]])?${h//./\\.}([[:space:]]|$)" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 -keyout ca.key -out ca.crt -subj "/CN=Bradaza Local Stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f server.crt
fi
if [ ! -s server.crt ] || ! openssl verify -CAfile ca.crt server.crt >/dev/null 2>&1 || ! openssl x509 -in server.crt -noout -checkend 86400 >/dev/null; then
  openssl req -new -newkey rsa:2048 -sha256 -nodes -keyout server.key -out server.csr -subj "/CN=accounts.example" 2>/dev/null
  printf '%s\n' "subjectAltName=DNS:accounts.example,DNS:game-server.example,DNS:localhost,IP:127.0.0.1" "basicConstraints=CA:FALSE" \
    "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth" > server.ext
  openssl x509 -req -sha256 -days 825 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -extfile server.ext -out server.crt 2>/dev/null
  rm -f server.csr
fi
chmod 600 ca.key server.key
TARGET=/usr/local/share/ca-certificates/bradaza-standin-ca.crt
if ! cmp -s ca.crt "$TARGET" || ! grep -q "$(sed -n 2p ca.crt)" /etc/ssl/certs/ca-certificates.crt; then
  mkdir -p "$(dirname "$TARGET")"; cp ca.crt "$TARGET"; update-ca-certificates >/dev/null 2>&1
fi
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null; fi
echo "stand-in CA and certificate ready in $DIR (hosts: accounts.example, game-server.example -> 127.0.0.1)"
