#!/usr/bin/env python3
"""Microsoft Graph and Entra token stand-in: one HTTPS server for the program's Entra and Intune calls.

Token side: {tenant}/v2.0/.well-known/openid-configuration and {tenant}/oauth2/v2.0/token (client
credentials), checked against the apps in the data file; a wrong secret gets 401 invalid_client.
It issues random bearer tokens and remembers them. Graph side (under /v1.0 and /beta, each call
needs one of those tokens, else 401): users, groups, deviceManagement/managedDevices,
deviceManagement/windowsAutopilotDeviceIdentities and users/{id}/mobileAppIntentAndStates
(list with $filter "prop eq 'text'", $select, $top and @odata.nextLink paging; get one; create),
groups/{id}/members (list, add and remove through $ref) and managedDevices/{id}/retire.
The state is loaded from a JSON file at start (graph-data.json beside this file, see there) and kept
in memory; calls change it. Run: python3 graph_server.py PORT CERT KEY [DATA] (binds 127.0.0.1).
"""
import json
import re
import secrets
import ssl
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlencode, urlsplit, unquote

LOCK = threading.Lock()
TOKENS = {}  # bearer token -> expiry (epoch seconds)
# collection path (after /v1.0 or /beta) -> (state key, @odata.type)
COLLECTIONS = {
    "users": ("users", "#microsoft.graph.user"),
    "groups": ("groups", "#microsoft.graph.group"),
    "deviceManagement/managedDevices": ("managedDevices", "#microsoft.graph.managedDevice"),
    "deviceManagement/windowsAutopilotDeviceIdentities": (
        "windowsAutopilotDeviceIdentities", "#microsoft.graph.windowsAutopilotDeviceIdentity"),
}
APP_STATES = ("mobileAppIntentAndStates", "#microsoft.graph.mobileAppIntentAndState")


class GraphError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


def item_type(item):
    for key, odata_type in list(COLLECTIONS.values()) + [APP_STATES]:
        if any(x is item for x in STATE.get(key, [])):
            return odata_type
    return None


def find(key, item_id):
    item = next((x for x in STATE.get(key, []) if x.get("id") == item_id), None)
    if item is None:
        raise GraphError(404, "Request_ResourceNotFound", f"Resource '{item_id}' does not exist.")
    return item


def directory_object(object_id):
    for key in ("users", "groups"):
        match = next((x for x in STATE.get(key, []) if x.get("id") == object_id), None)
        if match is not None:
            return match
    raise GraphError(404, "Request_ResourceNotFound", f"Resource '{object_id}' does not exist.")


