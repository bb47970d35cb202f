#!/usr/bin/env bash
# Stand-in setup (run as root; safe to run twice): makes a test CA and a certificate for
# *.lanvidor.com when they are absent, has the system trust the CA, and points the names that the
# stand-in server serves at this machine in /etc/hosts.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs

if [ ! -f certs/server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=LanviDor stand-in test CA" \
        -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=*.lanvidor.com" \
        -keyout certs/server.key -out certs/server.csr 2>/dev/null
    printf 'subjectAltName=DNS:*.lanvidor.com,DNS:lanvidor.com\nextendedKeyUsage=serverAuth\n' > certs/server.ext
    openssl x509 -req -in certs/server.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial \
        -days 825 -extfile certs/server.ext -out certs/server.crt 2>/dev/null
fi

cp certs/ca.crt /usr/local/share/ca-certificates/lanvidor-stand-in-ca.crt
update-ca-certificates >/dev/null

# The environments of the data file, one name it doesn't know, and the identity provider; and
# "offline" on an address where nothing listens, for a network error.
names="$(sed -n 's/^  "\([a-z0-9-]*\)": {.*/\1/p' environments.json) unknown login"
hosts="$(grep -v '# lanvidor stand-in' /etc/hosts || true)"
{
    echo "$hosts"
    for name in $names; do echo "127.0.0.1 $name.lanvidor.com # lanvidor stand-in"; done
    echo "127.0.0.2 offline.lanvidor.com # lanvidor stand-in"
} > /etc/hosts.new
cat /etc/hosts.new > /etc/hosts
rm /etc/hosts.new
