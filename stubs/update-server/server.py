#!/usr/bin/env python3
"""STAND-IN of the update server that TalroNo's admin panel publishes to (ServerPublisher).

Not the real server (that host, 203.0.113.10, is not reachable here): a small working HTTP server
for this machine, written from ServerPublisher's calls. It checks the administrator's key (the
X-Admin-Key header must equal the text of --key-file), stores published files under DATA/files and
the updater under DATA/updater, moves what a publication overwrites or removes into
DATA/backups/<publication>/, and answers status, the published list and "recover" from what it
stores. Python 3 standard library only.

Start:   python3 stubs/update-server/server.py --data DIR --key-file KEYFILE [--port 8765] [--quiet]
Point TalroNo at it:   export TALRONO_UPDATE_SERVER=http://127.0.0.1:8765/

Requests (all need the key):
  GET    /published                       {path: {size, sha256[, recovered]}}
  PUT    /files/PATH?publication=ID&mode=publish|dry-run&sha256=HEX   body = file bytes
  DELETE /files/PATH?publication=ID&mode=...
  PUT    /updater/NAME?publication=ID&mode=...&sha256=HEX
  POST   /publications/ID?mode=...        summary of that publication
  POST   /command/status | /command/recover

The status lists "updater: NAME SHA256" for the updater it serves (ServerPublisher checks that to
tell whether players get a new updater). A server that mirrors would add "mirror error: ..." lines;
this stand-in has no mirror.
"""
import argparse
import hashlib
import hmac
import json
import os
import re
import shutil
import sys
import tempfile
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

AREAS = ("files", "updater")
lock = threading.Lock()
hashes = {}  # full path -> (size, mtime_ns, sha256)


class Refused(Exception):
    def __init__(self, code, text):
        super().__init__(text)
        self.code = code


def safe(relative):
    parts = relative.split("/")
    if (not relative or "\\" in relative or ":" in relative or "\0" in relative
            or any(p in ("", ".", "..") for p in parts)):
        raise Refused(400, "unsafe path: " + relative)
    return os.path.join(*parts)


def publication_id(value):
    if not value or not re.fullmatch(r"[A-Za-z0-9-]{1,64}", value):
        raise Refused(400, "bad publication id")
    return value


def sha256_of(path):
    stat = os.stat(path)
    known = hashes.get(path)
    if known and known[0] == stat.st_size and known[1] == stat.st_mtime_ns:
        return known[2]
    digest = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            digest.update(block)
    hashes[path] = (stat.st_size, stat.st_mtime_ns, digest.hexdigest())
    return digest.hexdigest()


