#!/usr/bin/env python3
"""Stand-in: the one local HTTP server that answers every host the program names.

The program reaches it through http_proxy, so a request line carries the whole address and each
host is answered by its own module in hosts/ (dots become underscores: tracker.example ->
hosts/tracker_example.py, which defines handle(request) -> (status, content_type, body bytes)).
Every request is appended as one JSON line to $STANDIN_STATE/requests.log, so runs and tests can
read back what the program sent.

Usage: server.py [port]   (default $STANDIN_PORT or 18080; binds 127.0.0.1 only)
"""
import importlib, json, os, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
sys.path.insert(0, os.path.join(HERE, "hosts"))
STATE = os.environ.get("STANDIN_STATE", os.path.join(HERE, "..", "..", "out", "state"))
os.makedirs(STATE, exist_ok=True)
LOG = os.path.join(STATE, "requests.log")
_lock = threading.Lock()


class Request:
    def __init__(self, method, url, headers, body):
        parts = urlsplit(url)
        self.method = method
        self.host = (parts.hostname or headers.get("Host", "").split(":")[0]).lower()
        self.path = parts.path or "/"
        self.query = {k: v[-1] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
        self.headers = headers
        self.body = body
        # A form-encoded body is read like a query string.
        self.form = {k: v[-1] for k, v in parse_qs(body.decode("latin-1"), keep_blank_values=True).items()} if body else {}
        self.state = STATE


def record(req, status):
    entry = {"time": time.strftime("%Y-%m-%dT%H:%M:%S"), "host": req.host, "method": req.method,
             "path": req.path, "query": req.query, "form": req.form, "status": status}
    with _lock, open(LOG, "a") as f:
        f.write(json.dumps(entry) + "\n")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        req = Request(self.command, self.path, self.headers, body)
        length = []
        try:
            module = importlib.import_module(req.host.replace(".", "_").replace("-", "_"))
            status, ctype, data, *length = module.handle(req)
        except ModuleNotFoundError:
            status, ctype, data = 404, "text/plain", b"unknown host"
        except Exception as e:  # a fault of a host module is an answer, not a dead server
            status, ctype, data = 500, "text/plain", str(e).encode()
        record(req, status)
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        # A host may announce a length other than its body's (a transfer cut short), or none
        # (None): the connection is then closed after the body.
        if not length or length[0] is not None:
            self.send_header("Content-Length", str(length[0] if length else len(data)))
        self.close_connection = self.close_connection or bool(length)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    do_GET = do_POST = do_HEAD = do_PUT = answer

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else int(os.environ.get("STANDIN_PORT", "18080"))
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
