#!/usr/bin/env python3
"""STAND-IN for the launcher's web API and log relay (a sign-in service, not rebuilt here).

POST / with the JSON payloads of AuthService.cs: modes challenge, login, heartbeat, logout (ApiModeStrings),
answering {"status": OK_CHALLENGE | OK_AUTHORIZED | OK_HEARTBEAT | OK | ERROR_*}. The launcher's signature is
checked with LauncherProofBuilder's rule (HMAC-SHA256 over the canonical string, key derived from the launcher
secret and the challenge). Players come from data/players.json; session tokens expire SESSION_TTL seconds
after the last heartbeat. GET /?mode=version serves data/version.json, with gta_sa_hash_x86 computed
from files/gta_sa.exe when that file exists and launcher_w7_url_x86/hash pointing at files/NorvoLia.exe (a newer
build put there for self-update), served under GET /files/<name>, and gta/enb_download_url/sha256 for the packages
files/packages/gta.zip and enb.zip (served by file_server.py); GET /?mode=ip answers the caller's address.
POST /log records what LogRelayService sends into relay.log. Usage:
  python3 stubs/launcher_api.py [--port 8081] [--secret PLACEHOLDER]
"""
import argparse, hashlib, hmac, json, os, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
SESSION_TTL = 120
CHALLENGE_TTL = 120
lock = threading.Lock()
challenges, sessions = {}, {}
SECRET = "PLACEHOLDER"

def hmac_hex(key, data):
    return hmac.new(key.encode(), data.encode(), hashlib.sha256).hexdigest().upper()

def derived_key(challenge, session, hwid, version, purpose):
    return hmac_hex(SECRET, "|".join([challenge.strip().upper(), session.strip(), hwid.strip().upper(), version.strip(), purpose.lower()]))

def signature_ok(req, player_id, token):
    ch, sess = req.get("launcher_challenge") or "", req.get("launcher_session") or ""
    canonical = "|".join([req["mode"].strip().lower(), (req.get("player_name") or "").strip(), player_id, token,
                          (req.get("launcher_hash") or "").strip().upper(), (req.get("launcher_version") or "").strip(),
                          (req.get("launcher_hwid") or "").strip().upper(), (req.get("launcher_ts") or "").strip(),
                          (req.get("launcher_nonce") or "").strip().upper(), ch.strip().upper(), sess.strip()])
    key = derived_key(ch, sess, req.get("launcher_hwid") or "", req.get("launcher_version") or "", "join-chain")
    return hmac.compare_digest(hmac_hex(key, canonical), (req.get("launcher_sig") or "").upper())

def take_challenge(req):
    with lock:
        entry = challenges.pop(req.get("launcher_session") or "", None)
    return entry is not None and entry[0] == (req.get("launcher_challenge") or "").upper() and entry[1] > time.time()

def fresh(req):
    try: return abs(time.time() - int(req.get("launcher_ts") or 0)) <= 300
    except ValueError: return False

def players():
    with open(os.path.join(DATA, "players.json"), encoding="utf-8") as f:
        return {p["name"]: p["id"] for p in json.load(f)}

