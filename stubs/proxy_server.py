"""Runs the chat and payments stand-ins over HTTPS on this machine.

Reply ratings and tags posted to /api/feedback are kept, one JSON row a line, in
stubs/.feedback.jsonl.

The app reaches both at one address, FENNEFEN_PROXY, and keeps its own rule that the address is
https, so this serves TLS with the certificate and key given (see run.sh, which makes a
self-signed pair for localhost that the app is told to trust through SSL_CERT_FILE).
Usage: proxy_server.py PORT CERT KEY [--fail CODE]
"""
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

import chat_proxy
import payments


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path, _, query = self.path.partition("?")
        if not payments.handle(self, path, query, b""):
            payments.send(self, 404, {"error": "not_found"})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path, _, query = self.path.partition("?")
        if path == "/api/chat":
            self.close_connection = True
            chat_proxy.handle(self, body)
        elif path == "/api/feedback":
            with open(os.path.join(os.path.dirname(__file__), ".feedback.jsonl"), "ab") as log:
                log.write(body + b"\n")
            payments.send(self, 200, {"ok": True})
        elif not payments.handle(self, path, query, body):
            payments.send(self, 404, {"error": "not_found"})


def main():
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    if "--fail" in sys.argv:
        chat_proxy.forced["code"] = sys.argv[sys.argv.index("--fail") + 1]
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
