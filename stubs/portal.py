# Stand-in for the member portal: GET / issues a device code, GET /api/profile answers it with that device's profile.
import base64, http.server, json, os, sys

def key(): return base64.b64encode(os.urandom(32)).decode()
server_key, devices = key(), {}

class Portal(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        auth = self.headers.get("Authorization", "")
        if self.path == "/":
            code = base64.urlsafe_b64encode(os.urandom(32)).decode().rstrip("=")
            devices[code] = {"private": key(), "public": server_key, "address": "10.89.0.%d" % (len(devices) + 1), "endpoint": "203.0.113.10:51820"}
            self.answer(200, "text/html; charset=utf-8", "<p>设备码：<code>%s</code></p>" % code)
        elif self.path == "/api/profile" and auth.startswith("Bearer ") and auth[7:] in devices:
            self.answer(200, "application/json", json.dumps(devices[auth[7:]]))
        else: self.answer(401, "text/plain", "unauthorized")
    def answer(self, status, kind, body):
        self.send_response(status); self.send_header("Content-Type", kind); self.end_headers(); self.wfile.write(body.encode())

server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Portal)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
