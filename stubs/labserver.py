#!/usr/bin/env python3
# Lab stand-in: the web servers of the internet (ipinfo.io, api6.ipify.org, speed.cloudflare.com,
# a LibreSpeed backend and the sites), run by lab.sh in the "ltnet" namespace.
# Usage: labserver.py CERT KEY   -> HTTPS on [::]:443 and HTTP on [::]:80 (dual stack)
import json, os, socket, ssl, sys, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

CHUNK = 65536
BLOCK = os.urandom(1048576)  # incompressible 1 MiB, repeated


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def caller(self):
        ip = self.client_address[0]
        return ip[7:] if ip.startswith("::ffff:") else ip

    def reply(self, body, ctype="text/plain; charset=utf-8", code=200):
        if isinstance(body, str):
            body = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def stream(self, n, block):
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(n))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        try:
            view = memoryview(block)
            while n > 0:
                k = min(n, len(view))
                self.wfile.write(view[:k])
                n -= k
        except (BrokenPipeError, ConnectionResetError, ssl.SSLError, OSError):
            self.close_connection = True

    def drain(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            while n > 0:
                d = self.rfile.read(min(n, CHUNK))
                if not d:
                    break
                n -= len(d)
        except (ConnectionResetError, ssl.SSLError, OSError):
            self.close_connection = True
            return False
        return True

    def route(self):
        host = (self.headers.get("Host") or "").lower()
        host = host.rsplit(":", 1)[0] if not host.endswith("]") else host
        url = urlsplit(self.path)
        q = parse_qs(url.query)
        if self.command == "POST" and not self.drain():
            return
        if url.path.endswith("garbage.php"):
            n = int((q.get("ckSize") or ["4"])[0])
            return self.stream(n * 1048576, BLOCK)
        if url.path.endswith("empty.php"):
            return self.reply(b"")
        if host == "ipinfo.io" and url.path.rstrip("/") == "/json":
            d = {"ip": os.environ.get("LAB_PUBLIC_IP") or self.caller(),
                 "hostname": "cliente.lab.example", "city": "Rio de Janeiro", "region": "Rio de Janeiro",
                 "country": "BR", "org": os.environ.get("LAB_ORG", "AS64500 Lab Telecom")}
            return self.reply(json.dumps(d, indent=2), "application/json; charset=utf-8")
        if host == "api6.ipify.org":
            return self.reply(self.caller())
        if host == "speed.cloudflare.com" and url.path == "/__down":
            return self.stream(int((q.get("bytes") or ["0"])[0]), BLOCK[:CHUNK])
        if host == "speed.cloudflare.com" and url.path == "/__up":
            return self.reply(b"")
        self.reply("Servidor do laboratorio: %s%s\n" % (host, url.path))

    do_GET = do_POST = do_HEAD = route


class Server(ThreadingHTTPServer):
    address_family = socket.AF_INET6
    daemon_threads = True
    request_queue_size = 64

    def server_bind(self):
        self.socket.setsockopt(socket.IPPROTO_IPV6, socket.IPV6_V6ONLY, 0)
        super().server_bind()


class TlsServer(Server):
    ctx = None

    def get_request(self):
        sock, addr = super().get_request()
        return self.ctx.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr


def main():
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(sys.argv[1], sys.argv[2])
    TlsServer.ctx = ctx
    https = TlsServer(("::", 443), Handler)
    http = Server(("::", 80), Handler)
    threading.Thread(target=http.serve_forever, daemon=True).start()
    https.serve_forever()


if __name__ == "__main__":
    main()
