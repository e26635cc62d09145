#!/usr/bin/env python3
"""Stand-in for the maker's update service (the real one can't be had here).

Answers every GET on 127.0.0.1 with the version it was started with, as JSON:
    {"version": "<version>", "url": "http://127.0.0.1:<port>/download/<version>"}
Start:  python3 stubs/update-server/update_server.py --port 8765 --version 2.0.0
and set "UpdateUrl": "http://127.0.0.1:8765/latest" in filemanager.json (or the settings window).
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, HTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--version", required=True)
args = parser.parse_args()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = json.dumps({"version": args.version,
                           "url": f"http://127.0.0.1:{args.port}/download/{args.version}"}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass


HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
