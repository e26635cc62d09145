#!/usr/bin/env python3
"""Stand-in for the LeSync sign-in and sync service (the maker's own server, which can't be had).

Not the real service: a small loopback server with the routes the program calls.
  POST   /api/login {username, password}        -> {token, username, exp}   (wrong password: 401 {error})
  GET    /api/me                                 -> {username}
  GET    /api/sync/<collection>[?deleted=1]      -> [record, ...] newest first (tombstones only with deleted=1)
  GET    /api/sync/<collection>/<id>             -> record or null
  PUT    /api/sync/<collection>/<id> {json, deviceId}   -> record (undeletes)
  DELETE /api/sync/<collection>/<id> {deviceId}          -> record marked deleted (404 if unknown)
A record is {id, json, deviceId, updatedAtUtc, deleted}; each user has their own records. Every route but
/api/login needs "Authorization: Bearer <token>"; a missing, unknown or expired token gets 401.
  /dav/...  the signed-in user's own files over WebDAV (Basic auth: user name and token), handed on to
            Debian's `rclone serve webdav` on a folder of that user (under --dav-root).

Start: python3 stubs/lesync/lesync_stub.py --user alice:secret [--user ...] [--port 8790] [--ttl 3600] [--data FILE]
It listens on 127.0.0.1 only and prints "listening on http://127.0.0.1:PORT" (--port 0 picks a free port).
Records stay in memory, or in the JSON file given with --data.
"""
import argparse, base64, http.client, json, os, secrets, socket, subprocess, tempfile, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

lock = threading.Lock()
users, tokens, data = {}, {}, {}   # user -> password; token -> (user, exp); user -> {collection -> {id -> record}}
davs = {}   # user -> port of the rclone WebDAV server on that user's folder
args = None


