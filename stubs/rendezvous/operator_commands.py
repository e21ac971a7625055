# Stand-in for the operator commands of a rendezvous server (the SSH forced command's answers to
# an operator): storage, fbzstart/fbzstop/fbzdeadline, getlog, the recordings and file-transfer
# lists and downloads, cook/abort-cooking/delete, accessmode and disclaimer.
#
# rendezvous-server imports this module for a command it does not handle itself and calls
# handle(args, state_dir, out). Everything is kept in state_dir/operator.json (created with a small
# example site when missing); commands that change something write it back. Replies are written
# to out (binary stdout), errors to stderr with exit code 1.
#
# operator.json:
#   {"version": "7.3", "session_seconds": 3600, "cook_step": 50,
#    "fbzs": [{"id": 7, "name": "...", "description": "...", "connected": false, "deadline": null,
#              "log": "...",
#              "fusers": [{"id": "3", "name": "alice", "connected": false}],
#              "forwardings": [{"id": "12", "name": "Panel", "fusername": "...", "fuserdesc": "...",
#                               "port": 5900, "open": true, "recording": true, "share": "rw",
#                               "vncport": 5901, "accesscontrol": true, "access": {"3": "view-only"},
#                               "disclaimer": {"text": "...", "data": "<base64>", "mime": "application/pdf"}}]}],
#    "recordings": [{"id": "r1", "fbz": 7, "state": "complete", "start": <epoch>, "stop": <epoch>,
#                    "wsystem": "HMI01", "videotype": "webm", "raw": "...", "video": null,
#                    "progress": 0, "error": null}],
#    "transfers": [{"id": "t1", "fbz": 7, "filename": "in/report.txt", "state": "done",
#                   "date": <epoch>, "operation": "upload", "data": "..."}]}
# Recording states: "incomplete", "complete" (raw only), "cooking", "cooked". Each recordings
# listing advances a running conversion by cook_step percent; at 100 the video is the raw data.
# A session started with -r is recorded (incomplete until it stops). Times in the state are Unix
# seconds; the XML gives them so from version 1.1 on, as local time text before.

import fcntl
import json
import os
import sys
import time
import urllib.parse
import xml.etree.ElementTree as ET

STATE_FILE = "operator.json"

ACCESS = {"full": "full access", "view": "view-only"}

COMMANDS = ("storage", "fbzstart", "fbzstop", "fbzdeadline", "getlog", "list", "getxfer", "rawfile",
            "cookedfile", "cook", "abort-cooking", "delete", "accessmode", "disclaimer")


def _default_state():
    now = int(time.time())
    return {
        "version": "7.3",
        "session_seconds": 3600,
        "cook_step": 50,
        "fbzs": [{
            "id": 7, "name": "Plant A", "description": "Example site", "connected": False,
            "deadline": None, "log": "",
            "fusers": [{"id": "3", "name": "alice", "connected": False}],
            "forwardings": [{
                "id": "12", "name": "Panel", "fusername": "Panel", "fuserdesc": "HMI panel",
                "port": 5900, "open": True, "recording": True, "share": "rw", "vncport": 5901,
                "accesscontrol": True, "access": {"3": "view-only"},
                "disclaimer": {"text": "This session is recorded.", "data": "", "mime": "application/pdf"}}]}],
        "recordings": [{
            "id": "r1", "fbz": 7, "state": "complete", "start": now - 3600, "stop": now - 3000,
            "wsystem": "HMI01", "videotype": "webm", "raw": "FBS 001.000\n", "video": None,
            "progress": 0, "error": None}],
        "transfers": [{
            "id": "t1", "fbz": 7, "filename": "in/report.txt", "state": "done", "date": now - 600,
            "operation": "upload", "data": "report\n"}],
    }


class CommandError(Exception):
    pass


def _date(state, epoch):
    """From API 1.1 on seconds since 1970 UTC, before that the server's local time as text."""
    if state.get("version", "7.3") in ("1.0",):
        return time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(epoch))
    return str(int(epoch))


def _bool(value):
    return "true" if value else "false"


def _sub(parent, name, text):
    el = ET.SubElement(parent, name)
    el.text = str(text)
    return el


def _xml(root):
    return ET.tostring(root, encoding="unicode").encode("utf-8") + b"\n"


def _fbz(state, fbzid):
    for fbz in state["fbzs"]:
        if str(fbz["id"]) == fbzid:
            return fbz
    raise CommandError("unknown FBZ %s" % fbzid)


def _forwarding(fbz, fwdid):
    for fwd in fbz["forwardings"]:
        if fwd["id"] == fwdid:
            return fwd
    raise CommandError("unknown forwarding %s in FBZ %s" % (fwdid, fbz["id"]))


def _find(items, itemid, what):
    for item in items:
        if item["id"] == itemid:
            return item
    raise CommandError("unknown %s %s" % (what, itemid))


def _new_id(state):
    ids = set(item["id"] for item in state["recordings"] + state["transfers"])
    n = 1
    while "r%d" % n in ids:
        n += 1
    return "r%d" % n


