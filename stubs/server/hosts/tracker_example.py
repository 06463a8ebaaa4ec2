"""Stand-in for the tracker host (tracker.example). Every hit and report (launch, install, scan
start and end, custom reports, errors) is recorded by the server's log, $STANDIN_STATE/requests.log,
and answered with a plain OK, except:

- the update check (leadTrackerId=5752): answers the newest version as JSON, the form
  AppUpdate.GetLatestVersion reads (id, url, tag, version, timestamp), from the data file
  tracker_update.json beside this module, or from $STANDIN_STATE/tracker_update.json when that
  exists (a run or a test can offer another version there);
- the update's setup file (/updates/NAME, the url of that answer): the data file's "setup" (a path
  relative to this folder), served with its size as Content-Length. With "served": N in the data
  file only its first N bytes are sent and the connection is closed (a transfer cut short); with
  "delay": S the answer comes after S seconds (a slow transfer); with "unannounced": true it is
  sent with no Content-Length, the connection closed after it.
"""
import json, os, time

HERE = os.path.dirname(os.path.abspath(__file__))
CHECK_TRACKER = "5752"


def update_data(req):
    path = os.path.join(req.state, "tracker_update.json")
    if not os.path.exists(path):
        path = os.path.join(HERE, "tracker_update.json")
    with open(path) as f:
        return json.load(f)


def handle(req):
    if req.path.endswith("tracker-action.jsp") and req.query.get("leadTrackerId") == CHECK_TRACKER:
        data = update_data(req)
        answer = {"id": data["id"], "url": "http://%s/updates/%s" % (req.host, os.path.basename(data["setup"])),
                  "tag": data["tag"], "version": data["version"], "timestamp": data["timestamp"]}
        return 200, "application/json", json.dumps(answer, separators=(",", ":")).encode()

    if req.path.startswith("/updates/"):
        data = update_data(req)
        if req.path != "/updates/" + os.path.basename(data["setup"]):
            return 404, "text/plain", b"no such file"
        with open(os.path.join(HERE, data["setup"]), "rb") as f:
            body = f.read()
        time.sleep(data.get("delay", 0))
        if "served" in data:
            return 200, "application/octet-stream", body[:data["served"]], len(body)
        if data.get("unannounced"):
            return 200, "application/octet-stream", body, None
        return 200, "application/octet-stream", body

    return 200, "text/plain", b"OK"
