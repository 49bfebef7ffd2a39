"""
Stand-in for the Docker Engine, which does not run on these machines. It answers the engine's
container-list call, GET /containers/json (also under a version prefix such as /v1.41), with the
containers held in a JSON file written in the engine's own list format. Like the engine, it lists
only running containers unless the query asks for all=true or all=1. Any other path gets 404.

    python3 stubs/docker-engine.py <port> <containers.json>

It listens on 127.0.0.1 only; point show at it with DOCKER_HOST=tcp://127.0.0.1:<port>.
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Engine(BaseHTTPRequestHandler):
    containers_file = ""

    def do_GET(self):
        url = urlsplit(self.path)
        # "/v1.41/containers/json" and "/containers/json" are the same call.
        if not re.fullmatch(r"(/v\d+\.\d+)?/containers/json", url.path):
            self.answer(404, {"message": "page not found"})
            return
        with open(self.containers_file, encoding="utf-8") as f:
            containers = json.load(f)
        if parse_qs(url.query).get("all", ["false"])[0] not in ("1", "true", "True"):
            containers = [c for c in containers if c.get("State") == "running"]
        self.answer(200, containers)

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    Engine.containers_file = sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Engine).serve_forever()
