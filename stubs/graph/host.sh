# Microsoft Graph / Entra token stand-in (stubs/graph/graph_server.py) on https://127.0.0.1:$WSM_GRAPH_PORT,
# with a self-signed certificate made once in /tmp/wsm-graph-PORT (shared by every checkout that finds the
# server running, like PostgreSQL's data) and trusted through SSL_CERT_DIR.
GRAPH_PORT="${WSM_GRAPH_PORT:-55503}"
GRAPH_DIR="/tmp/wsm-graph-$GRAPH_PORT"
if [ ! -f "$GRAPH_DIR/certs/graph.pem" ]; then
  mkdir -p "$GRAPH_DIR/certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
    -keyout "$GRAPH_DIR/graph.key" -out "$GRAPH_DIR/certs/graph.pem" 2>/dev/null
  openssl rehash "$GRAPH_DIR/certs"
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/$GRAPH_PORT) 2>/dev/null; then
  nohup python3 "$ROOT/stubs/graph/graph_server.py" "$GRAPH_PORT" "$GRAPH_DIR/certs/graph.pem" "$GRAPH_DIR/graph.key" \
    >"$RUN/graph.log" 2>&1 &
fi
for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/$GRAPH_PORT) 2>/dev/null && break; sleep 0.2; done
export SSL_CERT_DIR="/etc/ssl/certs:$GRAPH_DIR/certs"
export Graph__BaseUrl="https://127.0.0.1:$GRAPH_PORT/v1.0" Graph__AuthorityHost="https://127.0.0.1:$GRAPH_PORT"
export WSM_GRAPH_TENANT=7f3c2a10-5b4e-4d8a-9c61-2e0f1a9b3c11 WSM_GRAPH_CLIENT_ID=0b9e4d52-8c3a-4f17-a2d6-5e1c7b8f9a20
export WSM_GRAPH_SECRET=standin-graph-secret
