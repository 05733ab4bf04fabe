#!/usr/bin/env python3
"""Stand-in for the licence portal, which can't be had here.

Serves HTTPS on 127.0.0.1 (port 8443, or the one given as the first argument) with a
self-signed certificate for localhost, made with openssl on the first start beside this file.
It prints each request it gets and refuses every one as the portal refuses a key: HTTP 403
with {"error":"invalid_key"}. It has no signing key, so it never answers ok.
"""
import http.server
import os
import ssl
import subprocess
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
CERT = os.path.join(HERE, "portal-cert.pem")
KEY = os.path.join(HERE, "portal-key.pem")


class Refuse(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        print(self.path, body.decode("utf-8", "replace"), flush=True)
        answer = b'{"error":"invalid_key"}'
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    do_GET = do_POST


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
    if not os.path.exists(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server = http.server.HTTPServer(("127.0.0.1", port), Refuse)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("stand-in portal on https://localhost:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
