#!/usr/bin/env python3
# Stand-in for the installer's download server (a static web host). It zips a folder of the
# program's files into payload.zip in the site folder, splits that zip into three numbered chunks,
# lists them with their total size in manifest.json, and serves the site folder on 127.0.0.1.
# Usage: python3 stubs/serve.py FILES_DIR SITE_DIR PORT
import functools, http.server, json, os, shutil, sys

files, site, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
os.makedirs(site, exist_ok=True)
data = open(shutil.make_archive(os.path.join(site, "payload"), "zip", files), "rb").read()
step = -(-len(data) // 3)
chunks = []
for i in range(0, len(data), step):
    chunks.append({"name": "payload.zip.%03d" % (len(chunks) + 1)})
    open(os.path.join(site, chunks[-1]["name"]), "wb").write(data[i:i + step])
with open(os.path.join(site, "manifest.json"), "w") as f:
    json.dump({"totalSize": len(data), "chunks": chunks}, f)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
