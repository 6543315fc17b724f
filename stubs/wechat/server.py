# Stand-in for the WeChat official-account API (api.weixin.qq.com), for tests and tries only.
# GET /cgi-bin/token answers a fixed access token; POST /cgi-bin/message/template/send answers
# errcode 0. Both are recorded: GET /received returns {"tokens": [query...], "sends": [{access_token, body}...]}.
# Usage: python3 stubs/wechat/server.py [port]   (default 18089, on 127.0.0.1)
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

received = {"tokens": [], "sends": []}

class Handler(BaseHTTPRequestHandler):
    def answer(self, data):
        body = json.dumps(data).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/cgi-bin/token":
            received["tokens"].append(query)
            self.answer({"access_token": "stub-token-%d" % len(received["tokens"]), "expires_in": 7200})
        elif url.path == "/received":
            self.answer(received)
        else:
            self.answer({"errcode": 40001, "errmsg": "unknown path"})

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if url.path == "/cgi-bin/message/template/send":
            received["sends"].append({"access_token": parse_qs(url.query).get("access_token", [""])[0], "body": json.loads(body or b"{}")})
            self.answer({"errcode": 0, "errmsg": "ok", "msgid": len(received["sends"])})
        else:
            self.answer({"errcode": 40001, "errmsg": "unknown path"})

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 18089), Handler).serve_forever()
