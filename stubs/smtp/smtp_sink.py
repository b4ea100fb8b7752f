#!/usr/bin/env python3
"""SMTP host stand-in: a mail sink on 127.0.0.1 that keeps every accepted message as one .eml file.

Speaks EHLO/HELO, AUTH LOGIN and AUTH PLAIN, MAIL, RCPT, DATA, RSET, NOOP and QUIT, without TLS.
When a user and password are given, AUTH checks them (a mismatch is 535); with none, any pass.
A client that does not authenticate may send (a loopback relay), but a session whose AUTH was
refused may not (530 at MAIL): .NET's SmtpClient goes on without authentication after a 535, so
a wrong password would otherwise pass unnoticed.
Each message goes to FOLDER/<time>-<n>.eml, headed by X-Envelope-From and X-Envelope-To lines.
Run: python3 smtp_sink.py PORT FOLDER [USER PASSWORD]
"""
import base64
import itertools
import os
import socketserver
import sys
import time

PORT, FOLDER = int(sys.argv[1]), sys.argv[2]
USER, PASSWORD = (sys.argv[3], sys.argv[4]) if len(sys.argv) > 4 else (None, None)
COUNTER = itertools.count(1)


def b64(text):
    try:
        return base64.b64decode(text, validate=True).decode("utf-8")
    except ValueError:
        return None


class Session(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def readline(self):
        line = self.rfile.readline()
        if not line:
            raise ConnectionError
        return line.decode("utf-8", "replace").rstrip("\r\n")

    def handle(self):
        self.user, self.refused, self.sender, self.recipients = None, False, None, []
        self.reply("220 127.0.0.1 ESMTP mail sink")
        try:
            while True:
                line = self.readline()
                verb, _, arg = line.partition(" ")
                handler = getattr(self, "do_" + verb.upper(), None)
                if handler is None:
                    self.reply("502 5.5.2 Command not recognised")
                elif handler(arg.strip()) is False:
                    return
        except ConnectionError:
            pass

    def do_EHLO(self, arg):
        self.sender, self.recipients = None, []
        self.reply("250-127.0.0.1 greets " + arg)
        self.reply("250-8BITMIME")
        self.reply("250 AUTH LOGIN PLAIN")

    def do_HELO(self, arg):
        self.sender, self.recipients = None, []
        self.reply("250 127.0.0.1")

    def do_AUTH(self, arg):
        mechanism, _, initial = arg.partition(" ")
        mechanism = mechanism.upper()
        if self.user is not None:
            return self.reply("503 5.5.1 Already authenticated")
        if mechanism == "PLAIN":
            if not initial:
                self.reply("334 ")
                initial = self.readline()
            parts = (b64(initial) or "").split("\0")
            user, password = (parts[1], parts[2]) if len(parts) == 3 else (None, None)
        elif mechanism == "LOGIN":
            if not initial:
                self.reply("334 VXNlcm5hbWU6")
                initial = self.readline()
            user = b64(initial)
            self.reply("334 UGFzc3dvcmQ6")
            password = b64(self.readline())
        else:
            return self.reply("504 5.5.4 Unrecognised authentication type")
        if user is None or password is None:
            return self.reply("501 5.5.2 Cannot decode the credentials")
        if USER is not None and (user, password) != (USER, PASSWORD):
            self.refused = True
            return self.reply("535 5.7.8 Authentication credentials invalid")
        self.user = user
        self.reply("235 2.7.0 Authentication successful")

    def do_MAIL(self, arg):
        if self.refused and self.user is None:
            return self.reply("530 5.7.0 Authentication required: the credentials given were refused")
        if not arg.upper().startswith("FROM:"):
            return self.reply("501 5.5.4 Syntax: MAIL FROM:<address>")
        self.sender, self.recipients = address(arg[5:]), []
        self.reply("250 2.1.0 OK")

    def do_RCPT(self, arg):
        if self.sender is None:
            return self.reply("503 5.5.1 MAIL first")
        if not arg.upper().startswith("TO:"):
            return self.reply("501 5.5.4 Syntax: RCPT TO:<address>")
        self.recipients.append(address(arg[3:]))
        self.reply("250 2.1.5 OK")

    def do_DATA(self, arg):
        if not self.recipients:
            return self.reply("503 5.5.1 RCPT first")
        self.reply("354 End data with <CR><LF>.<CR><LF>")
        lines = []
        while True:
            line = self.rfile.readline()
            if not line:
                raise ConnectionError
            if line in (b".\r\n", b".\n"):
                break
            lines.append(line[1:] if line.startswith(b".") else line)
        head = "X-Envelope-From: <%s>\r\nX-Envelope-To: %s\r\n" % (
            self.sender, ", ".join("<%s>" % r for r in self.recipients))
        name = os.path.join(FOLDER, "%d-%d.eml" % (time.time_ns(), next(COUNTER)))
        with open(name + ".tmp", "wb") as file:
            file.write(head.encode() + b"".join(lines))
        os.replace(name + ".tmp", name)
        self.sender, self.recipients = None, []
        self.reply("250 2.0.0 OK: queued as " + os.path.basename(name))

    def do_RSET(self, arg):
        self.sender, self.recipients = None, []
        self.reply("250 2.0.0 OK")

    def do_NOOP(self, arg):
        self.reply("250 2.0.0 OK")

    def do_QUIT(self, arg):
        self.reply("221 2.0.0 Bye")
        return False


def address(text):
    """The address inside <...> of a MAIL FROM/RCPT TO argument, without its parameters."""
    text = text.strip()
    return text[1:text.index(">")] if text.startswith("<") and ">" in text else text.split(" ")[0]


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    Server(("127.0.0.1", PORT), Session).serve_forever()
