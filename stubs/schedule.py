# Stand-in for the schedule server's schedule.php: runs the SQL between the $ signs of r on a SQLite file and
# answers *OKI* with the rows (fields joined by ^, rows by %%), or the error text.
# Usage: python3 stubs/schedule.py PORT DATABASE
import os, sqlite3, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

db = sqlite3.connect(sys.argv[2], check_same_thread=False)
db.executescript(open(os.path.join(os.path.dirname(__file__), '..', 'src', 'schema.sql')).read())


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        r = parse_qs(urlsplit(self.path).query).get('r', [''])[0]
        try:
            rows = db.execute(r.split('$', 1)[1].rsplit('$', 1)[0]).fetchall()
            db.commit()
            body = '*OKI*' + '%%'.join('^'.join('' if v is None else str(v) for v in row) for row in rows)
        except (sqlite3.Error, IndexError) as e:
            body = str(e)
        data = body.encode()
        self.send_response(200)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
print('listening on port', sys.argv[1], flush=True)
server.serve_forever()
