#!/bin/sh
# Starts MariaDB if it is not running and loads db/zenvoTo.sql if the zenvoTo database is missing (or always with --reload).
set -e
cd "$(dirname "$0")/.."
if ! mysqladmin ping --silent 2>/dev/null; then
  (service mariadb start || service mysql start) >/dev/null
  for i in $(seq 1 30); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
if [ "$1" = "--reload" ] || ! mysql -u root -e "USE zenvoTo" 2>/dev/null; then
  mysql -u root < db/zenvoTo.sql
fi
