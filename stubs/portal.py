#!/usr/bin/env python3
"""Portal stand-in: a plain loopback replacement for the two Portal calls the agent makes.

It is no licence server: POST /api/agent/license always refuses ("no_subscription" for a key of
the right form, "invalid_key" otherwise). It holds no Portal signing key, so it can sign no update
manifest: GET /api/agent/update answers {"ok": false}.
Usage: portal.py [PORT]  (default 18380, bound to 127.0.0.1)
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KEY = re.compile(r"l82a_.{32}")


class Portal(BaseHTTPRequestHandler):
    def answer(self, body):
        data = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        if self.path != "/api/agent/license":
            return self.send_error(404)
        try:
            key = json.loads(self.body()).get("key") or ""
        except (ValueError, AttributeError):
            return self.send_error(400)
        self.answer({"ok": False, "error": "no_subscription" if KEY.fullmatch(key) else "invalid_key"})

    def do_GET(self):
        if self.path.split("?")[0] != "/api/agent/update":
            return self.send_error(404)
        self.answer({"ok": False})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 18380), Portal).serve_forever()
