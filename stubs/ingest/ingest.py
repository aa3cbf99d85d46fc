#!/usr/bin/env python3
"""Stand-in for the outside HTTP servers the program POSTs to, on 127.0.0.1 only (stdlib, no state on disk):
  - AIS HLS ingest (AisUploader): POST {host}/{radioId}/playlist.m3u8, /{radioId}/{mount}/{segment},
    /{radioId}/{mount}/playlist.m3u8                                       -> 200 {"ok": true}
  - partner Post API (MetaApiClient): JSON POST to MetaApiUrl              -> 200 {"ok": true}
  - support-bundle upload (DiagnosticsSender): application/zip POST to SupportBundleUrl
                                                                           -> 200 {"bundleId": "bundle-N"}
  - LDR Method API heartbeat (LdrPusher): POST {LdrApiUrl}/?key=K&method=Station.HeartbeatEcho
                                                                           -> 200 {"server_up": true, "success": true}
  - LDR now playing (LdrPusher): form POST with stationId, auth_username, auth_password to LdrNowPlayingUrl
                                 -> 200 {"success": true}, or 401 {"success": false} when one of the three is empty
Every POST is stored in memory; a GET of a POSTed path returns the last body stored there, and
GET /_requests lists every POST as JSON (path, contentType, authorization, headers, base64 body); bundle-N is the
N-th entry there (from 0).

    python3 stubs/ingest/ingest.py [port]        (default port 18080)
"""
import base64
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

requests = []
latest = {}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        ctype = self.headers.get("Content-Type", "")
        with lock:
            n = len(requests)
            requests.append({"path": self.path, "contentType": ctype,
                             "authorization": self.headers.get("Authorization", ""), "headers": dict(self.headers),
                             "body": base64.b64encode(body).decode()})
            latest[self.path] = (ctype, body)
        form = {}
        if ctype.startswith("application/x-www-form-urlencoded"):
            form = parse_qs(body.decode("latin-1"), keep_blank_values=True)
        if parse_qs(urlsplit(self.path).query).get("method") == ["Station.HeartbeatEcho"]:
            self.reply(200, "application/json", b'{"server_up": true, "success": true}')
        elif "auth_username" in form or "stationId" in form:
            ok = all(form.get(k, [""])[0] for k in ("stationId", "auth_username", "auth_password"))
            self.reply(200 if ok else 401, "application/json",
                       b'{"success": true}' if ok else b'{"success": false, "message": "Login failed"}')
        elif ctype.startswith("application/zip"):
            self.reply(200, "application/json", json.dumps({"bundleId": f"bundle-{n}"}).encode())
        else:
            self.reply(200, "application/json", b'{"ok": true}')

    def do_GET(self):
        with lock:
            if self.path == "/_requests":
                self.reply(200, "application/json", json.dumps(requests).encode())
            elif self.path in latest:
                self.reply(200, *latest[self.path])
            else:
                self.reply(404, "text/plain", b"not found")

    def reply(self, code, ctype, body):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18080
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
