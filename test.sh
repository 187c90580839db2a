#!/usr/bin/env bash
# Installs PostgreSQL and nats-server where missing, starts both on 127.0.0.1, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() { for _ in $(seq 50); do listening "$1" && return; sleep 0.2; done; echo "nothing listens on $1" >&2; exit 1; }

missing=()
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
command -v nats-server >/dev/null || missing+=(nats-server)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

if ! listening 5432; then
  version=$(ls /etc/postgresql | sort -V | tail -n 1)
  pg_ctlcluster "$version" main start
  wait_for 5432
fi
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""

if ! listening 4222; then
  nats-server -js -a 127.0.0.1 -sd "$(mktemp -d)" >/tmp/nats-server.log 2>&1 &
  wait_for 4222
fi

dotnet test tests
