#!/usr/bin/env python3
"""STAND-IN for the launcher's file server (dl.game-launcher.example) and package host (dl.game-downloads.example).

Serves over https every file under stubs/files/ at the same path (e.g. stubs/files/launchers/files/cef/libcef.dll
at /launchers/files/cef/libcef.dll). /launchers/files/manifest.json is built on each request from the files under
stubs/files/launchers/files/: {"files":[{"path","sha256"}],"sig"}, sig = upper-case hex HMAC-SHA256 with the launcher
secret over the lines "path|SHA256" (GameFileUpdateService.VerifyManifestSignature; lines end with this machine's
newline, as the client's Environment.NewLine). start.sh makes the certificate and points the host names here.
Usage: python3 stubs/file_server.py --cert C --key K [--port 443] [--secret PLACEHOLDER]
"""
import argparse, hashlib, hmac, json, os, ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, unquote

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "files")
SECRET = "PLACEHOLDER"

def manifest():
    base = os.path.join(ROOT, "launchers", "files")
    entries, lines = [], ""
    for folder, _, names in sorted(os.walk(base)):
        for name in sorted(names):
            full = os.path.join(folder, name)
            rel = os.path.relpath(full, base).replace(os.sep, "/")
            if rel == "manifest.json":
                continue
            with open(full, "rb") as f: digest = hashlib.sha256(f.read()).hexdigest().upper()
            entries.append({"path": rel, "sha256": digest})
            lines += rel + "|" + digest + os.linesep
    sig = hmac.new(SECRET.encode(), lines.encode(), hashlib.sha256).hexdigest().upper()
    return {"files": entries, "sig": sig}

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, code, body, kind="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = unquote(urlparse(self.path).path)
        if path == "/launchers/files/manifest.json":
            if not os.path.isdir(os.path.join(ROOT, "launchers", "files")):
                return self.send(404, b"{}")
            return self.send(200, json.dumps(manifest()).encode(), "application/json")
        full = os.path.realpath(os.path.join(ROOT, path.lstrip("/")))
        if not full.startswith(os.path.realpath(ROOT) + os.sep) or not os.path.isfile(full):
            return self.send(404, b"not found", "text/plain")
        with open(full, "rb") as f: self.send(200, f.read())
        print("GET", path, flush=True)

    def log_message(self, *args): pass

def main():
    global SECRET
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    ap.add_argument("--secret", default=os.environ.get("NORVOLIA_PROOF_SECRET", SECRET))
    args = ap.parse_args()
    SECRET = args.secret
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    print(f"file server stand-in on https://{args.host}:{args.port}/", flush=True)
    server.serve_forever()

if __name__ == "__main__":
    main()
