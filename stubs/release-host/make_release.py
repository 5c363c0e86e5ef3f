#!/usr/bin/env python3
"""STAND-IN publisher: makes a release folder for server.py from a client folder.

Not the real publication (the admin panel's, through the GitHub API): the schema 2 layout
SyncService writes, in OUT/assets/ one ZIP bundle pack-<id>-0000.zip (a deflated entry
files/N.bin per non-empty file) and manifest-<version>.json, and OUT/release.json.

Usage: make_release.py CLIENT OUT [--bundle-from DIR]
--bundle-from takes the bundle's bytes from DIR (same paths) while the manifest describes CLIENT:
a release whose bundle was changed after its manifest was written.
"""
import argparse
import hashlib
import json
import os
import shutil
import time
import zipfile

# EmbeddedUpdateSource.Repository and UpdaterConfig.ReleaseTag; assets are downloaded from the
# address GitHubReleaseClient.AssetUrl builds.
REPOSITORY, TAG = "selfhosted/dramevex", "client-latest"
DOWNLOAD = "https://github.com/%s/releases/download/%s/" % (REPOSITORY, TAG)


def sha256_of(path):
    digest = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("client", help="the client folder to publish")
    parser.add_argument("out", help="the release folder to write")
    parser.add_argument("--bundle-from", help="folder the bundle's bytes are taken from")
    options = parser.parse_args()
    now = time.time()
    version = time.strftime("%Y%m%d-%H%M%S", time.gmtime(now)) + "-%03d" % (now * 1000 % 1000)
    release_id = int(now)
    assets = os.path.join(options.out, "assets")
    shutil.rmtree(assets, ignore_errors=True)
    os.makedirs(assets)

    paths = sorted(os.path.relpath(os.path.join(folder, name), options.client).replace(os.sep, "/")
                   for folder, _, names in os.walk(options.client) for name in names)
    bundle = "pack-%012x-0000.zip" % int(now * 1000)  # a fresh name per release
    files = []
    with zipfile.ZipFile(os.path.join(assets, bundle), "w", zipfile.ZIP_DEFLATED) as archive:
        for path in paths:
            full = os.path.join(options.client, path)
            record = {"Path": path, "Size": os.path.getsize(full), "Sha256": sha256_of(full), "Chunks": []}
            if record["Size"]:  # an empty file has no chunk, as in SyncService
                entry = "files/%d.bin" % len(archive.infolist())
                archive.write(os.path.join(options.bundle_from or options.client, path), entry)
                record["Chunks"].append({"Bundle": bundle, "Entry": entry, "Size": record["Size"]})
            files.append(record)

    manifest = "manifest-%s.json" % version
    with open(os.path.join(assets, manifest), "w", encoding="utf-8") as f:
        json.dump({"SchemaVersion": 2, "Version": version, "Source": REPOSITORY + "/" + TAG,
                   "Files": files}, f, indent=1)
    release = {"id": release_id, "tag_name": TAG, "assets": [
        {"id": release_id * 10 + n, "name": name, "size": os.path.getsize(os.path.join(assets, name)),
         "browser_download_url": DOWNLOAD + name}
        for n, name in enumerate((bundle, manifest), 1)]}
    with open(os.path.join(options.out, "release.json"), "w", encoding="utf-8") as f:
        json.dump(release, f, indent=1)
    print("release %s: %d files, %s" % (version, len(files), ", ".join(a["name"] for a in release["assets"])))


if __name__ == "__main__":
    main()
