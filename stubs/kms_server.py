#!/usr/bin/env python3
"""Stand-in for the KMS server, which hands update jobs to kiosks: it answers the three calls of the
KMS client from the jobs it is given, and prints and appends to RECORD_FILE every call it receives.

Usage: kms_server.py PORT RECORD_FILE [KIOSK_ID,JOB_ID,JOB_DETAIL_ID,a/b/c/file.zip ...]
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

port, record_file = int(sys.argv[1]), sys.argv[2]
jobs = [dict(zip(("KioskID", "JobID", "JobDetailID", "FileName"), arg.split(",", 3))) for arg in sys.argv[3:]]


def record(line):
    print(line, flush=True)
    with open(record_file, "a") as f:
        f.write(line + "\n")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlsplit(self.path)
        query = {name: values[0] for name, values in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        call = url.path.rsplit("/", 1)[-1]
        if call == "getjob":
            answer = [{name: job[name] for name in ("JobID", "JobDetailID", "FileName")}
                      for job in jobs if job["KioskID"] == query.get("KioskID") and "Status" not in job]
            record("getjob KioskID=%s: %d pending" % (query.get("KioskID"), len(answer)))
        elif call == "updatejob":
            for job in jobs:
                if (job["JobID"], job["JobDetailID"]) == (query.get("JobID"), query.get("JobDetailID")):
                    job["Status"] = query.get("Status")
            record("updatejob " + url.query)
            answer = "OK"
        elif call == "kiosk_monitor":
            seen = json.loads(body)
            record("kiosk_monitor kioskType=%s kioskID=%s" % (seen["kioskType"], seen["kioskID"]))
            answer = "OK"
        else:
            self.send_error(404)
            return
        data = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
