#!/usr/bin/env bash
# Starts what the program and the tests need on this machine, all on 127.0.0.1, with their data
# under .run/ at the repository root (PostgreSQL's under /tmp, where its user can reach it): PostgreSQL (with PostGIS), and with "all" also moto (the
# served AWS SDK clients' endpoint) and the licence stand-in. Prints the settings as exports.
# Usage: source stubs/services.sh [pg|all]
set -e
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"
PG_PORT="${WSM_PG_PORT:-55432}"
MOTO_PORT="${WSM_MOTO_PORT:-55500}"
LICENCE_PORT="${WSM_LICENCE_PORT:-55501}"
PG_BIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
mkdir -p "$RUN"

if ! "$PG_BIN/pg_isready" -q -h 127.0.0.1 -p "$PG_PORT"; then
  PGDATA_DIR="/tmp/wsm-pgdata-$PG_PORT"
  if [ ! -f "$PGDATA_DIR/PG_VERSION" ]; then
    mkdir -p "$PGDATA_DIR" && chown postgres "$PGDATA_DIR" && chmod 700 "$PGDATA_DIR"
    runuser -u postgres -- "$PG_BIN/initdb" -D "$PGDATA_DIR" -U postgres -A trust >/dev/null
  fi
  runuser -u postgres -- "$PG_BIN/pg_ctl" -D "$PGDATA_DIR" -l "$PGDATA_DIR.log" -w \
    -o "-p $PG_PORT -k /tmp -c listen_addresses=127.0.0.1 -c max_connections=1000" start >/dev/null
fi
export DatabaseProvider=PostgreSql
# The SDK's EC2 instance metadata calls go to moto on this machine, never to the link-local address;
# the AWS clients get placeholder credentials and a region.
export AWS_EC2_METADATA_SERVICE_ENDPOINT="http://127.0.0.1:$MOTO_PORT"
export AWS_ACCESS_KEY_ID=placeholder AWS_SECRET_ACCESS_KEY=placeholder AWS_REGION=eu-west-2
export WSM_TEST_PG="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=wsm_test"
export DatabaseSettings__ConnectionString="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=wsm"

# The other hosts' replacements (mail, directory, Graph, EIM): each stubs/*/host.sh starts its host
# when it isn't answering and exports the settings that point the program at it.
for HOST_SH in "$ROOT"/stubs/*/host.sh; do [ -f "$HOST_SH" ] && source "$HOST_SH"; done

if [ "${1:-pg}" = "all" ]; then
  if ! (exec 3<>/dev/tcp/127.0.0.1/$MOTO_PORT) 2>/dev/null; then
    nohup python3 -m moto.server -H 127.0.0.1 -p "$MOTO_PORT" >"$RUN/moto.log" 2>&1 &
  fi
  if ! (exec 3<>/dev/tcp/127.0.0.1/$LICENCE_PORT) 2>/dev/null; then
    nohup python3 "$ROOT/stubs/licence/licence_server.py" "$LICENCE_PORT" >"$RUN/licence.log" 2>&1 &
  fi
  for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/$MOTO_PORT) 2>/dev/null && break; sleep 0.2; done
  export AWS_ENDPOINT_URL="http://127.0.0.1:$MOTO_PORT"
  export AWS_STANDIN_STATE="${AWS_STANDIN_STATE:-$ROOT/stubs/Aws/aws-state.example.json}"
  # The chat bot's Bedrock agent: the one the example state holds.
  export Bedrock__AgentId="${Bedrock__AgentId:-AGENT00001}" Bedrock__AgentAliasId="${Bedrock__AgentAliasId:-ALIAS00001}"
  export AppInfo__LicensingUrl="http://127.0.0.1:$LICENCE_PORT"
fi
set +e
