#!/usr/bin/env python3
"""Stand-in for the game's login and game servers: each echoes what it is sent.
Usage: servers.py LOGIN_PORT GAME_PORT (0 takes a free port). Prints the two ports it listens on."""
import socketserver
import sys
import threading


class Echo(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            data = self.request.recv(65536)
            if not data:
                return
            self.request.sendall(data)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
servers = [socketserver.ThreadingTCPServer(('127.0.0.1', int(port)), Echo) for port in sys.argv[1:3]]
print(' '.join(str(server.server_address[1]) for server in servers), flush=True)
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
servers[0].serve_forever()