def _log(fbz, text):
    fbz["log"] = fbz.get("log", "") + "%s %s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), text)


def _storage(state):
    root = ET.Element("STORAGE", VERSION=state.get("version", "7.3"))
    for fbz in state["fbzs"]:
        f = ET.SubElement(root, "FBZ", ID=str(fbz["id"]))
        _sub(f, "NAME", fbz["name"])
        _sub(f, "DESCRIPTION", fbz.get("description", ""))
        _sub(f, "CONNECTED", _bool(fbz.get("connected")))
        if fbz.get("connected") and fbz.get("deadline"):
            _sub(f, "DEADLINE", _date(state, fbz["deadline"]))
        for fuser in fbz.get("fusers", []):
            u = ET.SubElement(f, "FUSER", ID=fuser["id"])
            _sub(u, "NAME", fuser["name"])
            _sub(u, "CONNECTED", _bool(fuser.get("connected")))
        for fwd in fbz.get("forwardings", []):
            w = ET.SubElement(f, "FORWARDING", ID=fwd["id"])
            _sub(w, "NAME", fwd["name"])
            if fwd.get("fusername"):
                _sub(w, "FUSERNAME", fwd["fusername"])
            _sub(w, "FUSERDESC", fwd.get("fuserdesc", ""))
            _sub(w, "PORT", fwd["port"])
            _sub(w, "OPEN", _bool(fwd.get("open")))
            _sub(w, "RECORDING", _bool(fwd.get("recording")))
            if fwd.get("share"):
                _sub(w, "SHARE", fwd["share"])
            if fwd.get("vncport") and fbz.get("connected"):
                _sub(w, "VNCPORT", fwd["vncport"])
            _sub(w, "ACCESSCONTROL", _bool(fwd.get("accesscontrol")))
            for fuserid, access in sorted(fwd.get("access", {}).items()):
                a = ET.SubElement(w, "FUSER", ID=fuserid)
                _sub(a, "ACCESS", access)
    return _xml(root)


def _recordings(state, fbz):
    root = ET.Element("RECORDINGS", VERSION=state.get("version", "7.3"))
    for rec in state["recordings"]:
        if rec["fbz"] != fbz["id"]:
            continue
        if rec["state"] == "cooking":
            rec["progress"] = min(100, rec.get("progress", 0) + state.get("cook_step", 50))
            if rec["progress"] == 100:
                rec["state"] = "cooked"
                rec["video"] = rec["raw"]
        r = ET.SubElement(root, "RECORDING", ID=rec["id"])
        _sub(r, "STATE", rec["state"])
        _sub(r, "START", _date(state, rec["start"]))
        _sub(r, "STOP", _date(state, rec["stop"]))
        _sub(r, "DURATION", rec["stop"] - rec["start"])
        _sub(r, "RAWSIZE", len(rec["raw"].encode("utf-8")))
        _sub(r, "VIDEOSIZE", len((rec.get("video") or "").encode("utf-8")))
        _sub(r, "WSYSTEM", rec["wsystem"])
        _sub(r, "PROGRESS", rec.get("progress", 0))
        _sub(r, "VIDEOTYPE", rec["videotype"])
        if rec.get("error"):
            e = ET.SubElement(r, "CONVERROR")
            for lang, text in rec["error"].items():
                _sub(e, lang, text)
    return _xml(root)


def _transfers(state, fbz):
    root = ET.Element("TRANSFERS", VERSION=state.get("version", "7.3"))
    for xfer in state["transfers"]:
        if xfer["fbz"] != fbz["id"]:
            continue
        t = ET.SubElement(root, "TRANSFER", ID=xfer["id"])
        _sub(t, "STATE", xfer["state"])
        _sub(t, "SIZE", len(xfer["data"].encode("utf-8")))
        _sub(t, "DATE", _date(state, xfer["date"]))
        _sub(t, "FILENAME", urllib.parse.quote_plus(xfer["filename"], safe="/", encoding="latin-1"))
        _sub(t, "OPERATION", xfer["operation"])
    return _xml(root)


