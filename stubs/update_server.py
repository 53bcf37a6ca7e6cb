"""Stand-in for the update server, which can't be had here.

Serves the version document UpdateChecker fetches, on plain http at the loopback address that
FENNEFEN_UPDATE_FEED names (the code accepts a loopback feed only through that setting). The
version it offers is the one given, so offering a newer version shows the update notice and
offering the running version reports up to date.
Usage: update_server.py PORT VERSION
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "0.0.0"


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/version.json":
            self.send_response(404)
            self.end_headers()
            return
        data = json.dumps({"windows": {"latest": VERSION, "notes": f"Version {VERSION} is out."}}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    VERSION = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
