#!/usr/bin/env python3
"""Stand-in for the outside servers, on https://127.0.0.1:443 with a self-signed certificate.

- Feishu / Lark spreadsheet web app: any host ending in feishu.cn or larksuite.com gets the sheet
  page (sheet.html) on every path, and its small API: GET /api/doc and POST /api/upload. Each
  document, keyed by its URL path, lives in memory: three sheets, cells by address with their
  text. Uploaded bytes are read at a capped rate and stored under a folder named at start.
- Licence server (updates.example): always refuses, HTTP 403 with JSON.
- Update server (updates.example): GET of the manifest path serves latest.json from this folder.

python3 server.py --cert only makes the certificate (if missing) and prints its path.
"""
import json
import os
import subprocess
import ssl
import sys
import tempfile
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, "state")
CERT = os.path.join(STATE, "cert.pem")
KEY = os.path.join(STATE, "key.pem")
MANIFEST_PATH = "/downloads/calrobex-video-transfer/latest.json"
SHEETS = ["Sheet1", "My Sheet", "Sheet3"]
BYTES_PER_SECOND = 1024 * 1024

documents = {}
lock = threading.Lock()
upload_dir = None


def make_cert():
    """Each certificate gets its own subject, so cert-sync swaps a trusted older one cleanly."""
    if os.path.exists(CERT) and os.path.exists(KEY):
        return
    os.makedirs(STATE, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-keyout", KEY, "-out", CERT, "-subj", "/O=stand-in %d/CN=updates.example" % time.time_ns(),
                    "-addext", "subjectAltName=DNS:updates.example,DNS:*.feishu.cn,DNS:*.larksuite.com,IP:127.0.0.1",
                    "-addext", "basicConstraints=critical,CA:TRUE"],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def document(path):
    with lock:
        return documents.setdefault(path, {name: {} for name in SHEETS})


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def host(self):
        return (self.headers.get("Host") or "").split(":")[0].lower()

    def send(self, code, body, content_type="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        host = self.host()
        if host == "updates.example":
            self.drain()
            if method == "GET" and url.path == MANIFEST_PATH:
                with open(os.path.join(HERE, "latest.json"), "rb") as f:
                    return self.send(200, f.read())
            return self.send(403, {"active": False, "status": "refused",
                                   "message": "授权服务器拒绝了此授权：授权码无效或已停用。"})
        if not (host.endswith("feishu.cn") or host.endswith("larksuite.com")):
            self.drain()
            return self.send(404, {"message": "unknown host"})
        if method == "GET" and url.path == "/api/doc":
            return self.send(200, {"sheets": SHEETS, "cells": document(query.get("path", "/"))})
        if method == "POST" and url.path == "/api/upload":
            return self.upload(query)
        if method == "GET":
            with open(os.path.join(HERE, "sheet.html"), "rb") as f:
                return self.send(200, f.read(), "text/html; charset=utf-8")
        self.drain()
        self.send(404, {"message": "not found"})

    def drain(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)

    def upload(self, query):
        """Reads the file at a capped rate, stores it, then puts its name into the target cell."""
        length = int(self.headers.get("Content-Length") or 0)
        name = os.path.basename(query.get("name", ""))
        sheet, cell = query.get("sheet", ""), query.get("cell", "").upper()
        cells = document(query.get("path", "/"))
        if length == 0 or not name or sheet not in cells or not cell:
            self.drain()
            return self.send(400, {"message": "空文件或目标无效，上传被拒绝。"})
        target = os.path.join(upload_dir, "%d-%s" % (time.time_ns(), name))
        with open(target, "wb") as out:
            left = length
            while left > 0:
                chunk = self.rfile.read(min(left, BYTES_PER_SECOND // 10))
                if not chunk:
                    break
                out.write(chunk)
                left -= len(chunk)
                time.sleep(0.1)
        with lock:
            cells[sheet][cell] = name
        print("uploaded %s -> %s!%s (%d bytes) at %s" % (name, sheet, cell, length, target), flush=True)
        self.send(200, {"sheet": sheet, "cell": cell, "text": name})

    def log_message(self, format, *args):
        pass


def main():
    global upload_dir
    make_cert()
    if "--cert" in sys.argv:
        print(CERT)
        return
    upload_dir = tempfile.mkdtemp(prefix="feishu-stand-in-uploads-")
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("stand-in server on https://127.0.0.1:443, uploads stored in " + upload_dir, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