def handle(req):
    mode = (req.get("mode") or "").lower()
    now = time.time()
    if mode == "challenge":
        sess, ch = secrets.token_hex(12), secrets.token_hex(16).upper()
        with lock: challenges[sess] = (ch, now + CHALLENGE_TTL)
        return {"status": "OK_CHALLENGE", "ok": True, "challenge": ch, "session_id": sess, "expires_in": CHALLENGE_TTL}
    if mode == "login":
        if not take_challenge(req) or not fresh(req) or not signature_ok(req, "", ""):
            return {"status": "ERROR_INVALID_LAUNCHER_PROOF"}
        pid = players().get((req.get("player_name") or "").strip())
        if pid is None:
            return {"status": "ERROR_PLAYER_NOT_FOUND"}
        token = secrets.token_hex(24)
        with lock: sessions[token] = {"player_id": pid, "name": req["player_name"].strip(), "expires": now + SESSION_TTL}
        return {"status": "OK_AUTHORIZED", "player_id": pid, "session_token": token, "expires_in": SESSION_TTL}
    if mode in ("heartbeat", "logout"):
        token = req.get("session_token") or ""
        with lock:
            s = sessions.get(token)
            if s and s["expires"] < now:
                sessions.pop(token, None); s = None
        if s is None:
            return {"status": "ERROR_SESSION_NOT_FOUND"}
        if s["player_id"] != req.get("player_id") or s["name"] != (req.get("player_name") or "").strip():
            return {"status": "ERROR_INVALID_TOKEN"}
        if mode == "logout":
            with lock: sessions.pop(token, None)
            return {"status": "OK"}
        if not take_challenge(req) or not fresh(req) or not signature_ok(req, s["player_id"], token):
            return {"status": "ERROR_INVALID_LAUNCHER_PROOF"}
        with lock: s["expires"] = now + SESSION_TTL
        return {"status": "OK_HEARTBEAT", "expires_in": SESSION_TTL}
    return {"status": "ERROR_UNKNOWN_MODE"}

def sha256_of(path):
    with open(path, "rb") as f: return hashlib.sha256(f.read()).hexdigest()

def version_json(base_url):
    with open(os.path.join(DATA, "version.json"), encoding="utf-8") as f:
        cfg = json.load(f)
    files = os.path.join(HERE, "files")
    if os.path.exists(os.path.join(files, "gta_sa.exe")):
        cfg["gta_sa_hash_x86"] = sha256_of(os.path.join(files, "gta_sa.exe"))
    if os.path.exists(os.path.join(files, "NorvoLia.exe")):  # a newer launcher build offered for self-update
        cfg.setdefault("launcher_w7_hash_x86", sha256_of(os.path.join(files, "NorvoLia.exe")))
        cfg["launcher_w7_url_x86"] = cfg.get("launcher_w7_url_x86") or base_url + "files/NorvoLia.exe"
    for name in ("gta", "enb"):  # packages served by file_server.py under /packages/ on the package host
        package = os.path.join(files, "packages", name + ".zip")
        if os.path.exists(package):
            cfg[name + "_download_url"] = "https://dl.game-downloads.example/packages/" + name + ".zip"
            cfg[name + "_download_sha256"] = sha256_of(package)
    return cfg

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, obj, code=200):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        if url.path.startswith("/files/"):
            name = os.path.basename(url.path)
            path = os.path.join(HERE, "files", name)
            if not name or not os.path.isfile(path): return self.reply({"status": "NOT_FOUND"}, 404)
            with open(path, "rb") as f: body = f.read()
            self.send_response(200)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            return self.wfile.write(body)
        mode = parse_qs(url.query).get("mode", [""])[0]
        if mode == "version": self.reply(version_json(f"http://{self.headers.get('Host')}/"))
        elif mode == "ip": self.reply({"ip": self.client_address[0]})
        else: self.reply({"status": "ERROR_UNKNOWN_MODE"}, 404)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if urlparse(self.path).path.rstrip("/").endswith("log"):
            with open(os.path.join(HERE, "relay.log"), "ab") as f: f.write(raw + b"\n")
            return self.reply({"ok": True})
        try: req = json.loads(raw)
        except ValueError: return self.reply({"status": "ERROR_BAD_REQUEST"}, 400)
        answer = handle(req)
        print(req.get("mode"), req.get("player_name"), "->", answer["status"], flush=True)
        self.reply(answer)

    def log_message(self, *args): pass

def main():
    global SECRET
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8081)
    ap.add_argument("--secret", default=os.environ.get("NORVOLIA_PROOF_SECRET", SECRET))
    args = ap.parse_args()
    SECRET = args.secret
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    print(f"launcher API stand-in on http://{args.host}:{args.port}/", flush=True)
    server.serve_forever()

if __name__ == "__main__":
    main()