def save():
    if args.data:
        with open(args.data + ".tmp", "w", encoding="utf-8") as f:
            json.dump(data, f)
        os.replace(args.data + ".tmp", args.data)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, as .NET's client expects
    disable_nagle_algorithm = True

    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        raw = self.raw_body()
        try:
            return json.loads(raw or b"{}")
        except ValueError:
            return None

    def raw_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":   # .NET's JSON content comes chunked
            raw = b""
            while (n := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                raw += self.rfile.read(n)
                self.rfile.readline()
            self.rfile.readline()
        else:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        return raw

    def user(self):
        auth = self.headers.get("Authorization", "")
        tok = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        if tok is None or tok[1] <= time.time():
            self.reply(401, {"error": "登录已失效,请重新登录"})
            return None
        return tok[0]

    def log_message(self, *a):
        pass

    def dav(self, method):
        raw = self.raw_body()
        name, _, tok = base64.b64decode(self.headers.get("Authorization", "Basic ")[6:] or b"").decode(errors="replace").partition(":")
        t = tokens.get(tok)
        if t is None or t[0] != name or t[1] <= time.time():
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="lesync"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        conn = http.client.HTTPConnection("127.0.0.1", dav_port(name), timeout=60)
        skip = ("host", "authorization", "transfer-encoding", "content-length", "connection")
        conn.request(method, self.path, body=raw, headers={k: v for k, v in self.headers.items() if k.lower() not in skip})
        r = conn.getresponse()
        out = r.read()
        self.send_response(r.status)
        for k, v in r.getheaders():
            if k.lower() not in skip:
                self.send_header(k, v)
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        if method != "HEAD":
            self.wfile.write(out)
        conn.close()

    def route(self, method):
        if self.path.startswith("/dav"):
            return self.dav(method)
        url = urlsplit(self.path)
        parts = [unquote(p) for p in url.path.split("/") if p]
        b = self.body()   # read first, so a refused request leaves nothing on the kept-alive connection
        if method == "POST" and parts == ["api", "login"]:
            if not isinstance(b, dict):
                return self.reply(400, {"error": "请求格式错误"})
            name, pw = b.get("username", ""), b.get("password", "")
            if name not in users or users[name] != pw:
                return self.reply(401, {"error": "用户名或密码错误"})
            tok, exp = secrets.token_hex(24), int(time.time()) + args.ttl
            with lock:
                tokens[tok] = (name, exp)
            return self.reply(200, {"token": tok, "username": name, "exp": exp})
        user = self.user()
        if user is None:
            return
        if method == "GET" and parts == ["api", "me"]:
            return self.reply(200, {"username": user})
        if len(parts) not in (3, 4) or parts[:2] != ["api", "sync"]:
            return self.reply(404, {"error": "没有这个接口"})
        with lock:
            col = data.setdefault(user, {}).setdefault(parts[2], {})
            if len(parts) == 3:
                if method != "GET":
                    return self.reply(405, {"error": "不支持的方法"})
                deleted = parse_qs(url.query).get("deleted") == ["1"]
                rows = [r for r in col.values() if deleted or not r["deleted"]]
                return self.reply(200, sorted(rows, key=lambda r: r["updatedAtUtc"], reverse=True))
            rid = parts[3]
            if method == "GET":
                return self.reply(200, col.get(rid))
            if not isinstance(b, dict):
                return self.reply(400, {"error": "请求格式错误"})
            now = datetime.now(timezone.utc).isoformat(timespec="milliseconds").replace("+00:00", "Z")
            if method == "PUT":
                if not isinstance(b.get("json"), str):
                    return self.reply(400, {"error": "缺少 json"})
                col[rid] = {"id": rid, "json": b["json"], "deviceId": str(b.get("deviceId", "")), "updatedAtUtc": now, "deleted": False}
            elif method == "DELETE":
                if rid not in col:
                    return self.reply(404, {"error": "没有这条记录"})
                col[rid].update(deviceId=str(b.get("deviceId", "")), updatedAtUtc=now, deleted=True)
            else:
                return self.reply(405, {"error": "不支持的方法"})
            save()
            return self.reply(200, col[rid])

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")
    def do_DELETE(self): self.route("DELETE")
    def do_HEAD(self): self.route("HEAD")
    def do_OPTIONS(self): self.route("OPTIONS")
    def do_PROPFIND(self): self.route("PROPFIND")
    def do_MKCOL(self): self.route("MKCOL")
    def do_MOVE(self): self.route("MOVE")
    def do_COPY(self): self.route("COPY")


def dav_port(user):
    """Starts (once) rclone's WebDAV server on the user's folder and returns its port."""
    with lock:
        if user in davs:
            return davs[user]
        root = os.path.join(args.dav_root, user)
        os.makedirs(root, exist_ok=True)
        s = socket.socket()
        s.bind(("127.0.0.1", 0))
        port = s.getsockname()[1]
        s.close()
        subprocess.Popen(["rclone", "serve", "webdav", root, "--addr", f"127.0.0.1:{port}", "--baseurl", "/dav"],
                         stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        for _ in range(100):
            try:
                socket.create_connection(("127.0.0.1", port), timeout=0.2).close()
                break
            except OSError:
                time.sleep(0.1)
        davs[user] = port
        return port


def main():
    global args
    p = argparse.ArgumentParser(description="LeSync stand-in (loopback only)")
    p.add_argument("--user", action="append", default=[], help="NAME:PASSWORD, repeatable")
    p.add_argument("--port", type=int, default=8790)
    p.add_argument("--ttl", type=int, default=3600, help="token lifetime in seconds")
    p.add_argument("--data", help="JSON file that keeps the records between runs")
    p.add_argument("--dav-root", default=tempfile.mkdtemp(prefix="lesync-dav-"), help="folder of the users' WebDAV files")
    args = p.parse_args()
    for u in args.user:
        name, _, pw = u.partition(":")
        users[name] = pw
    if args.data and os.path.exists(args.data):
        with open(args.data, encoding="utf-8") as f:
            data.update(json.load(f))
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{srv.server_address[1]}", flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
