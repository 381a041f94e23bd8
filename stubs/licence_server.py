#!/usr/bin/env python3
"""Stand-in for the licence server, for running the installer on this machine.

It answers the installer's three calls on 127.0.0.1:
  GET  /health                 200.
  POST /api/licences/activate  always refuses: 403 with {"error": "..."}, whatever the key.
  POST /api/licences/download  zips the folder <downloads>/<fileId>/ and returns it;
                               an unknown id gets 404 with {"error": "..."}.
It checks no key: the licence check is the activation, which this stand-in never grants.

Usage: python3 stubs/licence_server.py PORT [--downloads DIR]
"""
import argparse
import io
import json
import os
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    downloads = ""

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send(status, "application/json", data)

    def send(self, status, content_type, data):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def read_json(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return {}

    def do_GET(self):
        if self.path == "/health":
            self.send(200, "text/plain", b"OK")
        else:
            self.send_json(404, {"error": "Not found."})

    def do_POST(self):
        body = self.read_json()
        if self.path == "/api/licences/activate":
            self.send_json(403, {"error": "This licence key cannot be activated."})
        elif self.path == "/api/licences/download":
            file_id = os.path.basename(str(body.get("fileId") or ""))
            folder = os.path.join(self.downloads, file_id)
            if not file_id or not os.path.isdir(folder):
                self.send_json(404, {"error": "No download was found for that file id."})
                return
            buffer = io.BytesIO()
            with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
                for root, _, files in os.walk(folder):
                    for name in files:
                        path = os.path.join(root, name)
                        archive.write(path, os.path.relpath(path, folder))
            self.send(200, "application/zip", buffer.getvalue())
        else:
            self.send_json(404, {"error": "Not found."})


def main():
    parser = argparse.ArgumentParser(description="Licence server stand-in.")
    parser.add_argument("port", type=int)
    parser.add_argument("--downloads", default=".", help="folder holding one folder per file id")
    args = parser.parse_args()
    Handler.downloads = args.downloads
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
