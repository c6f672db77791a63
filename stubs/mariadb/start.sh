#!/usr/bin/env bash
# Starts the ERP database stand-in (no SQL Server runs here): MariaDB on 127.0.0.1:3306 with
# database `erp` (user erp / password erp) loaded fresh from Fendevo.Data/db/schema.sql at
# each start, and the T-SQL relay (stubs/tsqlrelay/relay.py) on 127.0.0.1:3307 that the program's
# DB alias points at. Runs as root, without systemd; installs Debian's mariadb-server and
# mariadb-client when missing. Safe to run again: the server keeps running (it is restarted only
# when it lacks the settings below), the database is recreated, the relay is restarted.
# Stop with stubs/mariadb/stop.sh.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/../.." && pwd)"
SCHEMA="$ROOT/Fendevo.Data/db/schema.sql"
RELAY="$ROOT/stubs/tsqlrelay/relay.py"
RELAY_PID=/run/tsqlrelay.pid
SOCKET=/run/mysqld/mysqld.sock
# SQL Server-like behaviour: table names match in any case (dbo.T_X = t_x), literals where
# backslash is a plain character, no strict-mode errors where SQL Server converts ('' -> 0),
# and SQL Server's default isolation, READ COMMITTED.
SQL_MODE=NO_BACKSLASH_ESCAPES,NO_ENGINE_SUBSTITUTION
ISOLATION=READ-COMMITTED
ARGS=(--user=mysql --bind-address=127.0.0.1 --port=3306 --socket="$SOCKET"
      --lower-case-table-names=1 --character-set-server=utf8mb4
      --collation-server=utf8mb4_general_ci --sql-mode="$SQL_MODE" --transaction-isolation="$ISOLATION")

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
installed() { dpkg -l mariadb-server mariadb-client 2>/dev/null | grep -c '^ii' | grep -qx 2; }
sql() { mariadb --protocol=socket --socket="$SOCKET" -uroot "$@"; }

# 1. Packages: wait for an install already under way, else install.
for _ in $(seq 1 120); do
    installed && break
    pgrep -x 'apt-get|apt|dpkg' >/dev/null || break
    sleep 5
done
if ! installed; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -q
    apt-get install -y -q -o DPkg::Lock::Timeout=600 mariadb-server mariadb-client
fi

# 2. Server: keep one that answers with these settings, else (re)start it.
state="$(sql -N -e 'SELECT @@lower_case_table_names, @@sql_mode, @@port, @@tx_isolation' 2>/dev/null || true)"
if [ "$state" != "$(printf '1\t%s\t3306\t%s' "$SQL_MODE" "$ISOLATION")" ]; then
    if mariadb-admin --protocol=socket --socket="$SOCKET" -uroot ping >/dev/null 2>&1; then
        mariadb-admin --protocol=socket --socket="$SOCKET" -uroot shutdown
        for _ in $(seq 1 60); do answers 3306 || break; sleep 0.5; done
    fi
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
    setsid /usr/sbin/mariadbd "${ARGS[@]}" >/tmp/mariadb.log 2>&1 < /dev/null &
    for _ in $(seq 1 120); do
        sql -e 'SELECT 1' >/dev/null 2>&1 && answers 3306 && break
        sleep 0.5
    done
    sql -e 'SELECT 1' >/dev/null || { echo "MariaDB did not start (see /tmp/mariadb.log)" >&2; exit 1; }
fi

# 3. Database, user and schema, fresh each start.
sql <<'SQL'
DROP DATABASE IF EXISTS erp;
CREATE DATABASE erp CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
CREATE OR REPLACE USER 'erp'@'%' IDENTIFIED BY 'erp';
CREATE OR REPLACE USER 'erp'@'localhost' IDENTIFIED BY 'erp';
GRANT ALL PRIVILEGES ON erp.* TO 'erp'@'%';
GRANT ALL PRIVILEGES ON erp.* TO 'erp'@'localhost';
SQL
sql erp < "$SCHEMA"

# 4. Relay on 3307, restarted so that it runs the current relay.py.
if [ -f "$RELAY_PID" ] && kill -0 "$(cat "$RELAY_PID")" 2>/dev/null; then
    kill "$(cat "$RELAY_PID")"
    for _ in $(seq 1 50); do answers 3307 || break; sleep 0.1; done
fi
if answers 3307; then
    echo "127.0.0.1:3307 is held by a process this script did not start; left as it is" >&2
else
    setsid python3 "$RELAY" >/tmp/tsqlrelay.log 2>&1 < /dev/null &
    echo $! > "$RELAY_PID"
    for _ in $(seq 1 50); do answers 3307 && break; sleep 0.1; done
    answers 3307 || { echo "relay did not start (see /tmp/tsqlrelay.log)" >&2; exit 1; }
fi
echo "MariaDB on 127.0.0.1:3306, T-SQL relay on 127.0.0.1:3307, database erp (user erp/erp)"
