#!/bin/bash
# Starts the SQL Server stand-in for this project's tests and local runs (not a real SQL Server):
# PostgreSQL 15, its login "sa", the stand-in (stubs/SqlServer, TDS on 127.0.0.1), and the
# project's T-SQL files, each database loaded only when it did not exist yet. Idempotent; run as root.
#   XEMGIO_SQL_PORT  port of the stand-in (default 1433)
#   PG_PORT          PostgreSQL port (default 5432); another port gets its own cluster "xg<port>"
#   PG_CLUSTER       PostgreSQL cluster name (default main, or xg<PG_PORT>)
#   XEMGIO_RESET=1   drop the databases of the T-SQL files first, so that all are loaded again
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$PWD
PG_VER=15
PG_PORT=${PG_PORT:-5432}
if [ "$PG_PORT" = 5432 ]; then PG_CLUSTER=${PG_CLUSTER:-main}; else PG_CLUSTER=${PG_CLUSTER:-xg$PG_PORT}; fi
SQL_PORT=${XEMGIO_SQL_PORT:-1433}
SA_USER=sa
SA_PASSWORD=Xemgio_2026
PG_CONN="Host=127.0.0.1;Port=$PG_PORT"
LOG=/tmp/xemgio-sqlserver-$SQL_PORT.log
PID=/tmp/xemgio-sqlserver-$SQL_PORT.pid
DLL=$ROOT/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll

psql_pg() { PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -p "$PG_PORT" -d postgres -v ON_ERROR_STOP=1 -tA "$@"; }
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# 1. PostgreSQL
if ! pg_lsclusters -h | awk '{print $1, $2}' | grep -qx "$PG_VER $PG_CLUSTER"; then
    pg_createcluster "$PG_VER" "$PG_CLUSTER" -p "$PG_PORT" >/dev/null
fi
if ! pg_lsclusters -h | awk -v c="$PG_CLUSTER" '$2 == c {print $4}' | grep -qx online; then
    pg_ctlcluster "$PG_VER" "$PG_CLUSTER" start
fi
for _ in $(seq 60); do pg_isready -q -h 127.0.0.1 -p "$PG_PORT" && break; sleep 0.5; done
pg_isready -q -h 127.0.0.1 -p "$PG_PORT" || { echo "PostgreSQL on port $PG_PORT does not answer" >&2; exit 1; }
psql_pg -c "DO \$\$BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$SA_USER') THEN
    CREATE ROLE $SA_USER LOGIN CREATEDB PASSWORD '$SA_PASSWORD'; END IF; END\$\$" >/dev/null

# 2. the stand-in, built once (again only when a source file is newer than the build)
if [ ! -f "$DLL" ] || [ -n "$(find "$ROOT/stubs/SqlServer" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$DLL")" ]; then
    if [ -f "$PID" ] && kill -0 "$(cat "$PID")" 2>/dev/null; then   # an older build of ours is serving: stop it first
        kill "$(cat "$PID")"
        for _ in $(seq 40); do listening "$SQL_PORT" || break; sleep 0.25; done
    fi
    dotnet build -c Release --nologo -v q "$ROOT/stubs/SqlServer" >/tmp/xemgio-sqlserver-build.log 2>&1 \
        || { cat /tmp/xemgio-sqlserver-build.log >&2; exit 1; }
fi

# databases present before anything is loaded (a catalog is loaded only if it was missing)
declare -A MISSING=()
for f in "$ROOT"/sql/*.sql "$ROOT"/stubs/his/*.sql; do
    [ -e "$f" ] || continue
    cat=$(basename "$f"); cat=${cat%%.*}
    lower=${cat,,}
    if [ "${XEMGIO_RESET:-}" = 1 ]; then psql_pg -c "DROP DATABASE IF EXISTS \"$lower\" WITH (FORCE)" >/dev/null; fi
    if [ -z "$(psql_pg -c "SELECT 1 FROM pg_database WHERE datname = '$lower'")" ]; then MISSING[$lower]=1; fi
done

if ! listening "$SQL_PORT"; then
    setsid nohup dotnet "$DLL" --port "$SQL_PORT" --pg "$PG_CONN" >"$LOG" 2>&1 </dev/null &
    echo $! >"$PID"
    for _ in $(seq 120); do listening "$SQL_PORT" && break; sleep 0.25; done
    listening "$SQL_PORT" || { echo "the SQL Server stand-in did not start, see $LOG" >&2; exit 1; }
fi

# 3. the T-SQL files: schema first (sql/), then the sample data (stubs/his/)
for f in "$ROOT"/sql/*.sql "$ROOT"/stubs/his/*.sql; do
    [ -e "$f" ] || continue
    cat=$(basename "$f"); cat=${cat%%.*}
    lower=${cat,,}
    [ -n "${MISSING[$lower]:-}" ] || continue
    if ! dotnet "$DLL" run "$cat" "$f" --user "$SA_USER" --password "$SA_PASSWORD" --pg "$PG_CONN"; then
        psql_pg -c "DROP DATABASE IF EXISTS \"$lower\" WITH (FORCE)" >/dev/null || true   # so that the next run loads it again
        echo "loading $f failed" >&2
        exit 1
    fi
done
echo "SQL Server stand-in on 127.0.0.1:$SQL_PORT (PostgreSQL $PG_VER/$PG_CLUSTER on port $PG_PORT, log $LOG)"
