"""Stand-in for the licence server (host license.example).

POST /license/validate with the form fields key, uuid and version answers the program's
License.Validate with a JSON object {"status": ..., "key": ...}. This stand-in knows no licence:
it refuses every key with {"status": "invalid"} (no date, no type), for any path and method.
The server's requests.log records each request with its form, so a run can read which key was
sent.
"""
import json


def handle(req):
    key = req.form.get("key", req.query.get("key", ""))
    return 200, "application/json", json.dumps({"status": "invalid", "key": key}).encode()
