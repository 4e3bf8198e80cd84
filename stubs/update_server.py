#!/usr/bin/env python3
"""Stand-in for the operator's update server: Python's own http.server serving a folder of game
files, with manifest.json made from that folder at each request and tunnel.json publishing the
gateway stand-in. Files under lang/CODE/ are that language's; the rest are the main files.
Usage: update_server.py FOLDER PORT LOGIN_PORT [GATEWAY_PORT GAME_PORT]
(PORT 0 takes a free port; without a gateway, no tunnel is published). Prints the port."""
import functools
import hashlib
import http.server
import json
import os
import sys

folder, port, login = sys.argv[1], int(sys.argv[2]), int(sys.argv[3])
gateway = sys.argv[4:6]


def manifest():
    files, languages = [], {}
    for top, dirs, names in os.walk(folder):
        dirs.sort()
        for name in sorted(names):
            with open(os.path.join(top, name), 'rb') as f:
                data = f.read()
            path = os.path.relpath(os.path.join(top, name), folder).replace(os.sep, '/')
            entry = {'path': path, 'size': len(data), 'md5': hashlib.md5(data).hexdigest()}
            parts = path.split('/')
            if parts[0] == 'lang' and len(parts) > 2:
                languages.setdefault(parts[1], []).append(entry)
            else:
                files.append(entry)
    servers = {code: '127.0.0.1:%d' % login for code in languages}
    return {'files': files, 'languages': languages, 'servers': servers}


def tunnel():
    if not gateway:
        return {'enabled': False}
    return {'enabled': True, 'host': '127.0.0.1', 'port': int(gateway[0]), 'gamePort': int(gateway[1])}


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        made = {'/manifest.json': manifest, '/tunnel.json': tunnel}.get(self.path)
        if made is None:
            return super().do_GET()
        body = json.dumps(made()).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write('update server: ' + format % args + '\n')


server = http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(Handler, directory=folder))
print(server.server_address[1], flush=True)
server.serve_forever()
