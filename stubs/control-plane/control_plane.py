#!/usr/bin/env python3
"""Stand-in for the evleVex control plane and VPN server (development and tests only).

Serves the control-plane protocol on 127.0.0.1: e-mail sign-in (the "mail" is a line with the
confirmation link on stdout), the signed profile envelope, and device inventory posts (logged).
It makes its RSA key pair at start and writes bootstrap.json where told. It also listens on the
profile's VPN endpoints and answers with an SSH banner, so the client's TCP and SSH probes reach
it; it carries no VPN traffic. Device sessions are kept in control-plane-sessions.json beside
bootstrap.json, so a restart of the stand-in keeps the client signed in.

usage: control_plane.py PORT --bootstrap FILE [--profile FILE] [--deny EMAIL ...] [--ttl SECONDS]
"""
import argparse
import base64
import datetime
import json
import re
import secrets
import socketserver
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlparse

from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa

EMAIL = re.compile(r"^[^@\s]+@[^@\s]+\.[^@\s]+$")


def b64_int(value):
    return base64.b64encode(value.to_bytes((value.bit_length() + 7) // 8, "big")).decode()


def iso(moment):
    return moment.strftime("%Y-%m-%dT%H:%M:%SZ")


class ControlPlane:
    def __init__(self, args):
        self.args = args
        self.key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        self.profile_text = Path(args.profile).read_text(encoding="utf-8")
        self.flows = {}
        self.state = Path(args.bootstrap).with_name("control-plane-sessions.json")
        self.sessions = json.loads(self.state.read_text(encoding="utf-8")) if self.state.exists() else {}
        self.lock = threading.Lock()
        self.url = "http://127.0.0.1:%d" % args.port

    def write_bootstrap(self):
        numbers = self.key.public_key().public_numbers()
        Path(self.args.bootstrap).write_text(json.dumps({
            "version": 1, "controlPlaneUrl": self.url,
            "rsaModulus": b64_int(numbers.n), "rsaExponent": b64_int(numbers.e)}), encoding="utf-8")

    def envelope(self):
        now = datetime.datetime.now(datetime.timezone.utc)
        issued, expires = iso(now), iso(now + datetime.timedelta(seconds=self.args.ttl))
        signed = (issued + "\n" + expires + "\n" + self.profile_text).encode("utf-8")
        signature = self.key.sign(signed, padding.PKCS1v15(), hashes.SHA256())
        return {"version": 1, "issuedAt": issued, "expiresAt": expires, "payload": self.profile_text,
                "signature": base64.b64encode(signature).decode()}


def handler(plane):
    class Handler(BaseHTTPRequestHandler):
        def log_message(self, fmt, *args):
            print("HTTP " + fmt % args, flush=True)

        def reply(self, code, body=None, content_type="application/json"):
            data = (json.dumps(body) if isinstance(body, (dict, list)) else (body or "")).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def body(self):
            try:
                return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
            except ValueError:
                return None

        def session(self):
            token = self.headers.get("Authorization", "")
            if not token.startswith("Bearer "):
                return None
            with plane.lock:
                return plane.sessions.get(token[7:])

        def do_GET(self):
            url = urlparse(self.path)
            query = parse_qs(url.query)
            if url.path == "/v1/auth/email/confirm":
                with plane.lock:
                    flow = plane.flows.get(query.get("flow", [""])[0])
                    ok = flow is not None and secrets.compare_digest(flow["link"], query.get("code", [""])[0])
                    if ok and flow["status"] == "pending":
                        flow["status"] = "approved"
                if not ok:
                    return self.reply(404, "Ссылка недействительна.", "text/plain; charset=utf-8")
                print("AUTH approved %s" % flow["email"], flush=True)
                return self.reply(200, "Вход подтверждён. Вернитесь в evleVex.", "text/plain; charset=utf-8")
            if url.path == "/v1/profile":
                session = self.session()
                if session is None or query.get("device_uid", [""])[0] != session["device_uid"]:
                    return self.reply(401, "device session unknown", "text/plain; charset=utf-8")
                if session["email"] in plane.args.deny:
                    print("PROFILE denied for %s" % session["email"], flush=True)
                    return self.reply(403, "account %s is not allowed" % session["email"], "text/plain; charset=utf-8")
                print("PROFILE served to %s" % session["email"], flush=True)
                return self.reply(200, plane.envelope())
            self.reply(404, {"error": "not found"})

        def do_POST(self):
            path = urlparse(self.path).path
            body = self.body()
            if body is None:
                return self.reply(400, {"error": "malformed JSON"})
            if path == "/v1/auth/email/start":
                email = str(body.get("email", "")).strip()
                if not EMAIL.match(email):
                    return self.reply(400, {"error": "malformed e-mail"})
                flow = {"id": secrets.token_hex(8), "claim": secrets.token_urlsafe(24), "link": secrets.token_urlsafe(16),
                        "email": email, "device_uid": str(body.get("device_uid", "")), "status": "pending",
                        "expires": time.time() + 900}
                with plane.lock:
                    plane.flows[flow["id"]] = flow
                print("MAIL to %s: %s/v1/auth/email/confirm?flow=%s&code=%s" % (email, plane.url, flow["id"], flow["link"]), flush=True)
                return self.reply(200, {"status": "pending", "flow_id": flow["id"], "claim_token": flow["claim"],
                                        "expires_in": 900, "poll_interval": 1})
            if path == "/v1/auth/email/claim":
                with plane.lock:
                    flow = plane.flows.get(str(body.get("flow_id", "")))
                    if flow is None or not secrets.compare_digest(flow["claim"], str(body.get("claim_token", ""))):
                        return self.reply(404, {"status": "unknown"})
                    if flow["status"] == "pending" and time.time() > flow["expires"]:
                        flow["status"] = "expired"
                    if flow["status"] != "approved":
                        return self.reply(200, {"status": flow["status"]})
                    token = secrets.token_urlsafe(32)
                    plane.sessions[token] = {"email": flow["email"], "device_uid": flow["device_uid"]}
                    plane.state.write_text(json.dumps(plane.sessions), encoding="utf-8")
                    del plane.flows[flow["id"]]
                name = flow["email"].split("@")[0]
                return self.reply(200, {"status": "approved", "device_uid": flow["device_uid"], "device_token": token,
                                        "account": {"uid": "acc-" + name, "display_name": name, "nickname": name,
                                                    "email": flow["email"], "provider": "email"}})
            if path == "/v1/devices/inventory":
                session = self.session()
                if session is None:
                    return self.reply(401, {"error": "device session unknown"})
                print("INVENTORY from %s device %s: %s" % (session["email"], body.get("device_uid"), json.dumps(body, ensure_ascii=False)), flush=True)
                self.send_response(204)
                self.end_headers()
                return
            self.reply(404, {"error": "not found"})

    return Handler


class BannerHandler(socketserver.BaseRequestHandler):
    def handle(self):
        self.request.sendall(b"SSH-2.0-evleVex_standin\r\n")
        self.request.settimeout(2)
        try:
            self.request.recv(256)
        except OSError:
            pass


class BannerServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="evleVex control-plane stand-in")
    parser.add_argument("port", type=int)
    parser.add_argument("--bootstrap", required=True, help="where to write bootstrap.json")
    parser.add_argument("--profile", default=str(Path(__file__).with_name("profile.json")))
    parser.add_argument("--deny", nargs="*", default=[], help="accounts whose profile requests get 403")
    parser.add_argument("--ttl", type=int, default=86400, help="lifetime of a signed profile in seconds")
    args = parser.parse_args()
    plane = ControlPlane(args)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), handler(plane))
    plane.url = "http://127.0.0.1:%d" % server.server_address[1]
    for address in sorted({(e["server"], e["port"]) for p in json.loads(plane.profile_text)["proxies"] for e in p.get("endpoints", [])}):
        banner = BannerServer(address, BannerHandler)
        threading.Thread(target=banner.serve_forever, daemon=True).start()
        print("VPN endpoint stand-in on %s:%d" % address, flush=True)
    plane.write_bootstrap()
    print("control plane on %s, bootstrap written to %s" % (plane.url, args.bootstrap), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
