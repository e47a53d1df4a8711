#!/usr/bin/env bash
# STAND-IN setup, run as root: points the maker's host names (ediweb.example, ediweb-dev.example,
# updates.example) at this machine, trusts a certificate made here for them, and starts the
# EDIWeb/update stand-in (server.py) on 127.0.0.1, ports 443 (TLS) and 80.
# Usage: setup.sh [DATA_FOLDER]   (default /tmp/ediweb-standin)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=${1:-/tmp/ediweb-standin}
hosts="ediweb.example ediweb-dev.example updates.example"

for h in $hosts; do
    grep -qE "^127\.0\.0\.1[[:space:]]+$h\$" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done

tls=/etc/ediweb-standin
if [ ! -f "$tls/server.pem" ]; then
    mkdir -p "$tls"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=EDIWeb stand-in CA" \
        -keyout "$tls/ca.key" -out "$tls/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=ediweb.example" \
        -keyout "$tls/server.key" -out "$tls/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $hosts | sed 's/,$//')" > "$tls/san.ext"
    openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.crt" -CAkey "$tls/ca.key" -CAcreateserial \
        -days 3650 -extfile "$tls/san.ext" -out "$tls/server.crt" 2>/dev/null
    cat "$tls/server.crt" "$tls/server.key" > "$tls/server.pem"
fi
cp "$tls/ca.crt" /usr/local/share/ca-certificates/ediweb-standin-ca.crt
update-ca-certificates >/dev/null 2>&1

pkill -f "$here/server.py" 2>/dev/null || true
mkdir -p "$data"
nohup python3 "$here/server.py" "$data" "$tls/server.pem" > /tmp/ediweb-standin.log 2>&1 &
for _ in $(seq 50); do
    curl -sf -o /dev/null "http://127.0.0.1/api/ediweb/client/broadcast" && exit 0
    sleep 0.2
done
echo "EDIWeb stand-in did not start; see /tmp/ediweb-standin.log" >&2
exit 1
