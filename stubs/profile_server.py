#!/usr/bin/env python3
"""Stand-in for the profile server, the product's own back end (a REST front over a document store),
which can't be had here. Serves the documents of stubs/profiles.json, keyed by "db/collection", on
127.0.0.1 over HTTP and HTTPS. Makes a self-signed certificate for localhost with openssl on its
first start. Usage: python3 stubs/profile_server.py [http port] [https port]"""
import json, os, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "localhost.crt"), os.path.join(HERE, "localhost.key")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        with open(os.path.join(HERE, "profiles.json")) as f:
            docs = json.load(f).get("/".join(parts[:2]))
        if docs is None or parts[2:] not in ([], ["_find"]):
            return self.answer(404, {"ok": 0, "error": "not found"})
        if parts[2:]:
            criteria = json.loads(parse_qs(url.query).get("criteria", ["{}"])[0])
            docs = [d for d in docs if all(d.get(k) == v for k, v in criteria.items())]
        self.answer(200, {"ok": 1, "results": docs})

    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    http_port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    https_port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
    if not os.path.exists(CERT):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", KEY, "-out", CERT], check=True, capture_output=True)
    https = ThreadingHTTPServer(("127.0.0.1", https_port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    https.socket = context.wrap_socket(https.socket, server_side=True)
    threading.Thread(target=https.serve_forever, daemon=True).start()
    http = ThreadingHTTPServer(("127.0.0.1", http_port), Handler)
    print(f"HTTP on 127.0.0.1:{http_port}, HTTPS on 127.0.0.1:{https_port}; certificate: {CERT}", flush=True)
    http.serve_forever()


if __name__ == "__main__":
    main()
