#!/usr/bin/env python3
"""Stand-in for the SelneNo cloud that BrideTra talks to, for running and testing it here.

A small HTTP+JSON server on 127.0.0.1 that does the work of the calls BrideTra makes: sign-in
(password check, branch choice, technician flag, session tokens), the branch's wired registers,
polling (keeps each register's last state, hands out the panel's config and waiting jobs) and
results (written as files). Its data is a folder:

  users.json      {"user": {"password": "...", "technician": false, "branches": ["id", ...]}}
  branches.json   {"id": {"name": "...", "devices": [{"serial", "name", "ip", "port",
                   "allowed", "message", "config": {RunnerOptions keys, "applicationNo"}}]}}
  jobs/*.json     a job each, for the register its "serial" names, until its result arrives
  results/        the results received, <jobId>.json (the job then moves to jobs/done/, unless it
                  came back "yarim-kaldi": the program runs that job again)
  state/          the last state each register polled, <serial>.json

Usage: server.py --port N --data FOLDER
"""
import argparse
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SESSIONS = {}  # token -> (user, branch id); a restart forgets them all
DATA = "."


def load(name, default):
    path = os.path.join(DATA, name)
    if not os.path.exists(path):
        return default
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(folder, name, value):
    os.makedirs(os.path.join(DATA, folder), exist_ok=True)
    with open(os.path.join(DATA, folder, name), "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False, indent=2)


def safe(name):
    return "".join(c for c in str(name) if c.isalnum() or c in "-_.")[:100] or "_"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps the client's connection open between calls, as HttpClient expects

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            value = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            value = None
        return value if isinstance(value, dict) else None

    def session(self):
        auth = self.headers.get("Authorization", "")
        return SESSIONS.get(auth[7:]) if auth.startswith("Bearer ") else None

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        path = self.path.split("?")[0].rstrip("/")
        routes = {("POST", "/api/auth/login"): self.login, ("GET", "/api/devices/wired"): self.devices,
                  ("POST", "/api/agent/poll"): self.poll, ("POST", "/api/agent/results"): self.results}
        body = self.body() if method == "POST" else {}  # read whole, so the kept connection stays in step
        handler = routes.get((method, path))
        if handler is None:
            return self.reply(404, {"message": "Bulunamadı: " + path})
        if handler != self.login and self.session() is None:
            return self.reply(401, {"message": "Oturum geçersiz; yeniden giriş yapın."})
        if body is None:
            return self.reply(400, {"message": "Gövde bir JSON nesnesi olmalı."})
        handler(body)

    def login(self, body):
        users = load("users.json", {})
        name = str(body.get("username") or "").strip()
        user = users.get(name)
        if user is None or user.get("password") != body.get("password"):
            return self.reply(401, {"message": "Kullanıcı adı ya da şifre hatalı."})
        branches = load("branches.json", {})
        mine = [b for b in user.get("branches", []) if b in branches]
        wanted = body.get("branchId")
        if not mine:
            return self.reply(403, {"message": "Bu kullanıcının şubesi yok."})
        if wanted is None and len(mine) > 1:
            return self.reply(200, {"requiresBranchSelection": True,
                                    "branches": [{"id": b, "name": branches[b]["name"]} for b in mine]})
        branch = wanted if wanted is not None else mine[0]
        if branch not in mine:
            return self.reply(403, {"message": "Bu şubeye yetkiniz yok."})
        token = secrets.token_hex(16)
        SESSIONS[token] = (name, branch)
        self.reply(200, {"token": token, "technician": bool(user.get("technician")), "username": name,
                         "branchId": branch, "branchName": branches[branch]["name"]})

    def branch_devices(self):
        return load("branches.json", {}).get(self.session()[1], {}).get("devices", [])

    def devices(self, body):
        self.reply(200, {"devices": [{"serial": d["serial"], "name": d.get("name", ""), "connection": "tcp",
                                      "ip": d.get("ip", ""), "port": d.get("port", 59000)}
                                     for d in self.branch_devices()]})

    def poll(self, body):
        serial = str(body.get("serial") or "")
        device = next((d for d in self.branch_devices() if d["serial"] == serial), None)
        if device is None:
            return self.reply(200, {"allowed": False, "message": "Bu şubede " + serial + " sicilli kablolu cihaz yok."})
        save("state", safe(serial) + ".json", body)
        job = None
        if device.get("allowed", True):
            folder = os.path.join(DATA, "jobs")
            for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
                path = os.path.join(folder, name)
                if not name.endswith(".json") or not os.path.isfile(path):
                    continue
                with open(path, encoding="utf-8") as f:
                    candidate = json.load(f)
                if candidate.get("serial") == serial:
                    job = candidate
                    break
        self.reply(200, {"allowed": device.get("allowed", True), "message": device.get("message", ""),
                         "config": device.get("config", {}), "job": job,
                         "device": {"serial": serial, "name": device.get("name", ""), "connection": "tcp",
                                    "ip": device.get("ip", ""), "port": device.get("port", 59000)},
                         "nextPollSeconds": device.get("nextPollSeconds", 5)})

    def results(self, body):
        job_id = str(body.get("jobId") or "")
        if not job_id:
            return self.reply(400, {"message": "jobId yok."})
        save("results", safe(job_id) + ".json", body)
        if body.get("outcome") == "yarim-kaldi":
            return self.reply(200, {"ok": True})
        folder = os.path.join(DATA, "jobs")
        for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
            path = os.path.join(folder, name)
            if name.endswith(".json") and os.path.isfile(path):
                with open(path, encoding="utf-8") as f:
                    if json.load(f).get("jobId") == job_id:
                        os.makedirs(os.path.join(folder, "done"), exist_ok=True)
                        os.replace(path, os.path.join(folder, "done", name))
        self.reply(200, {"ok": True})


def main():
    global DATA
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--data", required=True)
    args = parser.parse_args()
    DATA = args.data
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("SelneNo stand-in on http://127.0.0.1:%d/api/ (data %s)" % (args.port, DATA), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
