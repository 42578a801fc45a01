#!/usr/bin/env python3
# Stand-in for the licence server (008 LicenseControl_Logic): answers every request, and always
# refuses ("refused"), so no installation is ever activated (nor blocked). It prints each request.
# Start: python3 stubs/LicenseServer/license_server.py [port], port 8731 by default, as in the
# setting bin/LicenseServer.txt.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def answer(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('ascii', 'replace')
        print(self.command, self.path, body, flush=True)
        self.send_response(200)
        self.send_header('Content-Length', '7')
        self.end_headers()
        self.wfile.write(b'refused')

    do_POST = answer

    def log_message(self, *args):
        pass


HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8731), Refuse).serve_forever()
