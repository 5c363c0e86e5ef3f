#!/usr/bin/env python3
"""STAND-IN of the release host TalroNo reads the published client release from.

Not the real hosts (release feed, GitHub API, asset downloads: unreachable here): an HTTPS proxy
on 127.0.0.1, written from GitHubReleaseClient's calls. It answers every CONNECT itself with TLS,
never forwards, and serves a release folder made by make_release.py:
  https://release-feed.example/updttr/release.json[?t=...]   release.json
  https://api.github.com/repos/OWNER/NAME/releases/tags/TAG  release.json, for its own tag
  an asset's browser_download_url                            assets/NAME ("Range: bytes=a-b": 206)
and 404 to anything else. Python 3 standard library only.

Start: python3 server.py --release DIR --cert cert.pem --key key.pem [--port 18443]
Use:   https_proxy=http://127.0.0.1:18443 mono TalroNo.exe --probe FOLDER COUNT
"""
import argparse
import json
import os
import re
import ssl
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FEED = urllib.parse.urlsplit("https://release-feed.example/updttr/release.json")
API_TAG = re.compile(r"/repos/[^/]+/[^/]+/releases/tags/([^/]+)")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def do_CONNECT(self):
        # The tunnel ends here: TLS with the stand-in's certificate, then requests inside it.
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as error:
            self.log_message("no TLS with %s: %s", self.path, error)
            self.close_connection = True
            return
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def finish(self):
        super().finish()
        self.connection.close()  # the TLS socket replaced the one the server would close

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        host = url.hostname or (self.headers.get("Host") or "").split(":")[0].lower()
        folder = self.server.release
        with open(os.path.join(folder, "release.json"), "rb") as f:
            body = f.read()
        release = json.loads(body)
        tag = API_TAG.fullmatch(url.path)
        if (host, url.path) == (FEED.hostname, FEED.path) or (
                host == "api.github.com" and tag
                and urllib.parse.unquote(tag[1]) == release["tag_name"]):
            return self.send(200, body, "application/json")
        for asset in release["assets"]:
            source = urllib.parse.urlsplit(asset["browser_download_url"])
            if (source.hostname, source.path) == (host, url.path):
                return self.send_asset(os.path.join(folder, "assets", os.path.basename(asset["name"])))
        self.send(404, b"not found\n")

    def send(self, code, body, kind="text/plain", headers=()):
        self.start(code, kind, len(body), headers)
        self.wfile.write(body)

    def start(self, code, kind, length, headers=()):
        self.send_response(code)
        for name, value in (("Content-Type", kind), ("Content-Length", length)) + tuple(headers):
            self.send_header(name, str(value))
        self.end_headers()

    def send_asset(self, path):
        size = os.path.getsize(path)
        start, end = 0, size - 1
        ranged = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if ranged:
            start = int(ranged[1])
            end = min(int(ranged[2]), size - 1) if ranged[2] else size - 1
            if start > end:
                return self.send(416, b"", headers=[("Content-Range", "bytes */%d" % size)])
        self.start(206 if ranged else 200, "application/octet-stream", end - start + 1,
                   [("Content-Range", "bytes %d-%d/%d" % (start, end, size))] if ranged else [])
        with open(path, "rb") as f:  # streamed, so a large bundle is never held in memory
            f.seek(start)
            left = end - start + 1
            while left > 0 and (block := f.read(min(left, 1 << 20))):
                self.wfile.write(block)
                left -= len(block)


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--release", required=True, help="folder with release.json and assets/")
    parser.add_argument("--cert", required=True, help="PEM certificate for the hosts")
    parser.add_argument("--key", required=True, help="its PEM private key")
    parser.add_argument("--port", type=int, default=18443)
    options = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(options.cert, options.key)
    server.release = os.path.abspath(options.release)
    server.serve_forever()


if __name__ == "__main__":
    main()
