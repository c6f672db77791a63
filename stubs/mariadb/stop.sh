#!/usr/bin/env bash
# Stops what stubs/mariadb/start.sh started: the T-SQL relay (by its pid file) and MariaDB.
RELAY_PID=/run/tsqlrelay.pid
if [ -f "$RELAY_PID" ]; then
    kill "$(cat "$RELAY_PID")" 2>/dev/null
    rm -f "$RELAY_PID"
fi
mariadb-admin --protocol=socket --socket=/run/mysqld/mysqld.sock -uroot shutdown 2>/dev/null
exit 0
