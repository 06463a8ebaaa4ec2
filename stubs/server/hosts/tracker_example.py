"""Stand-in for the tracker host: every hit and report is recorded by the server's log; each is
answered with a plain OK."""


def handle(req):
    return 200, "text/plain", b"OK"
