#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible AI endpoint (the real service is an outside one).

Answers GET <prefix>/models with the model ids it was started with and
POST <prefix>/chat/completions with a reply built from the prompt and image it received.
Serves on 127.0.0.1 only. Usage:
    python3 stubs/ai-endpoint/ai_stub.py --port 8765 --models gpt-text,gpt-vision
Prints "listening on http://127.0.0.1:PORT/v1" once ready (--port 0 picks a free port).
"""
import argparse, base64, json, struct, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def describe_image(url):
    if not url.startswith("data:") or "," not in url:
        return "图片不是 data URL"
    head, data = url[5:].split(",", 1)
    if not head.endswith(";base64"):
        return "图片不是 base64"
    try:
        raw = base64.b64decode(data, validate=True)
    except ValueError:
        return "图片 base64 无效"
    kind = head[:-7] or "?"
    if raw[:8] == b"\x89PNG\r\n\x1a\n" and len(raw) >= 24:
        w, h = struct.unpack(">II", raw[16:24])
        return f"图片 {kind} {w}x{h}，{len(raw)} 字节"
    return f"图片 {kind}，{len(raw)} 字节"


class Handler(BaseHTTPRequestHandler):
    models = []

    def log_message(self, *args):
        pass

    def send_json(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, message):
        self.send_json(status, {"error": {"message": message, "type": "invalid_request_error"}})

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Bearer ") and auth[7:].strip():
            return True
        self.error(401, "missing API key")
        return False

    def do_GET(self):
        if not self.path.rstrip("/").endswith("/models"):
            return self.error(404, f"no route {self.path}")
        if self.authorized():
            self.send_json(200, {"object": "list", "data": [
                {"id": m, "object": "model", "owned_by": "stub"} for m in self.models]})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length)
        if not self.path.rstrip("/").endswith("/chat/completions"):
            return self.error(404, f"no route {self.path}")
        if not self.authorized():
            return
        try:
            req = json.loads(raw)
        except ValueError:
            return self.error(400, "request body is not JSON")
        model = req.get("model", "")
        if model not in self.models:
            return self.error(404, f"model '{model}' not found")
        users = [m for m in req.get("messages", []) if m.get("role") == "user"]
        if not users:
            return self.error(400, "no user message")
        content = users[-1].get("content", "")
        texts, images = [], []
        if isinstance(content, str):
            texts.append(content)
        else:
            for part in content:
                if part.get("type") == "text":
                    texts.append(part.get("text", ""))
                elif part.get("type") == "image_url":
                    images.append(describe_image(part.get("image_url", {}).get("url", "")))
        prompt = "\n".join(texts)
        reply = f"[{model}] 收到 {len(prompt)} 字：{prompt}"
        if images:
            reply += "\n" + "；".join(images)
        self.send_json(200, {
            "id": f"chatcmpl-{time.time_ns()}", "object": "chat.completion", "created": int(time.time()),
            "model": model,
            "choices": [{"index": 0, "finish_reason": "stop",
                         "message": {"role": "assistant", "content": reply}}],
            "usage": {"prompt_tokens": len(prompt), "completion_tokens": len(reply),
                      "total_tokens": len(prompt) + len(reply)},
        })


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--models", default="stub-text,stub-vision", help="comma-separated model ids")
    args = ap.parse_args()
    Handler.models = [m.strip() for m in args.models.split(",") if m.strip()]
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}/v1", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
