#!/usr/bin/env python3
"""Stand-in for the maker's update and statistics services, which are not part of these sources.

An HTTP proxy on 127.0.0.1 that takes CONNECT to updates.licensing.example and api.licensing.example
on port 443 only, ends the TLS itself with the certificate of make-certs.sh and serves:
  GET  /ApiUrls/update.txt          the base URL of the update service
  GET  /components/components       the LicenseServer component with the version given at start
  POST /statistic/addStatistic      appends the report to the statistics file as one JSON line
Anything else gets 404 with an ErrorModel body.

    python3 server.py CERT_FOLDER [--component-version 1.0.0.1] [--statistics FILE] [--port 0]
"""
import argparse
import json
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOSTS = ("updates.licensing.example", "api.licensing.example")


class ServiceHandler(BaseHTTPRequestHandler):
    """Serves the requests that come through a tunnel."""
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=b"", content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def not_found(self):
        error = {"Error": {"Message": f"Not found: {self.command} {self.path}"}, "StatusCode": 404}
        self.answer(404, json.dumps(error).encode())

    def do_GET(self):
        if self.path == "/ApiUrls/update.txt":
            self.answer(200, f"https://{HOSTS[0]}/".encode(), "text/plain")
        elif self.path == "/components/components":
            components = [{"ComponentType": "LicenseServer", "Version": self.server.options.component_version}]
            self.answer(200, json.dumps(components).encode())
        else:
            self.not_found()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path != "/statistic/addStatistic":
            return self.not_found()
        with open(self.server.options.statistics, "a", encoding="utf-8") as file:
            file.write(json.dumps(json.loads(body), ensure_ascii=False) + "\n")
        self.answer(200)


class ProxyHandler(BaseHTTPRequestHandler):
    """Opens the tunnels to the two hosts and refuses all else."""

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        if host not in HOSTS or port != "443":
            self.send_error(403, "Only the LanleTro services are served")
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        ServiceHandler(tls, self.client_address, self.server)
        tls.close()
        self.close_connection = True


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the LanleTro update and statistics services")
    parser.add_argument("cert_folder", help="the folder that make-certs.sh filled")
    parser.add_argument("--component-version", default="1.0.0.1", help="the LicenseServer version served")
    parser.add_argument("--statistics", default="statistics.jsonl", help="the file the reports go to")
    parser.add_argument("--port", type=int, default=0, help="the proxy's port (0: any free one)")
    options = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", options.port), ProxyHandler)
    server.options = options
    server.tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    server.tls.load_cert_chain(f"{options.cert_folder}/server.pem", f"{options.cert_folder}/server.key")
    print(f"http_proxy=http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
