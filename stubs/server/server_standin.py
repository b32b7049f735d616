#!/usr/bin/env python3
"""STAND-IN for GARRENO's own server (licences, updates, voice models), on 127.0.0.1 over HTTPS.

    server_standin.py --port 18443 --dir /tmp/garreno-server

At start it makes, in --dir: a self-signed certificate for 127.0.0.1 (cert.pem, key.pem), a
trust bundle of the system's CAs plus that certificate (trust.pem: point SSL_CERT_FILE at it so
that only that run trusts the stand-in), a stand-in installer and the voice-model archives.
The program is pointed at it with GARRENO_SERVER=https://127.0.0.1:18443.

- Every licence endpoint refuses, always: not valid, with an error message; the licence list is
  empty. Nothing a client sends makes a licence valid.
- /version.json names version 99.0.0 and the installer served at /download/garreno_setup.exe.
- /models/<name>.zip is a small voice-model archive (a folder with the model's file layout).
"""
import argparse, io, json, os, ssl, subprocess, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSED = "Licencja odrzucona przez serwer zastępczy (stand-in)"
MODELS = ("vosk-model-small-pl-0.22", "vosk-model-small-en-us-0.15")


def make_files(folder, port):
    os.makedirs(folder, exist_ok=True)
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-keyout", key, "-out", cert, "-subj", "/CN=127.0.0.1",
                    "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost"],
                   check=True, capture_output=True)
    system = [p for p in (ssl.get_default_verify_paths().cafile, "/etc/ssl/certs/ca-certificates.crt")
              if p and os.path.exists(p)]
    with open(os.path.join(folder, "trust.pem"), "w") as out:
        if system:
            out.write(open(system[0]).read())
        out.write(open(cert).read())
    installer = b"MZ" + b"GARRENO stand-in installer\n" * 12000
    files = {"/download/garreno_setup.exe": installer}
    for name in MODELS:
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w") as z:
            z.writestr(f"{name}/README", "Stand-in voice model archive.\n")
            z.writestr(f"{name}/conf/model.conf", "--sample-frequency=16000\n")
            z.writestr(f"{name}/am/final.mdl", os.urandom(4096))
        files[f"/models/{name}.zip"] = buf.getvalue()
    files["/version.json"] = json.dumps({
        "version": "99.0.0",
        "url": f"https://127.0.0.1:{port}/download/garreno_setup.exe",
        "changelog": "Stand-in release"}).encode()
    return cert, key, files


class Handler(BaseHTTPRequestHandler):
    files = {}

    def reply(self, status, body, kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path in self.files:
            kind = "application/json" if path.endswith(".json") else "application/octet-stream"
            self.reply(200, self.files[path], kind)
        else:
            self.reply(404, b'{"error":"not found"}')

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        path = self.path.split("?", 1)[0]
        answers = {
            "/api/licence_check.php": {"valid": False, "error": REFUSED},
            "/api/licence_v2.php": {"protocol": 2, "valid": False, "code": "REFUSED",
                                    "success": False, "error": REFUSED},
            "/api/list_licenses.php": {"success": False, "error": REFUSED, "licenses": []},
            "/api/deactivate_license.php": {"success": False, "message": REFUSED},
        }
        if path in answers:
            self.reply(200, json.dumps(answers[path]).encode())
        else:
            self.reply(404, b'{"error":"not found"}')

    def log_message(self, *args):
        pass


def main():
    ap = argparse.ArgumentParser(description="Stand-in server for GARRENO")
    ap.add_argument("--port", type=int, default=18443)
    ap.add_argument("--dir", default="/tmp/garreno-server")
    a = ap.parse_args()
    cert, key, Handler.files = make_files(a.dir, a.port)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    open(os.path.join(a.dir, "ready"), "w").close()
    server.serve_forever()


if __name__ == "__main__":
    main()
