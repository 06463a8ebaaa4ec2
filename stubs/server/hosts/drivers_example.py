"""Stand-in for the drivers database host drivers.example, answering from drivers_example.json.

GET  /api/driver?hwid=ID1;ID2;...  the latest driver for the first hardware id it knows (most
                                   specific first): {"found": true, "hwid", "name", "version",
                                   "date", "package", "image", "landing_image"}; an unknown device
                                   gets {"found": false, "error": "not found"}.
GET  /api/system?vendor=V&laptop=B the system image (and landing page image) for the maker.
POST /api/feedback                 records the feedback in $STANDIN_STATE/feedback.jsonl.
GET  /packages/NAME.zip            the driver package: setup.exe (the installer stand-in built in
                                   stubs/DriverInstaller) and driver.inf describing the driver.
GET  /images/...png                a small image.
"""
import base64, io, json, os, zipfile
from datetime import date

HERE = os.path.dirname(os.path.abspath(__file__))
BASE = "http://drivers.example"
INSTALLER = os.path.join(HERE, "..", "..", "DriverInstaller", "bin", "Debug", "setup.exe")
PNG = base64.b64decode("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==")


def load():
    with open(os.path.join(HERE, "drivers_example.json")) as f:
        return json.load(f)


def answer(obj, status=200):
    return status, "application/json", json.dumps(obj).encode()


def find_driver(data, hwids):
    known = {k.upper(): (k, v) for k, v in data["drivers"].items()}
    for hwid in hwids:
        if hwid.upper() in known:
            return known[hwid.upper()]
    return None, None


def inf_text(hwid, d):
    day = date.fromisoformat(d["date"])
    install = "[Install.NTamd64]\nCopyFiles=Driver.Files\n" + ("Reboot\n" if d.get("reboot") else "")
    return (
        "; driver.inf - %s\n\n[Version]\nSignature=\"$WINDOWS NT$\"\nClass=%s\nClassGuid=%s\n"
        "Provider=%%ProviderName%%\nDriverVer=%s,%s\n\n[Manufacturer]\n%%ProviderName%%=Models,NTamd64\n\n"
        "[Models.NTamd64]\n%%DeviceDesc%%=Install, %s\n\n%s\n[Strings]\nProviderName=\"%s\"\nDeviceDesc=\"%s\"\n"
        % (d["name"], d["class"], d["class_guid"], day.strftime("%m/%d/%Y"), d["version"], hwid, install,
           d["provider"], d["name"])).replace("\n", "\r\n")


def handle(req):
    data = load()
    if req.path == "/api/driver":
        hwids = [h for h in req.query.get("hwid", "").split(";") if h]
        hwid, d = find_driver(data, hwids)
        if d is None:
            return answer({"found": False, "error": "not found", "hwid": hwids[0] if hwids else ""})
        return answer({"found": True, "hwid": hwid, "name": d["name"], "version": d["version"], "date": d["date"],
                       "package": BASE + "/packages/" + d["package"], "image": BASE + d["image"],
                       "landing_image": BASE + d["landing_image"] if d.get("landing_image") else ""})
    if req.path == "/api/system":
        system = data["systems"].get(req.query.get("vendor", "").lower(), {})
        image = system.get("laptop" if req.query.get("laptop") == "true" else "desktop")
        return answer({"image": BASE + image if image else "", "landing_image": ""})
    if req.path == "/api/feedback" and req.method == "POST":
        with open(os.path.join(req.state, "feedback.jsonl"), "a") as f:
            f.write(json.dumps(req.form) + "\n")
        return answer({"recorded": True})
    if req.path.startswith("/packages/"):
        name = req.path[len("/packages/"):]
        for hwid, d in data["drivers"].items():
            if d["package"] == name:
                if not os.path.exists(INSTALLER):
                    return 503, "text/plain", b"the installer stand-in is not built (stubs/DriverInstaller)"
                buf = io.BytesIO()
                with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
                    z.write(INSTALLER, "setup.exe")
                    z.writestr("driver.inf", inf_text(hwid, d))
                return 200, "application/zip", buf.getvalue()
        return 404, "text/plain", b"no such package"
    if req.path.startswith("/images/"):
        return 200, "image/png", PNG
    return answer({"found": False, "error": "unknown request " + req.path}, 404)
