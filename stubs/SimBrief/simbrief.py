# Stand-in for SimBrief's plan fetcher (GET /api/xml.fetcher.php?username=USER): answers with the
# newest plan file in PLANS/USER/, or SimBrief's error reply for a user it has no plans for.
# Usage: python3 simbrief.py PLANS [PORT]  -- prints the address it listens on (PORT 0 or none: any free port).
import os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

PLANS = sys.argv[1]

class Fetcher(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/api/xml.fetcher.php":
            return self.send_error(404)
        user = parse_qs(url.query).get("username", [""])[0]
        folder = os.path.join(PLANS, user)
        plans = sorted((os.path.join(folder, f) for f in os.listdir(folder)), key=os.path.getmtime) if user and os.path.isdir(folder) else []
        if plans:
            status, body = 200, open(plans[-1], "rb").read()
        else:
            status, body = 400, b'<?xml version="1.0" encoding="UTF-8"?>\n<OFP>\n<fetch>\n<userid></userid>\n<static_id></static_id>\n<status>Error: Unknown UserID</status>\n</fetch>\n</OFP>\n'
        self.send_response(status)
        self.send_header("Content-Type", "application/xml")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Fetcher)
print("http://127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
