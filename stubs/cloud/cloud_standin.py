#!/usr/bin/env python3
"""Stand-in for the cloud dashboard service that TortaNex's AdminDashboardClient calls.

It stands for a licence server, so every installation, game and unlock check is refused and the
licence pull is refused. For the rest it does the real work: it stores what it is sent (shots with
the ids it hands out, sessions, hardware info, errors, version targets) and answers each pull from
what it stored. GET on a collection (/api/shots, /api/sessions, /api/hardware, /api/errors,
/api/versions) lists what it holds.

Usage: python3 cloud_standin.py PORT   (listens on 127.0.0.1)
"""
import json
import random
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.Lock()
store = {"shots": {}, "sessions": {}, "hardware": [], "errors": [], "versions": []}
next_id = {"shots": 0, "sessions": 0}
REFUSED = {"Valid": False, "GameID": 0, "AccessLevel": 0, "UseIonVideoPlayback": False}


def save(kind, key, item):
    """Stores item under its own id when it has one already, else under a new id."""
    with lock:
        item_id = item.get(key) or 0
        if item_id not in store[kind]:
            next_id[kind] += 1
            item_id = next_id[kind]
            item[key] = item_id
        store[kind][item_id] = item
        return item_id


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        path = url.path.rstrip("/")
        with lock:
            if path == "/api/shots/random":
                count = int(query.get("count", ["1"])[0])
                putts = query.get("includePutts", ["false"])[0].lower() == "true"
                shots = [s["ShotMessage"] for s in store["shots"].values()
                         if s.get("ShotMessage") and (putts or not s["ShotMessage"].get("RecommendPuttDetected"))]
                return self.answer(200, random.sample(shots, min(count, len(shots))))
            match = re.fullmatch(r"/api/sims/(-?\d+)/(licenses|versions)", path)
            if match and match.group(2) == "licenses":
                return self.answer(403, {"error": "licence refused"})
            if match:
                return self.answer(200, [v for v in store["versions"] if v.get("SimID") == int(match.group(1))])
            kind = path[len("/api/"):]
            if kind in store:
                items = store[kind]
                return self.answer(200, list(items.values()) if isinstance(items, dict) else items)
        self.answer(404, {"error": "unknown path"})

    def do_POST(self):
        path = urlparse(self.path).path.rstrip("/")
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"null")
        if path in ("/api/installations/authenticate", "/api/games/validate", "/api/unlock"):
            return self.answer(200, REFUSED)
        if path == "/api/shots":
            return self.answer(200, {"Id": save("shots", "DbID", body)})
        if path == "/api/sessions":
            return self.answer(200, {"Id": save("sessions", "SessionID", body)})
        if path in ("/api/hardware", "/api/errors"):
            with lock:
                store[path[len("/api/"):]].append(body)
                return self.answer(200, {"Id": len(store[path[len("/api/"):]])})
        if path == "/api/versions":
            with lock:
                for target in body:
                    store["versions"] = [v for v in store["versions"]
                                         if (v.get("SimID"), v.get("Product")) != (target.get("SimID"), target.get("Product"))]
                    store["versions"].append(target)
                return self.answer(200, {"Id": len(body)})
        self.answer(404, {"error": "unknown path"})

    def log_message(self, fmt, *args):
        print("cloud stand-in: " + fmt % args, flush=True)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"cloud stand-in listening on 127.0.0.1:{sys.argv[1]}", flush=True)
    server.serve_forever()
