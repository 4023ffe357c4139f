#!/usr/bin/env python3
"""Stand-in for the alerts server, which can't be had here: a small working replacement that serves
GET /api/notifications/feed on 127.0.0.1 from a JSON array of notices in a file, read again at
every request, with the replies that the client's ClientModel.Apply accepts.

Usage: alerts-server.py PORT NOTICES.json"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PAGE = 100


class Feed(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != '/api/notifications/feed':
            return self.reply(404, {'error': 'not found'})
        after = parse_qs(url.query, keep_blank_values=True).get('after', [None])[0]
        if after is not None and not re.fullmatch('[0-9]+', after):
            return self.reply(400, {'error': 'after must be a whole number'})
        with open(sys.argv[2], encoding='utf-8') as f:
            notices = sorted(json.load(f), key=lambda n: n['notification_id'])
        head = notices[-1]['notification_id'] if notices else 0
        # An 'after' above head means the server lost data: the client starts again from a bootstrap.
        reset = after is not None and int(after) > head
        if after is None or reset:
            items, cursor = notices[-PAGE:], head
        else:
            items = [n for n in notices if n['notification_id'] > int(after)][:PAGE]
            cursor = items[-1]['notification_id'] if items else int(after)
        self.reply(200, {'version': 1, 'head': head, 'cursor': cursor, 'bootstrap': after is None or reset,
                         'reset': reset, 'has_more': cursor < head, 'items': items})

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Feed).serve_forever()
