"""A stand-in for the panel web API (AuditTrailApi), which does not run here: plain HTTP on 127.0.0.1.
Usage: python3 panel.py PORT KEY FILE  (it gives tokens for KEY alone, and appends each record posted to FILE as a JSON line)"""
import json, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

API = '/AuditTrailApi/v1/'
tokens = set()


class Panel(BaseHTTPRequestHandler):
    def answer(self, status, body=b''):
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def authorized(self):
        authorization = self.headers.get('Authorization', '')
        return authorization.startswith('Bearer ') and authorization[7:] in tokens

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == API + 'auth/paneltoken' and parse_qs(url.query).get('authToken') == [sys.argv[2]]:
            token = uuid.uuid4().hex
            tokens.add(token)
            self.answer(200, json.dumps(token).encode())
        elif url.path == API + 'panel/testjwt' and self.authorized():
            self.answer(200, b'"valid"')
        else:
            self.answer(401)

    def do_POST(self):
        record = json.dumps(json.loads(self.rfile.read(int(self.headers['Content-Length']))))
        if self.path == API + 'panel/paneldata' and self.authorized():
            with open(sys.argv[3], 'a') as kept:
                kept.write(record + '\n')
            print(record, flush=True)
            self.answer(200)
        else:
            self.answer(401)


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Panel).serve_forever()
