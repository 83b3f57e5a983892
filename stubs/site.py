# Stands in for the program's site (MISAVIA_SITE): the account endpoints it posts to with a key
# (activate, jobs, routes, log upload, ATC voice, traffic) and the plain files it fetches
# (profile bundles, update information and file, server message and ad, fuel prices).
# No key is valid here: every POST under /account/ is refused. GETs are served from FOLDER.
# Start: python3 stubs/site.py PORT FOLDER   (then MISAVIA_SITE=http://127.0.0.1:PORT)
import http.server, json, os, sys

PORT, FOLDER = int(sys.argv[1]), os.path.abspath(sys.argv[2])
REFUSAL = "This key isn't on any account (site stand-in: no key is valid here)."


class Site(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        # Every account call carries a key, and every key is refused: a JSON refusal in the shape
        # License, JobClient, RouteClient and TrafficClient read, with the status AtcRadio reads.
        if self.path.startswith("/account/"):
            self.reply(403, "application/json", json.dumps({"ok": False, "code": "invalid", "error": REFUSAL}).encode())
        else:
            self.reply(404, "text/plain", b"not found")

    def do_GET(self):
        path = os.path.normpath(os.path.join(FOLDER, self.path.split("?")[0].lstrip("/")))
        if not path.startswith(FOLDER + os.sep) or not os.path.isfile(path):
            return self.reply(404, "text/plain", b"not found")
        with open(path, "rb") as f:
            self.reply(200, "application/json" if path.endswith(".json") else "application/octet-stream", f.read())

    def reply(self, status, kind, body):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Site).serve_forever()
