#!/usr/bin/env python3
"""Stand-in for the three sites the launcher reaches, served over HTTPS on 127.0.0.1:443:
- the official lobby (prod-live-front.playbattlegrounds.com), a game's server: static files from
  the lobby folder that stubs/run lays out;
- the update API (bririlia.ru): the manifest and the file it names, from stubs/update;
- the statistics API (bririlia.ru): each report is appended, one a line, to the statistics log.
Usage: server.py CERT KEY LOBBY_DIR UPDATE_DIR STATS_LOG
"""
import http.server, os, ssl, sys, urllib.parse

CERT, KEY, LOBBY, UPDATE, STATS = sys.argv[1:6]
LOBBY_HOST = "prod-live-front.playbattlegrounds.com"
UPDATE_HOST = "bririlia.ru"


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", kind="text/plain; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer_file(self, path, kind):
        if not os.path.isfile(path):
            return self.answer(404, b"not found")
        with open(path, "rb") as handle:
            self.answer(200, handle.read(), kind)

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    return body
                body += chunk
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        url = urllib.parse.urlsplit(self.path)
        if host == LOBBY_HOST:
            relative = url.path.lstrip("/") or "index.html"
            kind = "application/javascript" if relative.endswith(".js") else "text/html; charset=utf-8"
            return self.answer_file(os.path.join(LOBBY, os.path.normpath(relative).lstrip("./")), kind)
        if host == UPDATE_HOST and url.path == "/other/kasbuster/api/update.php":
            return self.answer_file(os.path.join(UPDATE, "manifest.json"), "application/json")
        if host == UPDATE_HOST and url.path == "/other/kasbuster/update-download.php":
            name = os.path.basename(urllib.parse.parse_qs(url.query).get("file", [""])[0])
            return self.answer_file(os.path.join(UPDATE, name), "application/octet-stream")
        self.answer(404, b"not found")

    def do_POST(self):
        host = self.headers.get("Host", "").split(":")[0]
        body = self.read_body()
        if host != UPDATE_HOST or urllib.parse.urlsplit(self.path).path != "/other/kasbuster/api/stats.php":
            return self.answer(404, b"not found")
        with open(STATS, "ab") as log:
            log.write(body.replace(b"\n", b" ") + b"\n")
        self.answer(200, b'{"ok":true}', "application/json")


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
