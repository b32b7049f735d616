#!/usr/bin/env bash
# Starts the server stand-in (server_standin.py) on https://127.0.0.1:18443 and waits until it
# serves. DIR is $GARRENO_SERVER_DIR or /tmp/garreno-server; its pid is in $DIR/pid. Then:
#   export GARRENO_SERVER=https://127.0.0.1:18443 SSL_CERT_FILE=$DIR/trust.pem
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
DIR=${GARRENO_SERVER_DIR:-/tmp/garreno-server}
mkdir -p "$DIR"
rm -f "$DIR/ready"
python3 "$here/server_standin.py" --port 18443 --dir "$DIR" &
echo $! > "$DIR/pid"
for _ in $(seq 100); do [ -e "$DIR/ready" ] && break; sleep 0.1; done
[ -e "$DIR/ready" ] || { echo "server stand-in did not start" >&2; exit 1; }
echo "server stand-in on https://127.0.0.1:18443, trust bundle $DIR/trust.pem"
