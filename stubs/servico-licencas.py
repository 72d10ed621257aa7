#!/usr/bin/env python3
# Stand-in for the licence service (a server this machine cannot reach). It listens on 127.0.0.1,
# reads the device code that MeldeZa.OnlineClient sends as ?dispositivo=..., and always refuses it
# with HTTP 403 and a reason in Portuguese. It issues no licence: it holds no key.
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        device = parse_qs(urlparse(self.path).query).get("dispositivo", [""])[0].strip()
        if device:
            text, code = "o dispositivo %s não tem licença ativa neste serviço." % device, 403
        else:
            text, code = "a consulta não informou o código do dispositivo.", 400
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("servico-licencas: " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8741
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
