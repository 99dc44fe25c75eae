"""Stand-in for the LoginAuto Pro backend (started by SetupForm.PrewarmBackend, stopped by
StopOldBackendBeforeInstall): serves --port on 127.0.0.1, answers GET with its status and exits
on POST /api/system/shutdown."""
import argparse, json, os, threading
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self, body):
        data = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer({"status": "running", "pid": os.getpid()})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/system/shutdown":
            self.send_error(404)
            return
        self.answer({"status": "shutting down"})
        threading.Thread(target=self.server.shutdown).start()


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=int(os.environ.get("LOGINAUTO_PORT", "18950")))
    parser.add_argument("--no-window", action="store_true")
    HTTPServer(("127.0.0.1", parser.parse_args().port), Handler).serve_forever()