class Store:
    def __init__(self, data):
        self.data = os.path.abspath(data)
        for name in AREAS + ("backups", "publications", "incoming"):
            os.makedirs(os.path.join(self.data, name), exist_ok=True)

    def path(self, *parts):
        return os.path.join(self.data, *parts)

    def load(self, name, default):
        try:
            with open(self.path(name), encoding="utf-8") as f:
                return json.load(f)
        except FileNotFoundError:
            return default

    def save(self, name, value):
        temp = self.path(name + ".tmp")
        with open(temp, "w", encoding="utf-8") as f:
            json.dump(value, f, indent=1, sort_keys=True)
        os.replace(temp, self.path(name))

    def journal(self, publication, mode, kind, relative):
        name = os.path.join("publications", publication + ".json")
        entry = self.load(name, {"mode": mode, "stored": [], "deleted": [], "updater": [], "checked": []})
        entry["checked" if mode == "dry-run" else kind].append(relative)
        self.save(name, entry)

    def backup(self, publication, area, relative):
        """Moves the current copy aside once per publication; the first copy is the one before it."""
        current = self.path(area, safe(relative))
        kept = self.path("backups", publication, area, safe(relative))
        if os.path.isfile(current) and not os.path.exists(kept):
            os.makedirs(os.path.dirname(kept), exist_ok=True)
            os.replace(current, kept)

    def forget_recovered(self, relative):
        state = self.load("state.json", {"recovered": {}})
        if state["recovered"].pop(relative, None) is not None:
            self.save("state.json", state)

    def published(self):
        recovered = self.load("state.json", {"recovered": {}})["recovered"]
        listing = {}
        top = self.path("files")
        for folder, _, names in os.walk(top):
            for name in names:
                full = os.path.join(folder, name)
                relative = os.path.relpath(full, top).replace(os.sep, "/")
                entry = {"size": os.path.getsize(full), "sha256": sha256_of(full)}
                if relative in recovered:
                    entry["recovered"] = recovered[relative]
                listing[relative] = entry
        return listing

    def receive(self, stream, length, expected):
        """Reads the body into incoming/, checking its SHA-256 against the client's."""
        digest = hashlib.sha256()
        handle, temp = tempfile.mkstemp(dir=self.path("incoming"))
        with os.fdopen(handle, "wb") as f:
            left = length
            while left > 0:
                block = stream.read(min(left, 1 << 20))
                if not block:
                    break
                left -= len(block)
                digest.update(block)
                f.write(block)
        if left > 0 or digest.hexdigest() != (expected or "").lower():
            os.remove(temp)
            raise Refused(409, "sha256 mismatch: the file changed or arrived incomplete")
        return temp

    def put(self, area, relative, publication, mode, temp):
        safe(relative)
        if mode == "dry-run":
            os.remove(temp)
            with lock:
                self.journal(publication, mode, "stored", relative)
            return "checked " + relative
        with lock:
            self.backup(publication, area, relative)
            target = self.path(area, safe(relative))
            os.makedirs(os.path.dirname(target), exist_ok=True)
            os.replace(temp, target)
            if area == "files":
                self.forget_recovered(relative)
            self.journal(publication, mode, "stored" if area == "files" else "updater", relative)
        return "stored " + relative

    def delete(self, relative, publication, mode):
        if not os.path.isfile(self.path("files", safe(relative))):
            raise Refused(404, "not published: " + relative)
        if mode == "dry-run":
            with lock:
                self.journal(publication, mode, "deleted", relative)
            return "checked removal of " + relative
        with lock:
            self.backup(publication, "files", relative)
            self.forget_recovered(relative)
            self.journal(publication, mode, "deleted", relative)
        return "removed " + relative + " (kept in backup " + publication + ")"

    def summary(self, publication, mode):
        entry = self.load(os.path.join("publications", publication + ".json"), None)
        if entry is None:
            entry = {"mode": mode, "stored": [], "deleted": [], "updater": [], "checked": []}
            self.save(os.path.join("publications", publication + ".json"), entry)
        if entry["mode"] == "dry-run":
            return "dry-run %s: %d checked, nothing stored" % (publication, len(entry["checked"]))
        kept = os.path.isdir(self.path("backups", publication))
        return "publication %s: %d stored, %d removed%s%s" % (
            publication, len(entry["stored"]), len(entry["deleted"]),
            ", updater " + ", ".join(entry["updater"]) if entry["updater"] else "",
            ", backup kept" if kept else "")

    def status(self, address):
        listing = self.published()
        lines = ["TalroNo update server stand-in at " + address,
                 "published files: %d (%d bytes)" % (len(listing), sum(e["size"] for e in listing.values()))]
        top = self.path("updater")
        for name in sorted(os.listdir(top)):
            lines.append("updater: %s %s" % (name, sha256_of(os.path.join(top, name))))
        backups = self.pending_backups()
        lines.append("backups to recover: %d%s" % (len(backups), " (latest " + backups[-1] + ")" if backups else ""))
        return "\n".join(lines) + "\n"

    def pending_backups(self):
        top = self.path("backups")
        return sorted(n for n in os.listdir(top)
                      if os.path.isdir(os.path.join(top, n)) and not os.path.exists(os.path.join(top, n + ".restored")))

    def recover(self):
        """Puts the latest unrestored backup back: the files that publication overwrote or removed."""
        with lock:
            backups = self.pending_backups()
            if not backups:
                raise Refused(404, "no backup left to recover")
            publication = backups[-1]
            state = self.load("state.json", {"recovered": {}})
            restored = 0
            for area in AREAS:
                top = self.path("backups", publication, area)
                for folder, _, names in os.walk(top):
                    for name in names:
                        kept = os.path.join(folder, name)
                        relative = os.path.relpath(kept, top).replace(os.sep, "/")
                        target = self.path(area, safe(relative))
                        os.makedirs(os.path.dirname(target), exist_ok=True)
                        shutil.copy2(kept, target)
                        if area == "files":
                            state["recovered"][relative] = publication
                        restored += 1
            self.save("state.json", state)
            open(self.path("backups", publication + ".restored"), "w").close()
        return "recovered %d files from the backup of publication %s\n" % (restored, publication)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, text, kind="text/plain; charset=utf-8"):
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def serve(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        route = [urllib.parse.unquote(p) for p in url.path.strip("/").split("/")]
        store = self.server.store
        try:
            if not hmac.compare_digest(self.headers.get("X-Admin-Key", "").encode(), self.server.key.encode()):
                raise Refused(401, "administrator key refused")
            head, rest = route[0], "/".join(route[1:])
            mode = query.get("mode", "")
            if head in ("files", "updater", "publications") and mode not in ("publish", "dry-run"):
                raise Refused(400, "mode must be publish or dry-run")
            if method == "GET" and route == ["published"]:
                return self.answer(200, json.dumps(store.published()), "application/json")
            if method == "PUT" and head in AREAS and rest:
                if head == "updater" and "/" in rest:
                    raise Refused(400, "updater name only")
                publication = publication_id(query.get("publication"))
                temp = store.receive(self.rfile, length, query.get("sha256"))
                length = 0
                return self.answer(200, store.put(head, rest, publication, mode, temp) + "\n")
            if method == "DELETE" and head == "files" and rest:
                return self.answer(200, store.delete(rest, publication_id(query.get("publication")), mode) + "\n")
            if method == "POST" and head == "publications" and len(route) == 2:
                return self.answer(200, store.summary(publication_id(route[1]), mode) + "\n")
            if method == "POST" and route == ["command", "status"]:
                return self.answer(200, store.status("%s:%d" % self.server.server_address[:2]))
            if method == "POST" and route == ["command", "recover"]:
                return self.answer(200, store.recover())
            raise Refused(404, "no such request: %s %s" % (method, url.path))
        except Refused as refused:
            if length:
                self.rfile.read(length)
            self.answer(refused.code, str(refused) + "\n")

    def log_message(self, *args):
        if not self.server.quiet:
            super().log_message(*args)

    def do_GET(self):
        self.serve("GET")

    def do_PUT(self):
        self.serve("PUT")

    def do_DELETE(self):
        self.serve("DELETE")

    def do_POST(self):
        self.serve("POST")


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--data", required=True, help="folder the server stores everything in")
    parser.add_argument("--key-file", required=True, help="the administrator's key file")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--quiet", action="store_true", help="no start line, no request log")
    options = parser.parse_args()
    with open(options.key_file, encoding="utf-8") as f:
        key = f.read().strip()
    if len(key) < 16:
        sys.exit("the key file holds no usable key")
    server = ThreadingHTTPServer((options.host, options.port), Handler)
    server.store, server.key, server.quiet = Store(options.data), key, options.quiet
    if not options.quiet:
        print("update server stand-in listening on http://%s:%d/" % server.server_address[:2], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
