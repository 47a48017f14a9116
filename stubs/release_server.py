#!/usr/bin/env python3
"""Stand-in for the company's update service, which cannot be had here.

Usage: release_server.py PORT VERSION INSTALLER
Listens on 127.0.0.1:PORT (0 picks a free port) and serves /release.json, the release record of
VERSION with the size and SHA-256 of the file INSTALLER and its relative url, and the file itself
under its own name. Prints the record's address once it listens."""
import hashlib, http.server, json, os, sys
from urllib.parse import quote

port, version, installer = int(sys.argv[1]), sys.argv[2], sys.argv[3]
name = os.path.basename(installer)
with open(installer, "rb") as f:
    data = f.read()
record = json.dumps({"version": version, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(), "url": quote(name)}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = {"/release.json": record, "/" + quote(name): data}.get(self.path)
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json" if body is record else "application/octet-stream")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
print("http://127.0.0.1:%d/release.json" % server.server_address[1], flush=True)
server.serve_forever()
