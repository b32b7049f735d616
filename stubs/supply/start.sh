#!/usr/bin/env bash
# Starts the supply stand-ins (supply_standin.py) beside the program or the tests:
#   KA3005PS on a serial line:   the program opens $DIR/ka-app
#   KWR102 over UDP:             127.0.0.1:18290
#   Riden RD6012P (Modbus RTU):  the program opens $DIR/riden-app
#   Riden RD6018 (Modbus RTU):   the program opens $DIR/rd6018-app
#   Riden with bad CRC replies:  $DIR/riden-bad-app (for the error-path test)
# Each serial line is a pseudo-terminal pair made by socat. DIR is $GARRENO_SUPPLY_DIR or
# /tmp/garreno-supply. The processes run until they are killed (their pids are in $DIR/pids).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
DIR=${GARRENO_SUPPLY_DIR:-/tmp/garreno-supply}
mkdir -p "$DIR"
: > "$DIR/pids"

pair() {
    socat pty,raw,echo=0,ignoreeof,link="$DIR/$1-dev" pty,raw,echo=0,ignoreeof,link="$DIR/$1-app" &
    echo $! >> "$DIR/pids"
    for _ in $(seq 50); do [ -e "$DIR/$1-dev" ] && [ -e "$DIR/$1-app" ] && return; sleep 0.1; done
    echo "socat did not make $DIR/$1-*" >&2; exit 1
}

pair ka
pair riden
pair rd6018
pair riden-bad
python3 "$here/supply_standin.py" text --serial "$DIR/ka-dev" --state "$DIR/ka.json" &
echo $! >> "$DIR/pids"
python3 "$here/supply_standin.py" text --udp 18290 --kwr --state "$DIR/kwr.json" &
echo $! >> "$DIR/pids"
python3 "$here/supply_standin.py" modbus --serial "$DIR/riden-dev" --model 60125 --state "$DIR/riden.json" &
echo $! >> "$DIR/pids"
python3 "$here/supply_standin.py" modbus --serial "$DIR/rd6018-dev" --model 60181 --state "$DIR/rd6018.json" &
echo $! >> "$DIR/pids"
python3 "$here/supply_standin.py" modbus --serial "$DIR/riden-bad-dev" --model 60125 --bad-crc &
echo $! >> "$DIR/pids"
sleep 0.5
echo "supply stand-ins started in $DIR"
