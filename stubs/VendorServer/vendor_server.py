#!/usr/bin/env python3
"""Stand-in for the vendor's web server (licence-report uploads and version checks).

The program reaches it as its HTTP proxy (settings useManualProxy=true, proxyHost=127.0.0.1,
proxyPort=<port>), so requests arrive with the vendor's absolute URL and are answered here:
  POST .../licensing/convert/request.php  multipart form: each part is stored in a new folder
                                          <store>/upload-<n>/<field name>; answers 200 "OK"
  GET  .../checkVersion.php?prod=alike    <Alike><version>..</version><url>..</url></Alike>
  GET  .../checkVersion.php?prod=alike_abd2  the appliance version number as plain text
Every request line is appended to <store>/requests.log. Prints "ready" once it listens.
Given TLS_PEM (a certificate for the vendor's host name and its key, both PEM), https requests
through the proxy (CONNECT host:443) end here too: the tunnel is answered in TLS with that
certificate and its requests are served as above.
Usage: vendor_server.py PORT STORE_DIR [VERSION URL ABD_VERSION [TLS_PEM]]
"""
import email.parser
import email.policy
import http.server
import os
import ssl
import sys
import urllib.parse

PORT, STORE = int(sys.argv[1]), sys.argv[2]
EXTRA = sys.argv[3:6]
VERSION, URL, ABD_VERSION = EXTRA + ["0", "", "0"][len(EXTRA):]
TLS = None
if len(sys.argv) > 6:
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS.load_cert_chain(sys.argv[6])


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, ctype="text/plain"):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_request_line(self):
        with open(os.path.join(STORE, "requests.log"), "a") as f:
            f.write("%s %s\n" % (self.command, self.path))

    def do_CONNECT(self):
        self.log_request_line()
        if TLS is None:
            return self.answer(501, "no https here")
        self.send_response(200)
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        self.log_request_line()
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        if not url.path.endswith("/checkVersion.php"):
            return self.answer(404, "not found")
        if query.get("prod") == ["alike_abd2"]:
            return self.answer(200, ABD_VERSION)
        self.answer(200, "<Alike><version>%s</version><url>%s</url></Alike>" % (VERSION, URL), "text/xml")

    def do_POST(self):
        self.log_request_line()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not urllib.parse.urlsplit(self.path).path.endswith("/licensing/convert/request.php"):
            return self.answer(404, "not found")
        head = b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n"
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        if not message.is_multipart():
            return self.answer(400, "not a form")
        n = len([d for d in os.listdir(STORE) if d.startswith("upload-")])
        folder = os.path.join(STORE, "upload-%d" % n)
        os.makedirs(folder)
        for part in message.iter_parts():
            name = part.get_param("name", header="content-disposition")
            with open(os.path.join(folder, name), "wb") as f:
                f.write(part.get_payload(decode=True))
        self.answer(200, "OK")


os.makedirs(STORE, exist_ok=True)
server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print("ready", flush=True)
server.serve_forever()
