#!/usr/bin/env python3
"""Stand-in for the sign-in service's token endpoint and for Microsoft Graph, on one HTTPS loopback
port. It serves a local folder as the drive of one site. Usage: graph.py CERT KEY FOLDER SITE_NAME;
prints its port once it listens."""
import datetime, json, os, re, secrets, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

cert, key, root, site = sys.argv[1:5]
site_id, drive_id, tokens = 'site-' + site, 'drive-' + site, set()


def item_id(path):
    rel = os.path.relpath(path, root)
    return 'root' if rel == '.' else rel.encode().hex()


def item(path):
    mtime = datetime.datetime.fromtimestamp(os.path.getmtime(path), datetime.timezone.utc)
    return {'id': item_id(path), 'name': os.path.basename(path),
            'lastModifiedDateTime': mtime.strftime('%Y-%m-%dT%H:%M:%SZ'),
            'parentReference': {'id': item_id(os.path.dirname(path))},
            'folder' if os.path.isdir(path) else 'file': {}}


def matches(it, clause):
    field, op, value = re.fullmatch(r"(\S+) (eq|gt) '?(.*?)'?", clause).groups()
    if field == 'lastModifiedDateTime':
        return datetime.datetime.fromisoformat(it[field]) > datetime.datetime.fromisoformat(value)
    return (it['parentReference']['id'] if field == 'parentReference/id' else it[field]) == value


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def send(self, status, body):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/octet-stream' if isinstance(body, bytes) else 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        parts = url.path.strip('/').split('/')
        if method == 'POST' and parts[1:] == ['oauth2', 'v2.0', 'token']:
            form = {k: v[0] for k, v in parse_qs(body.decode()).items()}
            if form.get('grant_type') != 'client_credentials' or not form.get('client_id') or not form.get('client_secret'):
                return self.send(400, {'error': 'invalid_client', 'error_description': 'client id and secret are required'})
            token = secrets.token_hex(16)
            tokens.add(token)
            return self.send(200, {'token_type': 'Bearer', 'expires_in': 3600, 'access_token': token})
        if self.headers.get('Authorization', '')[7:] not in tokens:
            return self.send(401, {'error': {'code': 'InvalidAuthenticationToken', 'message': 'no valid bearer token'}})
        if parts[1:] == ['sites']:
            return self.send(200, {'value': [{'id': site_id, 'name': site}] if query.get('$search', '') in site else []})
        if parts[1:] == ['sites', site_id, 'drive']:
            return self.send(200, {'id': drive_id})
        if parts[1:3] != ['drives', drive_id] or parts[3:4] != ['items']:
            return self.send(404, {'error': {'code': 'itemNotFound', 'message': url.path + ' is not found'}})
        path = os.path.join(root, bytes.fromhex(parts[4]).decode() if len(parts) > 4 and parts[4] != 'root' else '')
        if method == 'POST':
            path = os.path.join(path, json.loads(body)['name'])
            os.makedirs(path, exist_ok=True)
            return self.send(201, item(path))
        if parts[5:] == ['content']:
            if os.path.isdir(path):
                return self.send(400, {'error': {'code': 'notSupported', 'message': item(path)['name'] + ' is a folder and has no content'}})
            with open(path, 'rb') as f:
                return self.send(200, f.read())
        paths = sorted(os.path.join(d, n) for d, ds, fs in os.walk(root) for n in ds + fs)
        clauses = [c for c in query.get('$filter', '').split(' and ') if c]
        return self.send(200, {'value': [it for it in map(item, paths) if all(matches(it, c) for c in clauses)]})

    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        self.route('POST')


server = ThreadingHTTPServer(('127.0.0.1', 0), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(server.server_address[1], flush=True)
server.serve_forever()
