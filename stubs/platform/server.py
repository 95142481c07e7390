#!/usr/bin/env python3
"""Stand-in for the web platform's server, which can't be had here.

  python3 stubs/platform/server.py RUN_DIR PORT [EDO_REQUESTS_FILE]

Listens on 127.0.0.1:PORT over https (certificate for localhost from the test CA that
stubs/pkcs11-card/setup.sh makes in RUN_DIR/ca) and
- records every reply POSTed to /result/<name> in RUN_DIR/platform/<name>.json (one line each) and
  answers {"close":true}; a generate_key_pair reply's CSR is kept;
- serves GET /certificate as {"certificate":"<Base64 DER>"}, a certificate that the test CA issues
  on the last CSR it received;
- serves a WebSocket at /edo that sends the requests of EDO_REQUESTS_FILE (a JSON list) one by one,
  records each answer in RUN_DIR/platform/edo.json and then closes.
"""
import base64
import hashlib
import json
import os
import ssl
import struct
import subprocess
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RUN, PORT = os.path.abspath(sys.argv[1]), int(sys.argv[2])
EDO_REQUESTS = sys.argv[3] if len(sys.argv) > 3 else None
OUT = os.path.join(RUN, "platform")
CA = os.path.join(RUN, "ca")
os.makedirs(OUT, exist_ok=True)


def record(name, text):
    with open(os.path.join(OUT, name + ".json"), "a") as f:
        f.write(text.replace("\n", " ") + "\n")


def issue(csr_der):
    with tempfile.TemporaryDirectory() as d:
        with open(os.path.join(d, "req.der"), "wb") as f:
            f.write(csr_der)
        subprocess.run(["openssl", "req", "-inform", "DER", "-in", "req.der", "-out", "req.pem"], cwd=d, check=True)
        subprocess.run(["openssl", "x509", "-req", "-in", "req.pem", "-CA", os.path.join(CA, "ca.pem"),
                        "-CAkey", os.path.join(CA, "ca.key"), "-set_serial", "0x" + os.urandom(8).hex(),
                        "-days", "365", "-outform", "DER", "-out", "cert.der"], cwd=d, check=True,
                       stderr=subprocess.DEVNULL)
        with open(os.path.join(d, "cert.der"), "rb") as f:
            return f.read()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if not self.path.startswith("/result/"):
            return self.reply(404, {})
        record(self.path[len("/result/"):], body)
        try:
            csr = json.loads(body).get("result", {}).get("csr")
            if csr:
                with open(os.path.join(OUT, "last.csr"), "wb") as f:
                    f.write(base64.b64decode(csr))
        except (ValueError, AttributeError):
            pass
        self.reply(200, {"close": True})

    def do_GET(self):
        if self.path == "/certificate":
            try:
                with open(os.path.join(OUT, "last.csr"), "rb") as f:
                    cert = issue(f.read())
            except (OSError, subprocess.CalledProcessError) as e:
                return self.reply(500, {"error": str(e)})
            return self.reply(200, {"certificate": base64.b64encode(cert).decode()})
        if self.path == "/edo" and self.headers.get("Upgrade", "").lower() == "websocket":
            return self.websocket()
        self.reply(404, {})

    # ---- WebSocket (RFC 6455): unmasked frames out, masked frames in ----
    def send_frame(self, opcode, data):
        head = bytes([0x80 | opcode])
        n = len(data)
        head += bytes([n]) if n < 126 else bytes([126]) + struct.pack(">H", n) if n < 65536 else bytes([127]) + struct.pack(">Q", n)
        self.wfile.write(head + data)
        self.wfile.flush()

    def read_message(self):
        message = b""
        while True:
            b0, b1 = self.rfile.read(2)
            n = b1 & 0x7F
            if n == 126:
                n = struct.unpack(">H", self.rfile.read(2))[0]
            elif n == 127:
                n = struct.unpack(">Q", self.rfile.read(8))[0]
            mask = self.rfile.read(4) if b1 & 0x80 else b"\0\0\0\0"
            data = bytes(c ^ mask[i % 4] for i, c in enumerate(self.rfile.read(n)))
            if b0 & 0x0F == 8:
                return None
            message += data
            if b0 & 0x80:
                return message.decode()

    def websocket(self):
        accept = base64.b64encode(hashlib.sha1((self.headers["Sec-WebSocket-Key"] +
                                                "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        requests = []
        if EDO_REQUESTS:
            with open(EDO_REQUESTS) as f:
                requests = json.load(f)
        for r in requests:
            self.send_frame(1, (r if isinstance(r, str) else json.dumps(r)).encode())
            answer = self.read_message()
            if answer is None:
                break
            record("edo", answer)
        self.send_frame(8, struct.pack(">H", 1000))
        self.read_message()
        self.close_connection = True

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(CA, "localhost.pem"), os.path.join(CA, "localhost.key"))
server.socket = ctx.wrap_socket(server.socket, server_side=True)
print("platform stand-in on https://localhost:%d" % PORT, flush=True)
server.serve_forever()
