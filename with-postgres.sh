#!/usr/bin/env bash
# Runs a command beside a throwaway PostgreSQL (UTF8, on 127.0.0.1 only, on a port of its own) and stops it after.
# The command finds the server in EINV_DB (an Npgsql connection string) and PGURL (for psql).
set -euo pipefail
bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ ! -x "$bin/initdb" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  service postgresql stop >/dev/null 2>&1 || true
  bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
dir=$(mktemp -d)
pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ "$(id -u)" = 0 ] && chown postgres "$dir"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
pg "$bin/initdb" -D "$dir/data" -E UTF8 --locale=C -U postgres -A trust >/dev/null
pg "$bin/pg_ctl" -D "$dir/data" -l "$dir/log" -o "-c listen_addresses=127.0.0.1 -p $port -k $dir" -w start >/dev/null
trap 'pg "$bin/pg_ctl" -D "$dir/data" -m fast -w stop >/dev/null; rm -rf "$dir"' EXIT
export EINV_DB="Host=127.0.0.1;Port=$port;Username=postgres;Database=postgres"
export PGURL="postgresql://postgres@127.0.0.1:$port/postgres"
"$@"
