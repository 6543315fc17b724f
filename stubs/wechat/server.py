# Stand-in for the WeChat official-account API (api.weixin.qq.com), for tests and tries only.
# GET /cgi-bin/token issues a new access token for an appid and secret; POST /cgi-bin/message/template/send
# accepts a template message sent with an issued token (errcode 0), refuses others (40001). Both are recorded: GET /received returns {"tokens": [query...], "sends": [{access_token, body}...]}.
# Usage: python3 stubs/wechat/server.py [port]   (default 18089, on 127.0.0.1)
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

received = {"tokens": [], "sends": []}
issued = set()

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
            if not query.get("appid") or not query.get("secret"):
                return self.answer({"errcode": 40013, "errmsg": "invalid appid"})
            token = uuid.uuid4().hex
            issued.add(token)
            self.answer({"access_token": token, "expires_in": 7200})
        elif url.path == "/received":
            self.answer(received)
        else:
            self.answer({"errcode": 40001, "errmsg": "unknown path"})

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if url.path == "/cgi-bin/message/template/send":
            token = parse_qs(url.query).get("access_token", [""])[0]
            if token not in issued:
                return self.answer({"errcode": 40001, "errmsg": "invalid credential"})
            received["sends"].append({"access_token": token, "body": json.loads(body or b"{}")})
            self.answer({"errcode": 0, "errmsg": "ok", "msgid": len(received["sends"])})
        else:
            self.answer({"errcode": 40001, "errmsg": "unknown path"})

ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 18089), Handler).serve_forever()
