#!/usr/bin/env bash
# Stand-in database server: a private PostgreSQL cluster on 127.0.0.1:$PGPORT (default 5433), trust
# auth, that the SQL Server, Oracle and OleDb stand-ins in stubs/ hand their commands on to.
# Installs Debian's postgresql when it is missing; runs the server as the postgres user under root.
# Idempotent: a running server is left as it is.
set -e
PGPORT=${PGPORT:-5433}
DATA=${PGDATA_DIR:-/tmp/dataprovider-pg}
bindir() { ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1; }
if [ ! -x "$(bindir)/initdb" ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
BIN=$(bindir)
as_owner() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/sh -c "$*"; else sh -c "$*"; fi; }
if "$BIN/pg_isready" -q -h 127.0.0.1 -p "$PGPORT"; then exit 0; fi
if [ ! -f "$DATA/PG_VERSION" ]; then
  mkdir -p "$DATA"
  [ "$(id -u)" = 0 ] && chown postgres "$DATA"
  as_owner "'$BIN/initdb' -D '$DATA' -U postgres -A trust -E UTF8 --no-locale" >/dev/null
fi
as_owner "'$BIN/pg_ctl' -D '$DATA' -l '$DATA/server.log' -w start -o \"-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1\"" >/dev/null
echo "stand-in server up on 127.0.0.1:$PGPORT"
