#!/usr/bin/env python3
# Stand-in for the update publication service (a server this machine cannot reach). It listens on
# 127.0.0.1 and publishes one release from a folder: GET / answers {"available", "authorization"},
# where the authorization is "base64 document.base64 signature" (RSA PKCS#1 v1.5, SHA-256) over a
# JSON document with version, sequence, the SHA-256 of the folder's package.zip as served now, the
# package address, and issue/expiry dates; GET /package.zip serves the package. The signature uses
# the stand-in's own key, made at start; its public key (.NET XML form) is at /chave-publica.xml.
# Usage: publicacao-atualizacoes.py PORT FOLDER VERSION SEQUENCE
import base64, datetime, hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa

port, folder, version, sequence = int(sys.argv[1]), sys.argv[2], sys.argv[3], int(sys.argv[4])
key = rsa.generate_private_key(public_exponent=65537, key_size=2048)


def b64int(n):
    return base64.b64encode(n.to_bytes((n.bit_length() + 7) // 8, "big")).decode()


numbers = key.public_key().public_numbers()
public_xml = "<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>" % (b64int(numbers.n), b64int(numbers.e))


def authorization():
    now = datetime.datetime.now(datetime.timezone.utc)
    with open(os.path.join(folder, "package.zip"), "rb") as package:
        digest = hashlib.sha256(package.read()).hexdigest()
    document = json.dumps({"version": version, "sequence": sequence, "sha256": digest, "package": "package.zip",
                           "issued": (now - datetime.timedelta(minutes=5)).strftime("%Y-%m-%dT%H:%M:%SZ"),
                           "expires": (now + datetime.timedelta(days=1)).strftime("%Y-%m-%dT%H:%M:%SZ")}).encode()
    signature = key.sign(document, padding.PKCS1v15(), hashes.SHA256())
    return base64.b64encode(document).decode() + "." + base64.b64encode(signature).decode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        available = os.path.exists(os.path.join(folder, "package.zip"))
        if path == "/":
            body, kind = json.dumps({"available": available, "authorization": authorization() if available else None}).encode(), "application/json"
        elif path == "/package.zip" and available:
            with open(os.path.join(folder, "package.zip"), "rb") as package:
                body, kind = package.read(), "application/zip"
        elif path == "/chave-publica.xml":
            body, kind = public_xml.encode(), "text/xml"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("publicacao-atualizacoes: " + (fmt % args) + "\n")


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
