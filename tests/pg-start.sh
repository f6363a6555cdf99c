#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster for the classic Rdb tests, idempotently:
# initdb into $FENSAFEN_PG_DIR (default /tmp/fensafen-pg) if empty, start it on 127.0.0.1:$FENSAFEN_PG_PORT
# (default 5432) unless something answers there, and create the test database (default fensafen_test).
# The server runs as the non-root user 'postgres' when called as root. Trust authentication, local only.
# Tests read FENSAFEN_PG (an Npgsql connection string) and default to this cluster.
set -euo pipefail
PORT=${FENSAFEN_PG_PORT:-5432}
DIR=${FENSAFEN_PG_DIR:-/tmp/fensafen-pg}
DB=${FENSAFEN_PG_DB:-fensafen_test}
if ! ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if ! "$BIN/pg_isready" -q -h 127.0.0.1 -p "$PORT"; then
  if [ ! -f "$DIR/PG_VERSION" ]; then
    mkdir -p "$DIR"
    [ "$(id -u)" = 0 ] && chown postgres "$DIR"
    as_pg "$BIN/initdb" -D "$DIR" -U postgres --auth=trust >/dev/null
  fi
  as_pg "$BIN/pg_ctl" -D "$DIR" -o "-h 127.0.0.1 -p $PORT -k /tmp" -l "$DIR/server.log" -w start >/dev/null
fi
if ! as_pg "$BIN/psql" -h 127.0.0.1 -p "$PORT" -U postgres -tAc "select 1 from pg_database where datname='$DB'" | grep -q 1; then
  as_pg "$BIN/createdb" -h 127.0.0.1 -p "$PORT" -U postgres "$DB"
fi
echo "PostgreSQL ready on 127.0.0.1:$PORT, database $DB"
