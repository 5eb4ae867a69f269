#!/usr/bin/env python3
"""Stand-in for the launcher's update server.

Serves the files of FOLDER over HTTP on 127.0.0.1:PORT and, at /manifest.txt, a manifest in the
format the launcher's UpdateEngine parses, computed from those files on every request: the header
NORVITEC-MANIFEST-1, version|yyyy.MM.dd (the date of the newest file) and file|sha256|size|path.
Usage: python3 stubs/update_server.py FOLDER [PORT]   (PORT defaults to 8181)
"""
import datetime, functools, hashlib, http.server, os, sys


def manifest(folder):
    lines, newest = [], 0.0
    for directory, _, names in os.walk(folder):
        for name in sorted(names):
            path = os.path.join(directory, name)
            with open(path, 'rb') as stream:
                data = stream.read()
            newest = max(newest, os.path.getmtime(path))
            relative = os.path.relpath(path, folder).replace(os.sep, '/')
            lines.append('file|%s|%d|%s' % (hashlib.sha256(data).hexdigest(), len(data), relative))
    version = datetime.datetime.fromtimestamp(newest or 0).strftime('%Y.%m.%d')
    return '\n'.join(['NORVITEC-MANIFEST-1', 'version|' + version] + sorted(lines)) + '\n'


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split('?')[0] != '/manifest.txt':
            return super().do_GET()
        body = manifest(self.directory).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    folder = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8181
    server = http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(Handler, directory=folder))
    print('update server: %s on http://127.0.0.1:%d/manifest.txt' % (folder, port), flush=True)
    server.serve_forever()
