#!/usr/bin/env python3
"""Stand-in for the broker's update feed (not part of the program): the broker can't be had here,
so this lets the panel's update check (src/Updater*.cs) run against a folder the user fills.

    stubs/broker/broker.py FOLDER [PORT]

FOLDER holds what the feed serves, all written by the user (nothing is built in):
  TeltaRio.exe  the update, sent as GET /api/app/TeltaRio.exe
  ver           its version, e.g. 0.7.29   } sent as GET /api/app/latest:
  sig           its signature (base64 CMS) } {"ver":"<ver>","sig":"<sig>"}, sig only if the file is there
A missing file answers 404; with no FOLDER/ver the feed is down for Updater.

It listens on 127.0.0.1:PORT (default 8080; 0 = any free port) as an HTTP proxy that answers only
CONNECT <broker host>:443, and inside that tunnel it is the broker's HTTPS server, with a
self-signed certificate for the host made on first start in ~/.cache/ns-broker (by the openssl
command: Python's standard library can't make one). Mono trusts it once the user who runs the
program has run `cert-sync --user <cert>`; start the program with https_proxy=http://127.0.0.1:PORT.
The first line printed names both.
"""
import json, os, ssl, subprocess, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST = "remote.broker.example"  # HostAgent.Broker's host
DIR = os.path.join(os.environ.get("XDG_CACHE_HOME") or os.path.expanduser("~/.cache"), "ns-broker")
CERT, KEY = os.path.join(DIR, "cert.pem"), os.path.join(DIR, "key.pem")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path != HOST + ":443":
            self.send_error(403, "only " + HOST + ":443")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        # From here the same connection carries TLS for the host, and the feed's requests inside it.
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket):
            self.send_error(400, "HTTPS through CONNECT only")
            return
        try:
            if self.path == "/api/app/latest":
                feed = {"ver": read("ver").decode().strip()}
                if os.path.exists(os.path.join(FOLDER, "sig")):
                    feed["sig"] = read("sig").decode().strip()
                body, kind = json.dumps(feed).encode(), "application/json"
            elif self.path == "/api/app/TeltaRio.exe":
                body, kind = read("TeltaRio.exe"), "application/octet-stream"
            else:
                raise FileNotFoundError
        except FileNotFoundError:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def read(name):
    with open(os.path.join(FOLDER, name), "rb") as f:
        return f.read()


if __name__ == "__main__":
    if len(sys.argv) not in (2, 3):
        sys.exit(__doc__)
    FOLDER = os.path.abspath(sys.argv[1])
    if not os.path.exists(CERT):
        os.makedirs(DIR, exist_ok=True)
        # A subject of its own: for a second certificate of the same subject, cert-sync drops both.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", KEY, "-out", CERT, "-addext", "subjectAltName=DNS:" + HOST,
                        "-subj", "/CN=%s/O=stand-in %d" % (HOST, time.time())], check=True, capture_output=True)
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS.load_cert_chain(CERT, KEY)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) == 3 else 8080), Handler)
    print("https_proxy=http://127.0.0.1:%d cert=%s" % (server.server_address[1], CERT), flush=True)
    server.serve_forever()
