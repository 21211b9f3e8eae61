#!/usr/bin/env python3
"""Stand-in for the update server http://www.mediaserver.example/Updater3/ (and RDDNSUpdater3/).

Serves one folder on 127.0.0.1. The monitor reaches it through the http_proxy variable, so
requests come in proxy form (an absolute URI); the path's first part (Updater3 or RDDNSUpdater3)
is dropped and the rest is looked up in the folder. Last-Modified comes from the file's time,
and If-Modified-Since is answered with 304 Not Modified.

Usage: updateserver.py FOLDER PORT
"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        parts = urllib.parse.urlsplit(path).path.split("/", 2)
        return super().translate_path("/" + (parts[2] if len(parts) > 2 else ""))


if __name__ == "__main__":
    handler = functools.partial(Handler, directory=sys.argv[1])
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), handler).serve_forever()
