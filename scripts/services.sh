#!/usr/bin/env bash
# Starts the servers the API and its tests use on this machine: PostgreSQL (password postgres)
# and moto's S3 server on 127.0.0.1:5055 with the bucket "elvilia". Safe to run again.
set -euo pipefail

need_update=1
apt_install() {
  if [ "$need_update" = 1 ]; then apt-get update -qq; need_update=0; fi
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null
}

if ! command -v pg_ctlcluster >/dev/null 2>&1; then
  apt_install postgresql
fi
if [ ! -d /usr/lib/python3/dist-packages/flask_cors ]; then
  apt_install python3-flask-cors
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | grep -q "^$version main"; then
  pg_createcluster "$version" main >/dev/null
fi
if ! pg_lsclusters -h | grep -q "^$version main .* online"; then
  pg_ctlcluster "$version" main start
fi
for i in $(seq 1 30); do
  su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1 && break
  sleep 1
done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null

if ! curl -s -o /dev/null http://127.0.0.1:5055/; then
  PYTHONPATH=/usr/lib/python3/dist-packages nohup moto_server -H 127.0.0.1 -p 5055 >/tmp/moto.log 2>&1 &
  for i in $(seq 1 30); do
    curl -s -o /dev/null http://127.0.0.1:5055/ && break
    sleep 1
  done
fi
curl -s -o /dev/null -X PUT http://127.0.0.1:5055/elvilia
echo "services ready: postgresql on 5432, s3 on http://127.0.0.1:5055 (bucket elvilia)"
