#!/usr/bin/env python3
"""Stand-in for the game server whose status the launcher shows.

Listens on 127.0.0.1:PORT, accepts each connection and closes it at once, so the launcher's TCP
check reads ONLINE while it runs and OFFLINE once it is stopped.
Usage: python3 stubs/game_server.py [PORT]   (PORT defaults to 7171)
"""
import socket, sys

port = int(sys.argv[1]) if len(sys.argv) > 1 else 7171
listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
listener.bind(('127.0.0.1', port))
listener.listen(16)
print('game server: listening on 127.0.0.1:%d' % port, flush=True)
while True:
    connection, _ = listener.accept()
    connection.close()
