#!/usr/bin/env python3
"""Stand-in for the release CDN, for runs and tests on this machine (the real CDN can't be reached).

Serves FOLDER over HTTP on 127.0.0.1:PORT: a file's bytes for GET, 404 for a missing file, and for
"Range: bytes=N-" a 206 with "Content-Range: bytes N-LAST/SIZE" and the bytes from N.
Usage: python3 stubs/cdn.py FOLDER PORT
"""
import http.server
import os
import re
import sys
from functools import partial


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        path = self.translate_path(self.path)
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        match = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        start = int(match.group(1)) if match else 0
        self.send_response(206 if match else 200)
        if match:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        self.wfile.write(data[start:])


if __name__ == "__main__":
    folder, port = sys.argv[1], int(sys.argv[2])
    http.server.ThreadingHTTPServer(("127.0.0.1", port), partial(Handler, directory=folder)).serve_forever()