def shape(item, select):
    """The item as Graph sends it: its @odata.type, then the selected (or all) properties."""
    out = {"@odata.type": item_type(item)}
    out.update({k: v for k, v in item.items() if k != "members" and (not select or k in select)})
    return out


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send_json(self, status, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def do_DELETE(self):
        self.handle_any("DELETE")

    def handle_any(self, method):
        url = urlsplit(self.path)
        path = unquote(url.path).strip("/")
        body = self.read_body()
        try:
            with LOCK:
                m = re.fullmatch(r"([^/]+)/(?:v2\.0/\.well-known/openid-configuration|oauth2/v2\.0/token)", path)
                if m:
                    return self.token_side(method, m.group(1), path, body)
                m = re.fullmatch(r"(v1\.0|beta)/(.+)", path)
                if not m:
                    raise GraphError(404, "BadRequest", f"Resource not found for the segment '{path}'.")
                self.check_token()
                status, answer = self.graph(method, m.group(1), m.group(2), parse_qs(url.query), body)
            self.send_json(status, answer)
        except GraphError as e:
            self.send_json(e.status, {"error": {"code": e.code, "message": e.message}})

    def token_side(self, method, tenant, path, body):
        apps = [a for a in STATE.get("apps", []) if a["tenantId"] == tenant]
        if not apps:
            return self.send_json(400, {"error": "invalid_tenant", "error_codes": [90002],
                                        "error_description": f"AADSTS90002: Tenant '{tenant}' not found."})
        base = f"https://{self.headers['Host']}/{tenant}"
        if path.endswith("openid-configuration"):
            return self.send_json(200, {
                "issuer": f"{base}/v2.0",
                "authorization_endpoint": f"{base}/oauth2/v2.0/authorize",
                "token_endpoint": f"{base}/oauth2/v2.0/token",
                "token_endpoint_auth_methods_supported": ["client_secret_post"],
                "tenant_region_scope": None,
            })
        form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
        if method != "POST" or form.get("grant_type") != "client_credentials":
            return self.send_json(400, {"error": "unsupported_grant_type",
                                        "error_description": "AADSTS70003: The grant type is not supported."})
        app = next((a for a in apps if a["clientId"] == form.get("client_id")), None)
        if app is None:
            return self.send_json(400, {"error": "unauthorized_client", "error_codes": [700016],
                                        "error_description": f"AADSTS700016: Application '{form.get('client_id')}' was not found in the directory."})
        if app["secret"] != form.get("client_secret"):
            return self.send_json(401, {"error": "invalid_client", "error_codes": [7000215],
                                        "error_description": "AADSTS7000215: Invalid client secret provided."})
        token = secrets.token_urlsafe(32)
        TOKENS[token] = time.time() + 3599
        self.send_json(200, {"token_type": "Bearer", "expires_in": 3599, "ext_expires_in": 3599, "access_token": token})

    def check_token(self):
        auth = self.headers.get("Authorization", "")
        token = auth[7:] if auth.startswith("Bearer ") else ""
        if not token:
            raise GraphError(401, "InvalidAuthenticationToken", "Access token is empty.")
        if TOKENS.get(token, 0) < time.time():
            raise GraphError(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience.")

    def graph(self, method, version, path, query, body):
        q = {k: v[0] for k, v in query.items()}
        m = re.fullmatch(r"groups/([^/]+)/members(?:/\$ref|/([^/]+)/\$ref)?", path)
        if m:
            group = find("groups", m.group(1))
            members = group.setdefault("members", [])
            if method == "GET" and not path.endswith("$ref"):
                return 200, self.page(version, path, q, [directory_object(i) for i in members])
            if method == "POST" and m.group(2) is None:
                new_id = json.loads(body or b"{}").get("@odata.id", "").rstrip("/").split("/")[-1]
                directory_object(new_id)
                if new_id in members:
                    raise GraphError(400, "Request_BadRequest",
                                     "One or more added object references already exist for the following modified properties: 'members'.")
                members.append(new_id)
                return 204, None
            if method == "DELETE" and m.group(2):
                if m.group(2) not in members:
                    raise GraphError(404, "Request_ResourceNotFound", f"Resource '{m.group(2)}' does not exist.")
                members.remove(m.group(2))
                return 204, None
        m = re.fullmatch(r"deviceManagement/managedDevices/([^/]+)/retire", path)
        if m and method == "POST":
            find("managedDevices", m.group(1))["managementState"] = "retirePending"
            return 204, None
        m = re.fullmatch(r"users/([^/]+)/mobileAppIntentAndStates(?:/([^/]+))?", path)
        if m:
            find("users", m.group(1))
            mine = [x for x in STATE.setdefault(APP_STATES[0], []) if x.get("userId") == m.group(1)]
            return self.collection(method, version, path, APP_STATES[0], mine, m.group(2), q, body, {"userId": m.group(1)})
        for prefix, (key, _) in COLLECTIONS.items():
            m = re.fullmatch(re.escape(prefix) + r"(?:/([^/]+))?", path)
            if m:
                return self.collection(method, version, path, key, STATE.setdefault(key, []), m.group(1), q, body, {})
        raise GraphError(400, "BadRequest", f"Resource not found for the segment '{path}'.")

    def collection(self, method, version, path, key, items, item_id, q, body, extra):
        if method == "GET" and item_id:
            match = next((x for x in items if x.get("id") == item_id), None)
            if match is None:
                raise GraphError(404, "Request_ResourceNotFound", f"Resource '{item_id}' does not exist.")
            return 200, shape(match, q.get("$select", "").split(",") if q.get("$select") else None)
        if method == "GET":
            found = items
            if q.get("$filter"):
                f = re.fullmatch(r"\s*(\w+) eq '((?:[^']|'')*)'\s*", q["$filter"])
                if not f:
                    raise GraphError(400, "BadRequest", f"Invalid filter clause: {q['$filter']}")
                value = f.group(2).replace("''", "'")
                found = [x for x in items if str(x.get(f.group(1), "")).lower() == value.lower()]
            return 200, self.page(version, path, q, found)
        if method == "POST" and not item_id:
            item = dict(json.loads(body or b"{}"), **extra)
            item.pop("@odata.type", None)
            item.setdefault("id", str(uuid.uuid4()))
            STATE.setdefault(key, []).append(item)
            return 201, shape(item, None)
        raise GraphError(405, "Request_BadRequest", f"{method} is not supported on '{path}'.")

    def page(self, version, path, q, found):
        """One page of at most $top (default 100, most 999) items; the rest through @odata.nextLink."""
        top = min(int(q.get("$top", 100)), 999)
        skip = int(q.get("$skiptoken", 0))
        select = q["$select"].split(",") if q.get("$select") else None
        answer = {"value": [shape(x, select) for x in found[skip:skip + top]]}
        if skip + top < len(found):
            rest = {k: v for k, v in q.items() if k != "$skiptoken"}
            answer["@odata.nextLink"] = (f"https://{self.headers['Host']}/{version}/{path}?"
                                         + urlencode(dict(rest, **{"$skiptoken": skip + top})))
        return answer

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))


if __name__ == "__main__":
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    data = Path(sys.argv[4] if len(sys.argv) > 4 else Path(__file__).with_name("graph-data.json"))
    STATE = json.loads(data.read_text())
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
