#!/usr/bin/env python3
"""Licence server stand-in: answers the licence calls the program makes, and always refuses.

getlicense gives 0 licences purchased, GetLicenseValid gives "false", SetUsage2 is
acknowledged; every other path is 404. It never grants a licence, whatever it is asked.
Run: python3 licence_server.py PORT (binds 127.0.0.1).
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urlparse(self.path).path.rstrip("/").lower()
        answers = {
            "/api/license/getlicense": 0,
            "/api/license/getlicensevalid": "false",
            "/api/license/setusage2": "",
        }
        if path not in answers:
            self.send_error(404)
            return
        body = json.dumps(answers[path]).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_POST = do_GET

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
