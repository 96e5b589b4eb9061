#!/bin/bash
# Starts the stand-in for the four web services (server.py) on 127.0.0.1:443 under their real
# host names: a throwaway CA and certificate (trusted for Mono too), the names in /etc/hosts, and
# the server, reading a copy of data/ (laid anew on each call) in $WEB_STUB_DATA (default
# /tmp/skytale-web). Idempotent; run as root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${WEB_STUB_DATA:-/tmp/skytale-web}
names="ipwho.is ipapi.co geocoding-api.open-meteo.com api.open-meteo.com"
url="https://api.open-meteo.com/v1/forecast?latitude=0&longitude=0"
mkdir -p "$dir"
cp "$here"/data/*.json "$dir"/
curl -sf "$url" >/dev/null 2>&1 && exit 0

if [ ! -f "$dir/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=SkyTale web stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.open-meteo.com" -keyout "$dir/server.key" -out "$dir/server.csr" 2>/dev/null
  printf 'subjectAltName=%s\n' "$(printf 'DNS:%s,' $names | sed 's/,$//')" > "$dir/san.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 3650 -extfile "$dir/san.ext" -out "$dir/server.crt" 2>/dev/null
fi
if ! cmp -s "$dir/ca.crt" /usr/local/share/ca-certificates/skytale-web-stub.crt; then
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/skytale-web-stub.crt
  update-ca-certificates >/dev/null 2>&1
fi
grep -q "api.open-meteo.com" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

nohup python3 "$here/server.py" "$dir" "$dir/server.crt" "$dir/server.key" > "$dir/server.log" 2>&1 &
for _ in $(seq 50); do curl -sf "$url" >/dev/null 2>&1 && exit 0; sleep 0.2; done
echo "web stand-in did not start: $(cat "$dir/server.log")" >&2
exit 1
