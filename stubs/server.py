#!/usr/bin/env python3
"""Stand-in for the game's servers, which can't be had here; Python 3 standard library only.

An HTTP proxy bound to 127.0.0.1 on a free port. CONNECT to updates.example:443 and game-portal.example:443
is answered here over TLS, with a certificate for those names issued by the local CA that stubs/run makes;
every other host is refused. updates.example serves the client update API under /api/client-updates/ and the
beta channel (the release envelope /channels/beta.json, signed with the stand-in key stubs/publisher.xml, and
its files under /channels/beta/, with Range), all computed on each request from the client folder named by
STUB_CLIENT; game-portal.example serves the account routes /api/csrf and /api/accounts, keeping accounts in
memory for the server's life.

Usage: server.py CERT KEY PORT_FILE (the port is written to PORT_FILE once the server listens).
"""
import base64, datetime, hashlib, http.cookies, http.server, io, json, os, re, secrets, socketserver, ssl, sys, threading, urllib.parse, zipfile
import xml.etree.ElementTree as ElementTree

HOSTS = ("updates.example", "game-portal.example")
PORTAL = "https://game-portal.example"
CLIENT = os.environ["STUB_CLIENT"]
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ACCOUNTS, ACCOUNTS_LOCK = {}, threading.Lock()
KEY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "publisher.xml")
CHANNEL = "https://updates.example/channels/beta/"
RELEASE, RELEASE_LOCK = {"commit": None, "sequence": 0, "envelope": None}, threading.Lock()


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def content():
    """The published client as sorted (path with "/", bytes) pairs."""
    files = []
    for folder, _, names in os.walk(CLIENT):
        for name in names:
            full = os.path.join(folder, name)
            with open(full, "rb") as f:
                files.append((os.path.relpath(full, CLIENT).replace(os.sep, "/"), f.read()))
    return sorted(files)


def digest(files):
    """40 hex digits that change whenever a path or a file's bytes change."""
    return hashlib.sha1("".join("%s\0%s\n" % (path, sha256(data)) for path, data in files).encode()).hexdigest()


