#!/usr/bin/env bash
# Starts the stand-in for the VALRARIX cloud on this machine (127.0.0.1 only): MariaDB with a
# fresh database loaded from schema.sql, and CloudStandIn.exe (the cloud's web services) under
# mono. Installs mariadb-server with apt-get when it is missing.
# Prints the settings that point CloudSql at it, as shell exports (also kept in
# $CLOUD_DIR/cloud.env):   eval "$(bash stubs/cloud/start.sh)"
#   bash stubs/cloud/start.sh stop     ends both.
# CLOUD_DIR (default /tmp/valrarix-cloud), CLOUD_SQL_PORT (33061) and CLOUD_HTTP_PORT (8471)
# may be set beforehand.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
dir=${CLOUD_DIR:-/tmp/valrarix-cloud}
sqlport=${CLOUD_SQL_PORT:-33061}
httpport=${CLOUD_HTTP_PORT:-8471}
me=$(id -un)
mkdir -p "$dir"

stop() {
  for name in standin mariadb; do
    if [ -f "$dir/$name.pid" ]; then
      pid=$(cat "$dir/$name.pid")
      # Only the process this script started (the pid file may be stale).
      if tr '\0' ' ' < "/proc/$pid/cmdline" 2>/dev/null | grep -q -e mariadbd -e CloudStandIn; then
        kill "$pid" && while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
      fi
      rm -f "$dir/$name.pid"
    fi
  done
}
if [ "${1:-}" = stop ]; then stop; exit 0; fi
stop

if ! command -v mariadbd >/dev/null; then
  echo "Installing mariadb-server" >&2
  (apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server) >&2
fi

# MariaDB: a data folder of its own, reached by TCP on 127.0.0.1 and by its socket.
if [ ! -d "$dir/data/mysql" ]; then
  mariadb-install-db --no-defaults --datadir="$dir/data" --user="$me" --auth-root-authentication-method=socket >"$dir/mariadb-install.log" 2>&1
fi
mariadbd --no-defaults --datadir="$dir/data" --user="$me" --bind-address=127.0.0.1 --port="$sqlport" \
  --socket="$dir/mysqld.sock" --pid-file="$dir/mariadb.pid" --skip-name-resolve --max-allowed-packet=256M \
  --log-error="$dir/mariadb.log" </dev/null >/dev/null 2>&1 &
for i in $(seq 1 60); do
  mariadb --no-defaults -S "$dir/mysqld.sock" -u"$me" -e "SELECT 1" >/dev/null 2>&1 && break
  [ "$i" = 60 ] && { echo "MariaDB did not start (see $dir/mariadb.log)" >&2; exit 1; }
  sleep 0.5
done

# A fresh database and a user with a new password for each start.
password=$(head -c 18 /dev/urandom | od -An -tx1 | tr -d ' \n')
mariadb --no-defaults -S "$dir/mysqld.sock" -u"$me" <<SQL
DROP DATABASE IF EXISTS valrarix_cloud;
CREATE DATABASE valrarix_cloud CHARACTER SET utf8mb4;
DROP USER IF EXISTS 'valrarix'@'127.0.0.1';
CREATE USER 'valrarix'@'127.0.0.1' IDENTIFIED BY '$password';
GRANT ALL PRIVILEGES ON valrarix_cloud.* TO 'valrarix'@'127.0.0.1';
SQL
mariadb --no-defaults -S "$dir/mysqld.sock" -u"$me" valrarix_cloud < "$here/schema.sql"

export CLOUDSQL_CONNECTION="Server=127.0.0.1;Port=$sqlport;User ID=valrarix;Password=$password;Database=valrarix_cloud"
export CLOUDSQL_SERVER="http://127.0.0.1:$httpport/"

# The web services.
if [ ! -f "$root/out/CloudStandIn.exe" ]; then
  dotnet build "$here/CloudStandIn.csproj" -nologo -v q >&2
fi
mono "$root/out/CloudStandIn.exe" "$CLOUDSQL_SERVER" "$dir/web" </dev/null >"$dir/standin.log" 2>&1 &
echo $! > "$dir/standin.pid"
for i in $(seq 1 60); do
  curl -sf "${CLOUDSQL_SERVER}cloud/" >/dev/null 2>&1 && break
  [ "$i" = 60 ] && { echo "CloudStandIn did not start (see $dir/standin.log)" >&2; exit 1; }
  sleep 0.5
done

{
  echo "export CLOUDSQL_CONNECTION='$CLOUDSQL_CONNECTION'"
  echo "export CLOUDSQL_SERVER='$CLOUDSQL_SERVER'"
} | tee "$dir/cloud.env"
echo "Cloud stand-in running (MariaDB 127.0.0.1:$sqlport, web services $CLOUDSQL_SERVER)" >&2
