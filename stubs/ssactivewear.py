#!/usr/bin/env python3
"""Stand-in for the S&S Activewear REST V2 API, for this project's tests and examples only.

Serves /v2/categories/, /v2/styles/ and /v2/products/?style=<brand> <style> from a JSON catalog
({"categories": [...], "styles": [...], "products": [...]}) on 127.0.0.1, to the configured
customer number and API key sent as Basic credentials, with an optional per-second rate limit.

    python3 stubs/ssactivewear.py [--port 8089] [--customer N] [--key K] [--catalog FILE] [--rate N]
"""
import argparse
import base64
import collections
import json
import os
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        credentials = base64.b64encode(("%s:%s" % (ARGS.customer, ARGS.key)).encode()).decode()
        if self.headers.get("Authorization") != "Basic " + credentials:
            return self.reply(401, {"message": "Unauthorized."}, {"WWW-Authenticate": 'Basic realm="S&S API"'})
        if not self.allowed():
            return self.reply(429, {"message": "Too many requests."})
        url = urllib.parse.urlsplit(self.path)
        if url.path in ("/v2/categories/", "/v2/styles/"):
            return self.reply(200, CATALOG[url.path.split("/")[2]])
        if url.path != "/v2/products/":
            return self.reply(404, {"message": "Not found."})
        style = urllib.parse.parse_qs(url.query).get("style", [""])[0]
        skus = [p for p in CATALOG["products"]
                if ("%s %s" % (p.get("brandName") or "", p.get("styleName") or "")).strip().lower() == style.lower()]
        if skus:
            return self.reply(200, skus)
        self.reply(404, {"message": "No products found for style '%s'." % style})

    def allowed(self):
        """With --rate N, at most N authorized requests are answered within any one second."""
        with LOCK:
            now = time.monotonic()
            while ANSWERED and now - ANSWERED[0] >= 1:
                ANSWERED.popleft()
            if ARGS.rate and len(ANSWERED) >= ARGS.rate:
                return False
            ANSWERED.append(now)
            return True

    def reply(self, status, body, headers=None):
        data = json.dumps(body).encode()
        self.send_response(status)
        for name, value in dict(headers or {}, **{"Content-Type": "application/json"}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="S&S Activewear REST V2 API stand-in.")
    parser.add_argument("--port", type=int, default=8089)
    parser.add_argument("--customer", default="12345")
    parser.add_argument("--key", default="demo-key")
    parser.add_argument("--catalog", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json"))
    parser.add_argument("--rate", type=int, default=0)
    ARGS = parser.parse_args()
    with open(ARGS.catalog, encoding="utf-8") as f:
        CATALOG = json.load(f)
    LOCK, ANSWERED = threading.Lock(), collections.deque()
    ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()
