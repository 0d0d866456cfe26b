#!/usr/bin/env python3
"""Stand-in for the vendor's XenTool, the program that ABDDeploymentManager and
ABDDiagnosticManager start. It works on the product DB DBs/nimbusdb.db in its own folder (put or
copy it in the program's folder):
  xentool.py -a IMAGE -h HOST      imports the appliance image (abd_image row IMAGE) on the host
                                   (host row HOST): the image row gets the new template's uuid
  xentool.py -a IMAGE -h HOST -d   deletes it again: the image row's uuid is cleared
  xentool.py -p|-P -h HOST         the appliance diagnostic, full (-p) or quick (-P): reaches the
                                   SSH port of the appliance in the host's pool (22, or
                                   SSH_STANDIN_PORT as stubs/SharpSsh takes it)
A failure ends it with exit code 1 and its message where the caller reads it: the diagnostic's on
standard error (the diagnostic window judges failure from it), the image commands' on standard
output (ABDDeploymentManager's error text).
"""
import getopt
import os
import socket
import sqlite3
import sys
import uuid


def fail(message):
    print(message, file=sys.stdout if "-a" in sys.argv else sys.stderr)
    sys.exit(1)


def main():
    opts = dict(getopt.getopt(sys.argv[1:], "a:h:dpP")[0])
    db = sqlite3.connect(os.path.join(os.path.dirname(os.path.abspath(sys.argv[0])), "DBs", "nimbusdb.db"))
    host = db.execute("SELECT hostName, poolID FROM host WHERE hostID = ?", (opts["-h"],)).fetchone()
    if host is None:
        fail("Host %s not found" % opts["-h"])
    if "-a" in opts:
        if db.execute("SELECT id FROM abd_image WHERE id = ?", (opts["-a"],)).fetchone() is None:
            fail("ABD image %s not found" % opts["-a"])
        template = "" if "-d" in opts else str(uuid.uuid4())
        db.execute("UPDATE abd_image SET uuid = ? WHERE id = ?", (template, opts["-a"]))
        db.commit()
        print("ABD image %s %s on %s" % (opts["-a"], "deleted" if "-d" in opts else "imported as " + template, host[0]))
        return
    print("%s ABD diagnostic for host %s" % ("Quick" if "-P" in opts else "Full", host[0]))
    abd = db.execute("SELECT name, CASE WHEN publicIP != '' THEN publicIP ELSE ip END FROM appliance WHERE poolID = ?",
                     (host[1],)).fetchone()
    if abd is None:
        fail("No ABD in the pool of host %s" % host[0])
    try:
        socket.create_connection((abd[1], int(os.environ.get("SSH_STANDIN_PORT", 22))), 5).close()
    except OSError:
        fail("Failed to connect to ABD %s (%s)" % abd)
    print("ABD %s (%s) connection tested OK." % abd)


main()
