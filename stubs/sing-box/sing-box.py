#!/usr/bin/env python3
"""Stand-in for sing-box (evleVex development and tests only).

It carries no real traffic: it checks the configuration, serves the Clash API selectors
(GET/PUT /proxies/<selector>), listens on each "mixed" inbound and answers CONNECT with 502,
and prints sing-box-like log lines until it is terminated. No TUN, no DNS.
"""
import json
import signal
import socketserver
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "1.11.4"
START = time.time()


def log(level, text):
    print("%s[%04d] %s" % (level, int(time.time() - START), text), flush=True)


def split_host_port(address, default_host="127.0.0.1"):
    host, _, port = address.rpartition(":")
    return (host.strip("[]") or default_host), int(port)


def load(path):
    with open(path, encoding="utf-8") as f:
        config = json.load(f)
    outbounds = config.get("outbounds", [])
    tags = [o.get("tag") for o in outbounds]
    if not isinstance(outbounds, list) or not all(tags) or len(set(tags)) != len(tags):
        raise ValueError("outbounds: every outbound needs a unique tag")
    selectors = {}
    for o in outbounds:
        if o.get("type") == "selector":
            missing = [m for m in o.get("outbounds", []) if m not in tags]
            if missing:
                raise ValueError("outbound/selector[%s]: outbound not found: %s" % (o["tag"], missing[0]))
            members = o.get("outbounds", [])
            selectors[o["tag"]] = {"all": members, "now": o.get("default") or (members[0] if members else "")}
    return config, selectors


def clash_handler(selectors, lock):
    class Handler(BaseHTTPRequestHandler):
        def log_message(self, *args):
            pass

        def reply(self, code, body=None):
            data = json.dumps(body).encode() if body is not None else b""
            self.send_response(code)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def selector(self):
            parts = self.path.split("?")[0].strip("/").split("/")
            if len(parts) != 2 or parts[0] != "proxies":
                return None, None
            from urllib.parse import unquote
            name = unquote(parts[1])
            return name, selectors.get(name)

        def do_GET(self):
            if self.path.split("?")[0].rstrip("/") == "/proxies":
                with lock:
                    return self.reply(200, {"proxies": {k: dict(v, type="Selector", name=k) for k, v in selectors.items()}})
            name, sel = self.selector()
            if sel is None:
                return self.reply(404, {"message": "resource not found"})
            with lock:
                self.reply(200, {"type": "Selector", "name": name, "now": sel["now"], "all": sel["all"]})

        def do_PUT(self):
            name, sel = self.selector()
            if sel is None:
                return self.reply(404, {"message": "resource not found"})
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
                target = body["name"]
            except (ValueError, KeyError):
                return self.reply(400, {"message": "body invalid"})
            if target not in sel["all"]:
                return self.reply(400, {"message": "Selector update error: not found"})
            with lock:
                sel["now"] = target
            log("INFO", "outbound/selector[%s]: selected %s" % (name, target))
            self.reply(204)

    return Handler


class MixedHandler(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline().decode("latin-1").strip()
        if not line:
            return
        while self.rfile.readline().strip():
            pass
        target = line.split(" ")[1] if " " in line else "?"
        log("INFO", "inbound/mixed[%s]: inbound connection to %s" % (self.server.tag, target))
        log("ERROR", "outbound: %s: stand-in carries no transport" % target)
        self.wfile.write(b"HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")


class MixedServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def serve(server):
    threading.Thread(target=server.serve_forever, daemon=True).start()


def run(path):
    try:
        config, selectors = load(path)
    except (OSError, ValueError) as error:
        log("FATAL", "decode config at %s: %s" % (path, error))
        return 1
    level = config.get("log", {}).get("level", "info")
    log("INFO", "sing-box stand-in %s started, log level %s" % (VERSION, level))
    lock = threading.Lock()
    try:
        controller = config.get("experimental", {}).get("clash_api", {}).get("external_controller")
        if controller:
            serve(ThreadingHTTPServer(split_host_port(controller), clash_handler(selectors, lock)))
            log("INFO", "clash-api: restful api listening at %s" % controller)
        for inbound in config.get("inbounds", []):
            if inbound.get("type") == "mixed":
                server = MixedServer((inbound.get("listen", "127.0.0.1"), inbound.get("listen_port", 0)), MixedHandler)
                server.tag = inbound.get("tag", "mixed")
                serve(server)
                log("INFO", "inbound/mixed[%s]: tcp server started at %s:%d" % ((server.tag,) + server.server_address[:2]))
            else:
                log("WARN", "inbound/%s[%s]: not available in the stand-in" % (inbound.get("type"), inbound.get("tag")))
    except OSError as error:
        log("FATAL", "start service: %s" % error)
        return 1
    for tag, sel in selectors.items():
        log("INFO", "outbound/selector[%s]: selected %s" % (tag, sel["now"]))
    stop = threading.Event()
    signal.signal(signal.SIGTERM, lambda *_: stop.set())
    signal.signal(signal.SIGINT, lambda *_: stop.set())
    while not stop.wait(1):
        pass
    log("INFO", "sing-box stand-in closed")
    return 0


def main(argv):
    if argv[:1] == ["version"]:
        print("sing-box version %s (evleVex stand-in)" % VERSION)
        return 0
    if argv[:1] == ["run"] and "-c" in argv and argv.index("-c") + 1 < len(argv):
        return run(argv[argv.index("-c") + 1])
    print("usage: sing-box version | run -c FILE", file=sys.stderr)
    return 2


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
