#!/usr/bin/env python3
"""Licence-service stand-in for ArchiveWitness (a stub, not the real licensing service).

The real licensing service can't be had, so this small server speaks the protocol of
ArchiveWitness.Infrastructure.Licensing.HttpLicensingServiceClient on 127.0.0.1 and refuses every
licensing request: activation, trial, beta lease and deactivation get HTTP 403 with an error code
and no artifact, and a perpetual-status query answers "disabled". It never grants anything and holds
no signing key. GET v1/options reports what the service offers (no licence in it), so that the
program's licence dialog shows the actions that are then refused.

Usage: python3 licensing_service_stub.py [--port 5087] [--mode production|beta]
       (or the environment variables ARCHIVEWITNESS_LICENSING_STUB_PORT / _MODE)
Point the program at it with ARCHIVEWITNESS_LICENSING_URL=http://127.0.0.1:5087/
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

REFUSAL_MESSAGE = "This licensing service stand-in refuses every licensing request."
POST_PATHS = {"/v1/beta-lease", "/v1/trial", "/v1/activate", "/v1/deactivate"}


class Handler(BaseHTTPRequestHandler):
    server_version = "ArchiveWitnessLicensingStub/1"
    mode = "production"

    def _send(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _refuse(self, status=403):
        self._send(status, {"status": "refused", "artifact": None,
                            "errorCode": "refused", "errorMessage": REFUSAL_MESSAGE})

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == "/v1/options":
            beta = self.mode == "beta"
            self._send(200, {"mode": self.mode, "trialAvailable": not beta,
                             "betaIssuanceEnabled": beta})
        elif path == "/v1/perpetual-status":
            self._send(200, {"status": "disabled"})
        else:
            self._refuse(404)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        self._refuse(403 if urlsplit(self.path).path in POST_PATHS else 404)

    def log_message(self, format, *args):
        sys.stderr.write("licensing-stub: %s\n" % (format % args))


def main():
    parser = argparse.ArgumentParser(description="ArchiveWitness licence-service stand-in (refuses every request)")
    parser.add_argument("--port", type=int, default=int(os.environ.get("ARCHIVEWITNESS_LICENSING_STUB_PORT", "5087")))
    parser.add_argument("--mode", choices=["production", "beta"],
                        default=os.environ.get("ARCHIVEWITNESS_LICENSING_STUB_MODE", "production"))
    arguments = parser.parse_args()
    Handler.mode = arguments.mode
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    sys.stderr.write("licensing-stub: refusing every licensing request on http://127.0.0.1:%d/ (mode %s)\n"
                     % (server.server_address[1], arguments.mode))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
