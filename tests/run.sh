#!/usr/bin/env bash
# Builds and runs all tests. The object reference tests need PostgreSQL: it is installed where it is missing,
# started where it is down, and given the test database from src/Database/channel.sql.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
pg_lsclusters -h | while read -r version cluster port status rest; do
    [ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
done
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
SELECT 'CREATE ROLE callatia LOGIN PASSWORD ''callatia''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'callatia')\gexec
SELECT 'CREATE DATABASE callatia_test OWNER callatia' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'callatia_test')\gexec
SQL
PGPASSWORD=callatia psql -q -v ON_ERROR_STOP=1 -h localhost -U callatia -d callatia_test -f src/Database/channel.sql

dotnet test CALLATIA.ClipGenerator.Engine.slnx
