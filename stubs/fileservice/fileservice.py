#!/usr/bin/env python3
# Stand-in for a site's HTTP file service, the one the maintainer's file exchange window talks to
# through an SSH tunnel. It serves one local folder:
#   GET  <dir>/          XML listing: <FILELIST><ENTRY TYPE="DIR|FILE"><NAME>url-encoded (ISO-8859-1)</NAME>
#                        <DATE>yyyy-MM-dd HH:mm:ss</DATE><SIZE>bytes</SIZE></ENTRY>...</FILELIST>
#   GET  <file>          the file's bytes
#   POST <path>          with Content-Type "directory": makes the directory; otherwise stores the body
#   DELETE <path>        removes the file or the directory with its content
# Usage: fileservice.py ROOT PORT [--bind 127.0.0.x]   (loopback only; prints "ready PORT" when up)

import datetime
import os
import shutil
import sys
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def _decode(segment):
    # Names the client appends are form-encoded in ISO-8859-1; the folder part of the URL is escaped
    # by the client's Uri class in UTF-8.
    raw = urllib.parse.unquote_to_bytes(segment.replace("+", " "))
    try:
        return raw.decode("utf-8")
    except UnicodeDecodeError:
        return raw.decode("latin-1")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    root = None

    def _local(self):
        segments = [_decode(s) for s in urllib.parse.urlsplit(self.path).path.split("/") if s]
        if any(s in (".", "..") or "/" in s or "\0" in s for s in segments):
            return None
        return os.path.join(self.root, *segments)

    def _reply(self, code, body=b"", ctype="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)
        self.close_connection = True

    def _body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        path = self._local()
        if path is None or not os.path.exists(path):
            return self._reply(404, b"not found\n")
        if os.path.isdir(path):
            root = ET.Element("FILELIST")
            for name in sorted(os.listdir(path)):
                full = os.path.join(path, name)
                entry = ET.SubElement(root, "ENTRY", TYPE="DIR" if os.path.isdir(full) else "FILE")
                ET.SubElement(entry, "NAME").text = urllib.parse.quote_plus(name, encoding="latin-1", errors="replace")
                ET.SubElement(entry, "DATE").text = datetime.datetime.fromtimestamp(
                    os.path.getmtime(full)).strftime("%Y-%m-%d %H:%M:%S")
                ET.SubElement(entry, "SIZE").text = str(0 if os.path.isdir(full) else os.path.getsize(full))
            body = b'<?xml version="1.0" encoding="UTF-8"?>\n' + ET.tostring(root, encoding="utf-8")
            return self._reply(200, body, "text/xml; charset=utf-8")
        with open(path, "rb") as f:
            return self._reply(200, f.read(), "application/octet-stream")

    def do_POST(self):
        path = self._local()
        body = self._body()
        if path is None or path == self.root or not os.path.isdir(os.path.dirname(path)):
            return self._reply(404, b"no such folder\n")
        if self.headers.get("Content-Type", "") == "directory":
            if os.path.exists(path):
                return self._reply(409, b"exists\n")
            os.mkdir(path)
            return self._reply(201)
        if os.path.isdir(path):
            return self._reply(409, b"is a folder\n")
        with open(path, "wb") as f:
            f.write(body)
        return self._reply(201)

    def do_DELETE(self):
        path = self._local()
        if path is None or path == self.root or not os.path.exists(path):
            return self._reply(404, b"not found\n")
        if os.path.isdir(path):
            shutil.rmtree(path)
        else:
            os.remove(path)
        return self._reply(200)

    def log_message(self, fmt, *args):
        sys.stderr.write("fileservice: %s\n" % (fmt % args))


def main(argv):
    if len(argv) not in (3, 5) or (len(argv) == 5 and argv[3] != "--bind"):
        sys.exit("usage: fileservice.py ROOT PORT [--bind 127.0.0.x]")
    bind = argv[4] if len(argv) == 5 else "127.0.0.1"
    if not bind.startswith("127."):
        sys.exit("fileservice: binds to a loopback address only")
    Handler.root = os.path.abspath(argv[1])
    server = ThreadingHTTPServer((bind, int(argv[2])), Handler)
    print("ready %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main(sys.argv)
