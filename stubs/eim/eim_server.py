#!/usr/bin/env python3
"""EIM identity-lifecycle stand-in for the desktop termination job (WorkSpaceTerminator.RemoveFromEIMGroup).

POST /oauth2/v1/tokens/bearer: client-credentials form (grant_type, client_id, client_secret); a wrong
grant type gives 400 unsupported_grant_type, a wrong client id or secret 401 invalid_client, else a new
random bearer token that it remembers for an hour.
POST /ils/v1/access: entitlement request (JSON); needs one of the tokens it issued (else 401
invalid_token) and a request naming userLogin and requestEntity.entitlements (else 400). It applies each
add/remove to the user's entitlements it holds and answers 200 with the request's outcome.
Every token issued and every access call (accepted or refused) is appended as a JSON line to RECORD.
Run: python3 eim_server.py PORT CLIENT_ID CLIENT_SECRET RECORD (binds 127.0.0.1).
"""
import json
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT, CLIENT_ID, CLIENT_SECRET, RECORD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
LOCK = threading.Lock()
TOKENS = {}        # token -> (client id, expiry time)
ENTITLEMENTS = {}  # user login -> set of entitlement names


def record(entry):
    entry["at"] = time.strftime("%Y-%m-%dT%H:%M:%S")
    with open(RECORD, "a", encoding="utf-8") as f:
        f.write(json.dumps(entry) + "\n")


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, extra=None):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Cache-Control", "no-store")
        for name, value in (extra or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        path = urlparse(self.path).path.rstrip("/")
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        with LOCK:
            if path == "/oauth2/v1/tokens/bearer":
                self.token(body)
            elif path == "/ils/v1/access":
                self.access(body)
            else:
                self.answer(404, {"error": "not_found"})

    def token(self, body):
        form = {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}
        if form.get("grant_type") != "client_credentials":
            return self.answer(400, {"error": "unsupported_grant_type"})
        if form.get("client_id") != CLIENT_ID or form.get("client_secret") != CLIENT_SECRET:
            record({"event": "token_refused", "client_id": form.get("client_id")})
            return self.answer(401, {"error": "invalid_client", "error_description": "Client authentication failed."},
                               {"WWW-Authenticate": 'Basic realm="eim"'})
        token = secrets.token_urlsafe(32)
        TOKENS[token] = (CLIENT_ID, time.time() + 3600)
        record({"event": "token", "client_id": CLIENT_ID, "token": token})
        self.answer(200, {"access_token": token, "token_type": "Bearer", "expires_in": 3600})

    def access(self, body):
        auth = self.headers.get("Authorization") or ""
        token = auth[7:].strip() if auth[:7].lower() == "bearer " else ""
        issued = TOKENS.get(token)
        try:
            request = json.loads(body)
        except ValueError:
            request = None
        if issued is None or issued[1] < time.time():
            record({"event": "access_refused", "status": 401, "token": token, "request": request})
            return self.answer(401, {"error": "invalid_token"}, {"WWW-Authenticate": 'Bearer error="invalid_token"'})
        entitlements = (request.get("requestEntity") or {}).get("entitlements") if isinstance(request, dict) else None
        if not isinstance(entitlements, list) or not request.get("userLogin") or \
                any(e.get("operation") not in ("add", "remove") or not e.get("entitlementName") for e in entitlements):
            record({"event": "access_refused", "status": 400, "token": token, "request": request})
            return self.answer(400, {"error": "invalid_request"})
        held = ENTITLEMENTS.setdefault(request["userLogin"], set())
        outcome = []
        for e in entitlements:
            name = e["entitlementName"]
            had = name in held
            (held.add if e["operation"] == "add" else held.discard)(name)
            outcome.append({"entitlementName": name, "operation": e["operation"], "status": "COMPLETED", "wasHeld": had})
        record({"event": "access", "status": 200, "client_id": issued[0], "token": token, "request": request})
        self.answer(200, {"requestId": request.get("requestId"), "userLogin": request["userLogin"], "entitlements": outcome})

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
