#!/usr/bin/env python3
"""Stand-in for Tumblr's read API v1, its media hosts and the statistics server, none of which
can be reached here. The program reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT),
so every URL the code names arrives here whole.

Usage: python3 stubs/tumblr_server.py PORT DATA_DIR

- http://<blog>.tumblr.com/api/read/json?start=S&num=N: DATA_DIR/<blog>/posts.json (a JSON list,
  newest post first) answered as `var tumblr_api_read = {...};`; 404 for a blog with no folder;
  DATA_DIR/<blog>/S.html, where there is one, answers in its place, as an error page would.
- http://stats.example/Home/Index/Statistics: prints the form fields it got, answers 200.
- any other URL: the file DATA_DIR/<host>/<path>, else 404.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA_DIR = sys.argv[2] if len(sys.argv) > 2 else "."


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if host.endswith(".tumblr.com") and url.path == "/api/read/json":
            self.read_api(host[:-len(".tumblr.com")], parse_qs(url.query))
        elif host == "stats.example" and url.path == "/Home/Index/Statistics":
            fields = parse_qs(body.decode("utf-8"))
            print(" ".join("%s=%s" % (k, v[0]) for k, v in sorted(fields.items())), flush=True)
            self.answer(200, b"OK")
        else:
            self.send_file(os.path.join(DATA_DIR, host, *url.path.split("/")))

    do_POST = do_GET

    def read_api(self, blog, query):
        start = int(query.get("start", ["0"])[0])
        page = os.path.join(DATA_DIR, blog, "%d.html" % start)
        if os.path.isfile(page):
            return self.send_file(page)
        path = os.path.join(DATA_DIR, blog, "posts.json")
        if not os.path.isfile(path):
            return self.answer(404, b"Not found")
        with open(path, encoding="utf-8") as f:
            posts = json.load(f)
        num = min(int(query.get("num", ["20"])[0]), 50)
        feed = {"tumblelog": {"title": blog}, "posts-start": start,
                "posts-total": len(posts), "posts": posts[start:start + num]}
        self.answer(200, ("var tumblr_api_read = %s;\n" % json.dumps(feed)).encode("utf-8"))

    def send_file(self, path):
        if not os.path.isfile(path):
            return self.answer(404, b"Not found")
        with open(path, "rb") as f:
            self.answer(200, f.read())

    def answer(self, status, data):
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
