#!/usr/bin/env python3
"""Stand-in for the product's support website: the HTTPS feedback endpoint the program posts to.

POST /api/feedback takes the program's FeedbackSubmission JSON, checks it the way the program
builds it and stores every accepted report as one line of reports.jsonl in the data folder; the
answer is the receipt {"reference": "..."}. Anything else is 404.
Usage: server.py <port> <cert.pem> <key.pem> <data-folder>
"""
import json
import os
import ssl
import sys
import uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KINDS = {"error", "suggestion"}


def check(report):
    """Returns the problem with a submission, or None when it can be stored."""
    if not isinstance(report, dict):
        return "the body is not a JSON object"
    try:
        uuid.UUID(str(report.get("clientReportId")))
    except ValueError:
        return "clientReportId is not a GUID"
    if not str(report.get("clientId") or "").strip():
        return "clientId is missing"
    if report.get("kind") not in KINDS:
        return "kind must be error or suggestion"
    description = report.get("description")
    if not isinstance(description, str) or not 10 <= len(description.strip()) <= 4000:
        return "description must have 10 to 4000 characters"
    contact = report.get("contact")
    if contact is not None and (not isinstance(contact, str) or len(contact) > 254):
        return "contact is too long"
    if report["kind"] == "error" and not report.get("area"):
        return "an error report names its area"
    return None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/feedback":
            self.send_error(404)
            return
        try:
            report = json.loads(self.body())
        except (ValueError, UnicodeDecodeError):
            report = None
        problem = check(report)
        if problem:
            self.answer(400, {"error": problem})
            return
        reference = "FB-" + uuid.uuid4().hex[:8].upper()
        stored = {"reference": reference, "receivedAt": datetime.now(timezone.utc).isoformat(), "report": report}
        with open(os.path.join(self.server.data, "reports.jsonl"), "a", encoding="utf-8") as file:
            file.write(json.dumps(stored) + "\n")
        self.answer(200, {"reference": reference})

    def body(self):
        """The request body, sent with a length or in chunks (as .NET's JSON content is)."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port, cert, key, data = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.data = data
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
