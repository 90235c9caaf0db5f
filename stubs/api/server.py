"""Stand-in for the FenvaRa website's API, for running and testing the program on this machine.

Keeps users, sessions and synced progress in memory. Usage: python3 server.py PORT (0 picks a free
port); it serves on 127.0.0.1 and prints its origin once it listens.
"""
import hashlib
import json
import os
import re
import secrets
import sys
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
MEDIA = os.path.join(HERE, "..", "media")
users = {}
sessions = {}
progress = {}


def data_file(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as handle:
        return json.load(handle)


class Refusal(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_call()

    def do_POST(self):
        self.handle_call()

    def handle_call(self):
        self.cookie = None
        url = urlsplit(self.path)
        query = {key: values[0] for key, values in parse_qs(url.query).items()}
        try:
            if url.path.startswith("/media/"):
                return self.send_file(os.path.join(MEDIA, os.path.basename(url.path)))
            if url.path.startswith("/downloads/"):
                return self.send_installer(os.path.basename(url.path))
            routes = {"/api/auth.php": self.auth, "/api/user_sync.php": self.user_sync,
                      "/api/catalog.php": self.catalog, "/api/update.php": self.update}
            if url.path not in routes:
                raise Refusal(404, "Route introuvable.")
            self.send_json(200, routes[url.path](query))
        except Refusal as refusal:
            self.send_json(refusal.status, {"error": str(refusal)})

    def origin(self):
        return f"http://{self.headers.get('Host')}"

    def body(self):
        if self.command != "POST":
            raise Refusal(405, "Cette action attend un envoi.")
        try:
            return json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            raise Refusal(400, "Requête illisible.")

    def session(self):
        cookie = SimpleCookie(self.headers.get("Cookie", ""))
        return cookie["fenvara_session"].value if "fenvara_session" in cookie else None

    def user(self):
        return sessions.get(self.session())

    def public(self, username):
        return {"id": users[username]["id"], "username": username}

    def auth(self, query):
        action = query.get("action")
        if action in ("register", "login"):
            body = self.body()
            username = str(body.get("username") or "").strip()
            password = str(body.get("password") or "")
            if not username or not password:
                raise Refusal(400, "Pseudo et mot de passe requis.")
            digest = hashlib.sha256(password.encode()).hexdigest()
            if action == "register":
                if username in users:
                    raise Refusal(409, "Ce pseudo est déjà pris.")
                users[username] = {"id": len(users) + 1, "password": digest}
            elif username not in users or users[username]["password"] != digest:
                raise Refusal(401, "Pseudo ou mot de passe incorrect.")
            token = secrets.token_hex(16)
            sessions[token] = username
            self.cookie = f"fenvara_session={token}; Path=/; HttpOnly"
            return {"user": self.public(username)}
        if action == "logout":
            self.body()
            sessions.pop(self.session(), None)
            self.cookie = "fenvara_session=; Path=/; Max-Age=0; Expires=Thu, 01 Jan 1970 00:00:00 GMT"
            return {"user": None}
        if action == "me":
            username = self.user()
            return {"user": self.public(username) if username else None}
        raise Refusal(400, "Action inconnue.")

    def user_sync(self, query):
        username = self.user()
        if not username:
            raise Refusal(401, "Connexion requise.")
        action = query.get("action")
        if action == "sync_progress":
            body = self.body()
            entry = body.get("progress")
            if not isinstance(entry, dict) or not entry.get("key"):
                raise Refusal(400, "Progression invalide.")
            profile = str(body.get("profileId") or "main")
            progress.setdefault(username, {}).setdefault(profile, {})[entry["key"]] = entry
            return {"ok": True}
        if action == "progress":
            stored = progress.get(username, {})
            return {"progress": {profile: list(entries.values()) for profile, entries in stored.items()}}
        raise Refusal(400, "Action inconnue.")

    def catalog(self, query):
        titles = json.loads(json.dumps(data_file("catalog.json")).replace("{origin}", self.origin()))
        if "id" not in query:
            return {"titles": titles}
        title = next((title for title in titles if title["id"] == query["id"]), None)
        if title is None:
            raise Refusal(404, "Titre introuvable.")
        return {"title": title}

    def update(self, query):
        if query.get("platform") != "windows":
            raise Refusal(400, "Plateforme inconnue.")
        release = data_file("release.json")
        return {"versionCode": release["versionCode"], "versionName": release["versionName"],
                "notes": release["notes"], "url": f"{self.origin()}/downloads/{release['file']}"}

    def send_installer(self, name):
        release = data_file("release.json")
        if name != release["file"]:
            raise Refusal(404, "Fichier introuvable.")
        # Stand-in bytes of the announced size.
        line = b"FenvaRa installer stand-in\n"
        content = (line * (release["size"] // len(line) + 1))[:release["size"]]
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)

    def send_file(self, path):
        if not os.path.isfile(path):
            raise Refusal(404, "Fichier introuvable.")
        size = os.path.getsize(path)
        start, end, status = 0, size - 1, 200
        # Byte ranges let the player seek inside the file.
        match = re.fullmatch(r"bytes=(\d*)-(\d*)", self.headers.get("Range", ""))
        if match and any(match.groups()):
            first, last = match.groups()
            start, end = (int(first), min(int(last or end), end)) if first else (max(0, size - int(last)), end)
            status = 206
        if start > end:
            self.send_response(416)
            self.send_header("Content-Range", f"bytes */{size}")
            self.end_headers()
            return
        self.send_response(status)
        self.send_header("Content-Type", "video/x-matroska")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(end - start + 1))
        if status == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(path, "rb") as handle:
            handle.seek(start)
            self.wfile.write(handle.read(end - start + 1))

    def send_json(self, status, value):
        content = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(content)))
        if self.cookie:
            self.send_header("Set-Cookie", self.cookie)
        self.end_headers()
        self.wfile.write(content)

    def end_headers(self):
        # Every answer closes its connection and says so, so that no client reuses it.
        self.send_header("Connection", "close")
        super().end_headers()

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(f"http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
