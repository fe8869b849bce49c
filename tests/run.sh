#!/usr/bin/env bash
# Builds the program and runs every test from a clean checkout. Installs (apt) and starts
# MariaDB and PostgreSQL where they are missing, makes a test database and user on each, and
# hands their connection strings to the tests through the environment.
set -euo pipefail
cd "$(dirname "$0")/.."

DB_DIR=/tmp/obrevik-test-db
MYSQL_PORT=13306
PG_PORT=15432

need=()
command -v mariadbd >/dev/null || need+=(mariadb-server)
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || need+=(postgresql)
command -v script >/dev/null || need+=(bsdutils)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
mkdir -p "$DB_DIR"

# MariaDB, run as root on its own data folder and port.
if ! mariadb-admin --protocol=tcp -h127.0.0.1 -P$MYSQL_PORT -uobrevik -pobrevik ping >/dev/null 2>&1; then
  if [ ! -d "$DB_DIR/mysql/mysql" ]; then
    mariadb-install-db --user=root --datadir="$DB_DIR/mysql" >/dev/null
  fi
  mariadbd --user=root --datadir="$DB_DIR/mysql" --port=$MYSQL_PORT --bind-address=127.0.0.1 \
    --socket="$DB_DIR/mysql.sock" --pid-file="$DB_DIR/mysql.pid" >"$DB_DIR/mysql.log" 2>&1 &
  for _ in $(seq 60); do mariadb-admin --socket="$DB_DIR/mysql.sock" -uroot ping >/dev/null 2>&1 && break; sleep 1; done
  mariadb --socket="$DB_DIR/mysql.sock" -uroot -e "CREATE DATABASE IF NOT EXISTS obrevik_test;
    CREATE USER IF NOT EXISTS 'obrevik'@'%' IDENTIFIED BY 'obrevik';
    CREATE USER IF NOT EXISTS 'obrevik'@'localhost' IDENTIFIED BY 'obrevik';
    GRANT ALL ON obrevik_test.* TO 'obrevik'@'%'; GRANT ALL ON obrevik_test.* TO 'obrevik'@'localhost';"
fi

# PostgreSQL, run as the postgres user on its own data folder and port.
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
if ! PGPASSWORD=obrevik "$PG_BIN/psql" -h 127.0.0.1 -p $PG_PORT -U obrevik -d obrevik_test -c 'SELECT 1' >/dev/null 2>&1; then
  if [ ! -f "$DB_DIR/pg/PG_VERSION" ]; then
    mkdir -p "$DB_DIR/pg" && chown postgres "$DB_DIR/pg"
    runuser -u postgres -- "$PG_BIN/initdb" -D "$DB_DIR/pg" -A trust >/dev/null
  fi
  runuser -u postgres -- "$PG_BIN/pg_ctl" -D "$DB_DIR/pg" -l "$DB_DIR/pg/server.log" -w \
    -o "-p $PG_PORT -k $DB_DIR/pg -c listen_addresses=127.0.0.1" start >/dev/null
  "$PG_BIN/psql" -h 127.0.0.1 -p $PG_PORT -U postgres -c "CREATE USER obrevik PASSWORD 'obrevik'" >/dev/null 2>&1 || true
  "$PG_BIN/psql" -h 127.0.0.1 -p $PG_PORT -U postgres -c "CREATE DATABASE obrevik_test OWNER obrevik" >/dev/null 2>&1 || true
fi

export OBREVIK_TEST_MYSQL="Server=127.0.0.1;Port=$MYSQL_PORT;User ID=obrevik;Password=obrevik;Database=obrevik_test"
export OBREVIK_TEST_POSTGRES="Host=127.0.0.1;Port=$PG_PORT;Username=obrevik;Password=obrevik;Database=obrevik_test"

dotnet build Obrevik.DataServer.sln -c Release
set +e
dotnet test tests/Obrevik.DataServer.Tests.csproj -c Release --no-build 2>&1 | tee /tmp/obrevik-test.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Failed: +[0-9]+, Passed: +[0-9]+" /tmp/obrevik-test.log | tail -n 1)
passed=$(echo "$summary" | sed -E 's/.*Passed: +([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: +([0-9]+).*/\1/')
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
exit $status
