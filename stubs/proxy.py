#!/usr/bin/env python3
"""Stands in for the servers VelmeTix calls: vendor.example (licence, VPN, identity and scam-number APIs), downloads.example
(the update feed and installer), the threat-list feeds and api.pwnedpasswords.com (leaked passwords). An HTTPS proxy on
127.0.0.1: CONNECT to one of HOSTS is answered with a certificate from a CA made at start, anything else is refused. Answers are computed from the files in data/.
Usage: proxy.py <dir>; writes ca.pem and, once listening, port into <dir>. Logs each request to $VELMETIX_STUB_STATE/requests.log."""
import hashlib, json, os, re, secrets, ssl, subprocess, sys, threading
from collections import Counter
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
LOG = os.path.join(os.environ["VELMETIX_STUB_STATE"], "requests.log")
LOCK = threading.Lock()


def data(name, mode="r"):
    with open(os.path.join(DATA, name), mode) as f:
        return f.read()


def answer(obj, status=200):
    return status, "application/json", json.dumps(obj).encode()


class Request:
    """What a route gets: method, query (first value of each name), body (bytes), json() (a dict, {} when none)."""
    def __init__(self, method, query, body):
        self.method, self.body = method, body
        self.query = {k: v[0] for k, v in parse_qs(query).items()}

    def json(self):
        try:
            o = json.loads(self.body or b"{}")
            return o if isinstance(o, dict) else {}
        except ValueError:
            return {}


# --- Routes: handler(req) -> (status, content type, body bytes) ---

def license_api(req):
    # No key is ever valid here: every request is refused, in words that fit what was asked.
    action = req.json().get("action") if req.method == "POST" else None
    error = {"activate": "That key isn't valid. Check it and try again.",
             "redeem": "That invite code isn't valid or has already been used.",
             "check": "That key is no longer active."}.get(action)
    return answer({"ok": False, "error": error}) if error else answer({"ok": False, "error": "That request wasn't understood."}, 400)


def vpn_api(req):
    if req.method == "GET" and req.query.get("action") == "servers":
        return answer({"servers": json.loads(data("vpn-servers.json"))})
    action = req.json().get("action") if req.method == "POST" else None
    if action == "connect":  # needs a valid key, and none is
        return answer({"ok": False, "error": "This key isn't valid, so the VPN can't connect."})
    if action == "disconnect":
        return answer({"ok": True})
    return answer({"ok": False, "error": "That request wasn't understood."}, 400)


UPDATE = json.loads(data("update.json"))
SETUP = data("VelmeTix-Setup.exe", "rb")
SETUP_PATH = f"/app/VelmeTix-Setup-{UPDATE['version']}.exe"
SETUP_SHA = hashlib.sha256(SETUP).hexdigest()


def latest(req):
    return answer(dict(UPDATE, url="https://downloads.example" + SETUP_PATH, sha256=SETUP_SHA, size=len(SETUP)))


def feed(name):
    return lambda req: (200, "text/plain", data(name, "rb"))


STATE = os.environ["VELMETIX_STUB_STATE"]
IDENTITY = json.loads(data("identity.json"))  # breaches, who was in them, advice per leaked item
CODES, TOKENS = {}, {}  # email -> emailed code; token -> the email it was issued for


def breach_report(email):
    found = sorted((dict(name=n, **IDENTITY["breaches"][n]) for n in IDENTITY["emails"].get(email, [])),
                   key=lambda b: b["date"], reverse=True)
    for b in found:
        b["advice"] = [IDENTITY["advice"][x] for x in b["leaked"] if x in IDENTITY["advice"]]
    leaked = {x for b in found for x in b["leaked"]}
    risk = ("high" if leaked & {"Passwords", "Credit cards", "Bank accounts", "Social security numbers"}
            else "medium" if len(found) > 1 else "low" if found else "none")
    return {"ok": True, "risk": risk, "count": len(found), "passwords": sum("Passwords" in b["leaked"] for b in found),
            "breaches": found}


def identity_api(req):
    if req.method == "GET":
        return answer({"ok": True}) if req.query.get("action") == "status" else answer({"ok": False, "error": "Unknown action."}, 400)
    o = req.json()
    email, action = str(o.get("email", "")).strip().lower(), o.get("action")
    if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
        return answer({"ok": False, "error": "Type a full email address, like you@gmail.com."})
    if action == "send":  # the "email" is a file in the state folder
        CODES[email] = f"{secrets.randbelow(10 ** 6):06d}"
        os.makedirs(os.path.join(STATE, "mail"), exist_ok=True)
        with open(os.path.join(STATE, "mail", email + ".txt"), "w") as f:
            f.write(f"Your VelmeTix code is {CODES[email]}. It works once.\n")
        return answer({"ok": True, "message": f"We emailed a 6-digit code to {email}."})
    if action == "verify":
        if not CODES.get(email) or str(o.get("code", "")) != CODES[email]:
            return answer({"ok": False, "error": "That code isn't right. Check the email and try again."})
        del CODES[email]
        token = secrets.token_hex(16)
        TOKENS[token] = email
        return answer(dict(breach_report(email), token=token))
    if action == "check":
        if TOKENS.get(str(o.get("token", ""))) != email:
            return answer({"ok": False, "error": "Confirm your email again to see your results."})
        return answer(breach_report(email))
    return answer({"ok": False, "error": "Unknown action."}, 400)