def _run(args, state):
    """Returns (reply bytes, state changed) for a known command, None for an unknown one."""
    cmd = args[0] if args else ""
    if cmd == "storage" and len(args) == 1:
        return _storage(state), False

    if cmd == "fbzstart" and len(args) >= 2 and all(a in ("-r", "-s", "-f") for a in args[1:-1]):
        fbz = _fbz(state, args[-1])
        if fbz.get("connected"):
            raise CommandError("FBZ %s is already connected" % fbz["id"])
        fbz["connected"] = True
        fbz["deadline"] = int(time.time()) + state.get("session_seconds", 3600)
        fbz["options"] = args[1:-1]
        for fuser in fbz.get("fusers", []):
            fuser["connected"] = True
        if "-r" in args:
            # A recorded session is listed as incomplete until it stops.
            state["recordings"].append({
                "id": _new_id(state), "fbz": fbz["id"],
                "state": "incomplete", "start": int(time.time()), "stop": int(time.time()),
                "wsystem": fbz["name"], "videotype": "webm", "raw": "", "video": None,
                "progress": 0, "error": None})
        _log(fbz, "session started %s" % " ".join(args[1:-1]))
        return b"", True

    if cmd == "fbzstop" and len(args) == 2:
        fbz = _fbz(state, args[1])
        if not fbz.get("connected"):
            raise CommandError("FBZ %s is not connected" % fbz["id"])
        fbz["connected"] = False
        fbz["deadline"] = None
        fbz["options"] = []
        for fuser in fbz.get("fusers", []):
            fuser["connected"] = False
        for rec in state["recordings"]:
            if rec["fbz"] == fbz["id"] and rec["state"] == "incomplete":
                rec["state"] = "complete"
                rec["stop"] = int(time.time())
                rec["raw"] = "FBS 001.000\n"
        _log(fbz, "session stopped")
        return b"", True

    if cmd == "fbzdeadline" and len(args) == 3:
        fbz = _fbz(state, args[1])
        try:
            seconds = int(args[2])
        except ValueError:
            raise CommandError("bad number of seconds: %s" % args[2])
        if not fbz.get("connected"):
            raise CommandError("FBZ %s is not connected" % fbz["id"])
        fbz["deadline"] = int(time.time()) + seconds
        _log(fbz, "deadline set to %s" % time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(fbz["deadline"])))
        return b"", True

    if cmd == "getlog" and len(args) == 2:
        return _fbz(state, args[1]).get("log", "").encode("utf-8"), False

    if cmd == "list" and len(args) == 3 and args[1] == "xml":
        return _recordings(state, _fbz(state, args[2])), True
    if cmd == "list" and len(args) == 4 and args[1:3] == ["xml", "xfer"]:
        return _transfers(state, _fbz(state, args[3])), False

    if cmd == "getxfer" and len(args) == 2:
        return _find(state["transfers"], args[1], "transfer")["data"].encode("utf-8"), False

    if cmd in ("rawfile", "cookedfile") and len(args) == 2:
        rec = _find(state["recordings"], args[1], "recording")
        if cmd == "rawfile":
            return rec["raw"].encode("utf-8"), False
        if rec["state"] != "cooked":
            raise CommandError("recording %s is not converted" % rec["id"])
        return rec["video"].encode("utf-8"), False

    if cmd == "cook" and len(args) == 2:
        rec = _find(state["recordings"], args[1], "recording")
        if rec["state"] != "complete":
            raise CommandError("recording %s cannot be converted (%s)" % (rec["id"], rec["state"]))
        rec["state"] = "cooking"
        rec["progress"] = 0
        return b"", True

    if cmd == "abort-cooking" and len(args) == 2:
        rec = _find(state["recordings"], args[1], "recording")
        if rec["state"] != "cooking":
            raise CommandError("recording %s is not being converted" % rec["id"])
        rec["state"] = "complete"
        rec["progress"] = 0
        return b"", True

    if cmd == "delete" and len(args) == 2:
        for key in ("recordings", "transfers"):
            for item in state[key]:
                if item["id"] == args[1]:
                    state[key].remove(item)
                    return b"", True
        raise CommandError("unknown recording or transfer %s" % args[1])

    if cmd == "accessmode" and len(args) == 5:
        if args[1] not in ACCESS:
            raise CommandError("bad access mode: %s" % args[1])
        fwd = _forwarding(_fbz(state, args[2]), args[3])
        access = fwd.setdefault("access", {})
        if args[4] == "maintainers":
            targets = list(access)
        elif args[4].startswith("FUSER_") and args[4][6:] in access:
            targets = [args[4][6:]]
        else:
            raise CommandError("unknown maintainer %s" % args[4])
        for fuserid in targets:
            access[fuserid] = ACCESS[args[1]]
        return b"", True

    if cmd == "disclaimer" and len(args) == 4 and args[1] in ("text", "data", "mime"):
        fwd = _forwarding(_fbz(state, args[2]), args[3])
        return fwd.get("disclaimer", {}).get(args[1], "").encode("utf-8"), False

    return None


def handle(args, state_dir, out):
    if not args or args[0] not in COMMANDS:
        return None
    path = os.path.join(state_dir, STATE_FILE)
    with open(os.path.join(state_dir, STATE_FILE + ".lock"), "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        if os.path.exists(path):
            with open(path, encoding="utf-8") as f:
                state = json.load(f)
        else:
            state = _default_state()
            with open(path, "w", encoding="utf-8") as f:
                json.dump(state, f, indent=1)
        try:
            result = _run(args, state)
        except CommandError as e:
            sys.stderr.write("%s: %s\n" % (args[0], e))
            return 1
        if result is None:
            return None
        reply, changed = result
        if changed:
            with open(path + ".tmp", "w", encoding="utf-8") as f:
                json.dump(state, f, indent=1)
            os.replace(path + ".tmp", path)
    out.write(reply)
    out.flush()
    return 0