def package(files):
    """A zip of the files that keeps the same bytes while they don't change (fixed dates and order)."""
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for path, data in files:
            archive.writestr(zipfile.ZipInfo(path, (1980, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)
    return buffer.getvalue()


def client_manifest(files, archive):
    return {"schema": 1, "version": "1." + digest(files)[:12], "executable": "WELVEREN.exe",
            "archive": "packages/%s.zip" % sha256(archive), "archiveSha256": sha256(archive), "archiveSize": len(archive),
            "files": [{"path": path, "sha256": sha256(data), "size": len(data), "preserve": path == "Config.bin"}
                      for path, data in files]}


def sign(payload):
    """RSA PKCS#1 v1.5 signature over SHA-256 of the payload with the stand-in publisher key."""
    key = {part.tag: int.from_bytes(base64.b64decode(part.text), "big") for part in ElementTree.parse(KEY).getroot()}
    size = (key["Modulus"].bit_length() + 7) // 8
    digest_info = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(payload).digest()
    block = b"\0\1" + b"\xff" * (size - len(digest_info) - 3) + b"\0" + digest_info
    return pow(int.from_bytes(block, "big"), key["D"], key["Modulus"]).to_bytes(size, "big")


def channel(files):
    """The signed envelope of the release of the files: the same content keeps the same bytes, and changed
    content gets a higher sequence, since the launcher refuses a lower one and a second payload under one."""
    commit = digest(files)
    with RELEASE_LOCK:
        if RELEASE["commit"] != commit:
            now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
            sequence = max(int(now.timestamp()), RELEASE["sequence"] + 1)
            release = {"schema": 1, "project": "welveren-tmp", "version": "1.%d" % sequence, "sequence": sequence,
                       "sourceCommit": commit, "protocol": "tmp-769-postgres-v1", "minLauncher": 1,
                       "publishedAt": now.isoformat(), "expiresAt": (now + datetime.timedelta(days=30)).isoformat(),
                       "downloadBaseUrl": CHANNEL, "executable": "WELVEREN.exe",
                       "files": [{"path": path, "size": len(data), "sha256": sha256(data), "preserve": path == "Config.bin"}
                                 for path, data in files],
                       "gameHost": "localhost", "statusUrl": PORTAL + "/status",
                       "serverMask": base64.b64encode(hashlib.sha512(commit.encode()).digest()).decode()}
            payload = json.dumps(release).encode()
            envelope = {"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(sign(payload)).decode()}
            RELEASE.update(commit=commit, sequence=sequence, envelope=json.dumps(envelope).encode())
        return RELEASE["envelope"]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host not in HOSTS or port != "443":
            self.send_error(403, "Only the stand-in hosts are served here")
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = socketserver._SocketWriter(self.connection)
        self.host = host

    def log_message(self, *args):
        pass

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def send(self, status, body, kind="application/json", headers=()):
        if isinstance(body, dict):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        if self.host is None:
            self.send_error(403, "Only CONNECT to the stand-in hosts is served here")
            return
        path = self.path.split("?")[0]
        if self.host == "updates.example" and self.command == "GET" and path.startswith("/api/client-updates/"):
            self.client_updates(path[len("/api/client-updates/"):])
        elif self.host == "updates.example" and (self.command, path) == ("GET", "/channels/beta.json"):
            self.send(200, channel(content()))
        elif self.host == "updates.example" and self.command == "GET" and path.startswith("/channels/beta/"):
            self.release_file(urllib.parse.unquote(path[len("/channels/beta/"):]))
        elif self.host == "game-portal.example" and (self.command, path) == ("GET", "/api/csrf"):
            token = secrets.token_urlsafe(32)
            self.send(200, {"token": token}, headers=[("Set-Cookie", "csrf=%s; Path=/; Secure; HttpOnly" % token)])
        elif self.host == "game-portal.example" and (self.command, path) == ("POST", "/api/accounts"):
            self.send(*self.create_account())
        else:
            self.send(404, {"message": "Não encontrado."})

    def client_updates(self, name):
        files = content()
        match = re.fullmatch("objects/([0-9a-f]{64})", name)
        found = [data for _, data in files if match and sha256(data) == match.group(1)]
        if found:
            return self.send(200, found[0], "application/octet-stream")
        if name == "manifest.json":
            return self.send(200, client_manifest(files, package(files)))
        archive = package(files) if name.startswith("packages/") else None
        if archive is not None and name == "packages/%s.zip" % sha256(archive):
            return self.send(200, archive, "application/zip")
        self.send(404, {"message": "Não encontrado."})

    def release_file(self, name):
        """A published file, from the offset of a "Range: bytes=START-" request with 206, whole otherwise."""
        data = dict(content()).get(name)
        if data is None:
            return self.send(404, {"message": "Não encontrado."})
        match = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        start = int(match.group(1)) if match else 0
        if match and start < len(data):
            range_ = "bytes %d-%d/%d" % (start, len(data) - 1, len(data))
            return self.send(206, data[start:], "application/octet-stream", [("Content-Range", range_)])
        self.send(200, data, "application/octet-stream")

    def create_account(self):
        """(status, answer) for a POST /api/accounts, whose rules are those the launcher's Register writes."""
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        cookie = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        token = cookie["csrf"].value if "csrf" in cookie else None
        if token is None or self.headers.get("X-WELVEREN-CSRF") != token or self.headers.get("Origin") != PORTAL:
            return 403, {"message": "Sessão expirada. Tente novamente."}
        try:
            account = json.loads(body)
            name, password, confirm, website = (account[key] for key in ("name", "password", "confirm", "website"))
        except (ValueError, KeyError, TypeError):
            return 400, {"message": "Pedido inválido."}
        if website != "" or not all(isinstance(value, str) for value in (name, password, confirm)):
            return 400, {"message": "Pedido inválido."}
        if not re.fullmatch("[A-Za-z0-9]{4,12}", name) or not re.fullmatch("[!-~]{8,12}", password):
            return 400, {"message": "O login deve ter de 4 a 12 letras ou números e a senha de 8 a 12 caracteres."}
        if confirm != password:
            return 400, {"message": "As senhas não conferem."}
        with ACCOUNTS_LOCK:
            if name.lower() in ACCOUNTS:
                return 409, {"message": "Este login já está em uso. Escolha outro."}
            salt = secrets.token_bytes(16)
            ACCOUNTS[name.lower()] = (name, salt, hashlib.pbkdf2_hmac("sha256", password.encode(), salt, 100000))
        return 201, {"message": "Conta %s criada. Bem-vindo ao WELVEREN!" % name}


def main(cert, key, port_file):
    TLS.load_cert_chain(cert, key)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    with open(port_file, "w") as f:
        f.write(str(server.server_address[1]))
    server.serve_forever()


if __name__ == "__main__":
    main(*sys.argv[1:])
