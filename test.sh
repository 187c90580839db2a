#!/usr/bin/env bash
# Installs PostgreSQL and nats-server where missing, starts both on 127.0.0.1, runs the tests.
set -eu
cd "$(dirname "$0")"
on() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
type pg_ctlcluster nats-server >/dev/null 2>&1 ||
  { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql nats-server >/dev/null; }
on 5432 || pg_ctlcluster "$(ls /etc/postgresql | sort -V | tail -n 1)" main start
on 4222 || (nats-server -js -a 127.0.0.1 >/tmp/nats.log 2>&1 &)
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
dotnet test tests
