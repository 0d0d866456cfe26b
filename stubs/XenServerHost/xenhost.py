#!/usr/bin/env python3
"""Stand-in for a XenServer host (the master of a pool): its XML-RPC management API.

Usage: xenhost.py PORT [DATA.json]   (listens on 127.0.0.1:PORT; data defaults to pool.json here)

Answers what XenWrapper (XenServer) calls, from the data file's objects:
session.login_with_password (refusing a user/password not in "users"), and CLASS.get_all_records
for every class the file holds. Answers take XenServer's form,
{Status: Success, Value: ...} or {Status: Failure, ErrorDescription: [code, ...]}.
Prints "ready" once it listens.
"""
import json
import os
import sys
import uuid
from xmlrpc.server import SimpleXMLRPCServer


def ok(value):
    return {"Status": "Success", "Value": value}


def fail(*description):
    return {"Status": "Failure", "ErrorDescription": list(description)}


class Host:
    def __init__(self, data):
        self.users = data["users"]
        self.objects = data["objects"]
        self.sessions = set()

    def _dispatch(self, method, params):
        if method == "session.login_with_password":
            if len(params) < 2 or self.users.get(params[0]) != params[1]:
                return fail("SESSION_AUTHENTICATION_FAILED", params[0] if params else "",
                            "Authentication failure")
            session = "OpaqueRef:" + str(uuid.uuid4())
            self.sessions.add(session)
            return ok(session)
        if not params or params[0] not in self.sessions:
            return fail("SESSION_INVALID", params[0] if params else "")
        cls, _, call = method.partition(".")
        objects = self.objects.get(cls)
        if objects is None:
            return fail("MESSAGE_METHOD_UNKNOWN", method)
        if call == "get_all_records":
            return ok(objects)
        return fail("MESSAGE_METHOD_UNKNOWN", method)


def main():
    port = int(sys.argv[1])
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "pool.json")
    with open(path) as f:
        data = json.load(f)
    server = SimpleXMLRPCServer(("127.0.0.1", port), logRequests=False)
    server.register_instance(Host(data))
    print("ready", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
