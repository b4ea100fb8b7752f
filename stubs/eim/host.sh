# EIM identity-lifecycle stand-in (eim_server.py) for the termination job's EIM removal: started on
# 127.0.0.1:$WSM_EIM_PORT (default 55504) unless answering; tokens and access calls go to WSM_EIM_RECORD.
EIM_PORT="${WSM_EIM_PORT:-55504}"
export WSM_EIM_CLIENT_ID="${WSM_EIM_CLIENT_ID:-wsm-portal}" WSM_EIM_CLIENT_SECRET="${WSM_EIM_CLIENT_SECRET:-eim-standin-secret}"
export WSM_EIM_RECORD="/tmp/wsm-eim-$EIM_PORT.jsonl"
export WSM_EIM_TOKEN_URL="http://127.0.0.1:$EIM_PORT/oauth2/v1/tokens/bearer" WSM_EIM_ACCESS_URL="http://127.0.0.1:$EIM_PORT/ils/v1/access"
if ! (exec 3<>/dev/tcp/127.0.0.1/$EIM_PORT) 2>/dev/null; then
  nohup python3 "$ROOT/stubs/eim/eim_server.py" "$EIM_PORT" "$WSM_EIM_CLIENT_ID" "$WSM_EIM_CLIENT_SECRET" "$WSM_EIM_RECORD" >"$RUN/eim.log" 2>&1 &
fi
for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/$EIM_PORT) 2>/dev/null && break; sleep 0.2; done