LEAKED = {}  # SHA-1 (upper hex) -> times seen, from data/leaked-passwords.txt lines "count password"
for line in data("leaked-passwords.txt").splitlines():
    n, pw = line.split(" ", 1)
    LEAKED[hashlib.sha1(pw.encode()).hexdigest().upper()] = int(n)


def password_range(req):
    prefix = req.path.rsplit("/", 1)[1].upper()
    if not re.fullmatch(r"[0-9A-F]{5}", prefix):
        return 400, "text/plain", b"The hash prefix must be 5 hexadecimal characters.\n"
    lines = [f"{h[5:]}:{n}" for h, n in sorted(LEAKED.items()) if h.startswith(prefix)]
    return 200, "text/plain", "\r\n".join(lines).encode()


def scam_api(req):
    o = req.json()
    number, reports = str(o.get("number", "")), os.path.join(STATE, "scam-reports.jsonl")
    if not re.fullmatch(r"\+?\d{7,15}", number):
        return answer({"ok": False, "error": "That isn't a full phone number."})
    if o.get("action") == "report":
        report = {"number": number, "kind": str(o.get("kind") or "Other")[:40], "note": str(o.get("note") or "")[:500]}
        with LOCK, open(reports, "a") as f:
            f.write(json.dumps(report) + "\n")
        return answer({"ok": True})
    if o.get("action") == "lookup":
        with LOCK:
            lines = open(reports).read().splitlines() if os.path.exists(reports) else []
        kinds = Counter(r["kind"] for r in map(json.loads, lines) if r["number"] == number)
        return answer({"ok": True, "number": number, "reports": sum(kinds.values()), "kinds": dict(kinds)})
    return answer({"ok": False, "error": "Unknown action."}, 400)


PHISHING, MALWARE = feed("phishing-hosts.txt"), feed("malware-hosts.txt")
ROUTES = {
    ("vendor.example", "/api/license.php"): license_api,
    ("vendor.example", "/api/vpn.php"): vpn_api,
    ("downloads.example", "/app/latest.json"): latest,
    ("downloads.example", SETUP_PATH): lambda req: (200, "application/octet-stream", SETUP),
    ("malware-filter.gitlab.io", "/malware-filter/phishing-filter-hosts.txt"): PHISHING,
    ("curbengh.github.io", "/malware-filter/phishing-filter-hosts.txt"): PHISHING,
    ("phishing-filter.pages.dev", "/phishing-filter-hosts.txt"): PHISHING,
    ("malware-filter.gitlab.io", "/malware-filter/urlhaus-filter-hosts.txt"): MALWARE,
    ("curbengh.github.io", "/malware-filter/urlhaus-filter-hosts.txt"): MALWARE,
    ("urlhaus-filter.pages.dev", "/urlhaus-filter-hosts.txt"): MALWARE,
    ("vendor.example", "/api/identity.php"): identity_api,
    ("api.pwnedpasswords.com", "/range/"): password_range,  # /range/<5 hex>: looked up by its folder
    ("vendor.example", "/api/scam.php"): scam_api,
}
HOSTS = {h for h, _ in ROUTES} | {"api.pwnedpasswords.com"}


def log(line):
    with LOCK, open(LOG, "a") as f:
        f.write(line + "\n")


class Proxy(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 120
    host = None  # the host this connection's tunnel goes to

    def log_message(self, *args):
        pass

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0].lower()
        if self.host or host not in HOSTS:
            log(f"CONNECT {host} refused")
            return self.reply(403, "text/plain", b"This host isn't served here.\n", close=True)
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.host, self.close_connection = host, False

    def serve(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while size := int(self.rfile.readline().split(b";")[0], 16):
                body += self.rfile.read(size)
                self.rfile.readline()
            while self.rfile.readline().strip():
                pass
        else:
            body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        log(f"{self.command} {self.host or url.hostname} {url.path}{'?' + url.query if url.query else ''}")
        if not self.host:
            return self.reply(403, "text/plain", b"Only HTTPS through CONNECT is served.\n", close=True)
        route = ROUTES.get((self.host, url.path)) or ROUTES.get((self.host, url.path.rsplit("/", 1)[0] + "/"))
        if not route:
            return self.reply(404, "text/plain", b"Not found.\n")
        req = Request(self.command, url.query, body)
        req.path = url.path
        self.reply(*route(req))

    do_GET = do_POST = do_PUT = do_DELETE = serve

    def reply(self, status, ctype, body, close=False):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        if close:
            self.send_header("Connection", "close")
            self.close_connection = True
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def finish(self):
        super().finish()
        self.connection.close()


def make_certs(d):
    def req(name, *args):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                        "-days", "2", "-keyout", f"{d}/{name}.key", "-out", f"{d}/{name}.pem", *args],
                       check=True, capture_output=True)
    req("ca", "-subj", "/CN=VelmeTix stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE")
    req("leaf", "-subj", "/CN=vendor.example", "-CA", f"{d}/ca.pem", "-CAkey", f"{d}/ca.key",
        "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in sorted(HOSTS)),
        "-addext", "basicConstraints=critical,CA:FALSE")


if __name__ == "__main__":
    out = sys.argv[1]
    make_certs(out)
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS.load_cert_chain(f"{out}/leaf.pem", f"{out}/leaf.key")
    server = ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
    with open(f"{out}/port.tmp", "w") as f:
        f.write(str(server.server_address[1]))
    os.rename(f"{out}/port.tmp", f"{out}/port")
    server.serve_forever()
