#!/usr/bin/env python3
"""Licence server stand-in: the vendor's licensing and information server, which always refuses a licence.

Licence calls: getlicense gives 0 licences purchased, GetLicenseValid gives "false", SetUsage2 is
acknowledged. It never grants a licence, whatever it is asked.
Information calls, answered from vendor-data.json beside this file:
  GET  /api/iplookup/?ip=A                  where A is (the first ipRanges network holding it), else 404
  GET  /api/information/clientversion?os=P  the latest client version for platform P, else 404
  GET  /api/license/getversion              the latest portal version
  GET  /api/license/GetChargeData           the WorkSpaces charges
  POST /api/diagnostic/CustomerDiagnostic   takes a JSON diagnostic (400 if it is not one)
Every other path is 404. Each call (method, path, query, body) is appended as a JSON line to
/tmp/wsm-licence-PORT.jsonl.
Run: python3 licence_server.py PORT (binds 127.0.0.1).
"""
import ipaddress
import json
import os
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT = int(sys.argv[1])
RECORD = f"/tmp/wsm-licence-{PORT}.jsonl"
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "vendor-data.json"), encoding="utf-8") as f:
    DATA = json.load(f)
LOCK = threading.Lock()


def lookup(ip):
    try:
        address = ipaddress.ip_address(ip)
    except ValueError:
        return None
    for entry in DATA["ipRanges"]:
        if address in ipaddress.ip_network(entry["network"]):
            return {k: v for k, v in entry.items() if k != "network"}
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        path = url.path.rstrip("/").lower()
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.read_body().decode("utf-8", "replace")
        with LOCK, open(RECORD, "a", encoding="utf-8") as f:
            f.write(json.dumps({"at": time.strftime("%Y-%m-%dT%H:%M:%S"), "method": self.command,
                                "path": url.path, "query": query, "body": body}) + "\n")
        answers = {
            "/api/license/getlicense": lambda: 0,
            "/api/license/getlicensevalid": lambda: "false",
            "/api/license/setusage2": lambda: "",
            "/api/iplookup": lambda: lookup(query.get("ip", "")),
            "/api/information/clientversion": lambda: next(({"version": v} for p, v in DATA["clientVersions"].items()
                                                            if p.lower() == query.get("os", "").lower()), None),
            "/api/license/getversion": lambda: {"version": DATA["portalVersion"]},
            "/api/license/getchargedata": lambda: DATA["charges"],
        }
        if path == "/api/diagnostic/customerdiagnostic" and self.command == "POST":
            try:
                answer = {} if isinstance(json.loads(body), dict) else None
            except ValueError:
                answer = None
            if answer is None:
                self.send_error(400)
                return
        else:
            answer = answers[path]() if path in answers else None
        if answer is None:
            self.send_error(404)
            return
        data = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_POST = do_GET

    def read_body(self):
        """The request body, sent with a Content-Length or in chunks (as .NET's PostAsJsonAsync sends it)."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        while self.rfile.readline().strip():
            pass
        return body

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
