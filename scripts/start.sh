#!/bin/sh
# Starts the whole program for use by hand: MariaDB with the schema, the supplier stand-in (127.0.0.1:8091)
# and the host (http://127.0.0.1:8090/<service>.svc/...). Stop with Ctrl+C.
set -e
cd "$(dirname "$0")/.."
scripts/build.sh
scripts/db.sh
mono stubs/suppliers/bin/Debug/net48/Suppliers.exe 8091 &
trap 'kill $! 2>/dev/null' EXIT INT TERM
mono site/bin/ZenvoToHost.exe site 8090
