#!/usr/bin/env python3
"""Stand-in for the backup appliance (ABD): the Linux VM that the code drives over SSH.

  appliance.py PORT DIR PASSWORD VMUUID
runs Debian's sshd on 127.0.0.1:PORT as the current user, its config and host key in DIR; Debian's
libnss_wrapper gives that sshd the appliance's login (user root, PASSWORD) from passwd and shadow
files in DIR, so nothing system-wide changes. Prints "ready" once it listens; sshd ends with it.
Clients reach it through SSH_STANDIN_PORT=PORT (stubs/SharpSsh).

Each command the code sends comes back here as sshd's forced command (appliance.py shell DIR).
The appliance's file system is the folder DIR/abd: every absolute path in the command is taken
into it, bash runs the command there, and DIR/abd is taken out of what it prints. A share
//HOST/SHARE that the appliance mounts is the folder DIR/net/HOST/SHARE.
The appliance's own programs are this file under their names:
  xenstore-read KEY      prints xenstore/KEY (vm: /vm/VMUUID)
  mount -t cifs -o .. //HOST/SHARE D   D becomes the share; umount D undoes it
  mount -o ro DEV D      DEV holds a tar archive (the stand-in's file system), unpacked into D
  munger                 a device (-d) in blocks of -k KB, each kept once in the data store (-p)
                         as blocks/SHA1, a disk's list as jobs/JOB/VM/DISK.rl: -m backs -d up,
                         -s TARGET copies -d onto TARGET, -r DISK restores onto -d, -o prints
                         the list of -d, -V the version; progress in /tmp/job.JOB.DISK
                         (-c, -e, -w, -H, -q, -b, -i, -P are taken and change nothing here)
  nbd-server PORT DEV    serves DEV on 127.0.0.1:PORT; nbd-client HOST PORT DEV links DEV and its
                         one partition DEVp1 to the served device; nbd-client -c DEV: its pid
  nbd-server-alike PORT CONF   serves the disk rebuilt from the backup list in CONF (LIST,DS,PASS)
  alike_bench -d DEV -b KB -s MB [-p DS]   times reading DEV and writing the data store
  killall NAME           ends the stand-in's NAME processes
  ethtool, rmmod, modprobe, M30-smb: nothing to do here
Processes left running (servers, nbd clients) end when DIR goes.
"""
import getopt
import glob
import hashlib
import os
import re
import shutil
import signal
import socket
import subprocess
import sys
import tarfile
import time

SELF = os.path.abspath(__file__)
REAL = {"bin": "ls mkdir ln cat echo rm", "usr/bin": "tr cut sync"}
OWN = {"bin": "mount umount killall", "sbin": "ethtool rmmod modprobe", "usr/bin": "xenstore-read",
       "usr/sbin": "munger mungerWrapper.sh alike_bench nbd-server-alike",
       "usr/local/sbin": "nbd-server nbd-client", "etc/init.disabled": "M30-smb"}
FOLDERS = "dev tmp run mnt share/devices share/samba proc/fs/cifs xenstore"
CONFIG = """ListenAddress 127.0.0.1
Port {port}
HostKey {d}/host_key
PidFile none
UsePAM no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
PermitRootLogin yes
StrictModes no
ForceCommand {self} shell {d}
"""
ROOT = os.environ.get("ABD_ROOT", "")


def write(path, text):
    with open(path, "w") as f:
        f.write(text)


def write_bytes(path, data):
    with open(path, "wb") as f:
        f.write(data)


def fail(message, code=1):
    sys.stderr.write(message + "\n")
    sys.exit(code)


def launch(port, d, password, vmuuid):
    d = os.path.abspath(d)
    root = d + "/abd"
    for folder in list(REAL) + list(OWN) + FOLDERS.split():
        os.makedirs(root + "/" + folder, exist_ok=True)
    for folder, names in REAL.items():
        for name in names.split():
            os.symlink(shutil.which(name), "%s/%s/%s" % (root, folder, name))
    for folder, names in OWN.items():
        for name in names.split():
            os.symlink(SELF, "%s/%s/%s" % (root, folder, name))
    write(root + "/xenstore/vm", "/vm/" + vmuuid)
    os.makedirs(d + "/net", exist_ok=True)
    subprocess.run(["ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", d + "/host_key"], check=True)
    crypted = subprocess.run(["openssl", "passwd", "-6", "-stdin"], input=password, capture_output=True,
                             text=True, check=True).stdout.strip()
    write(d + "/passwd", "root:x:%d:%d:appliance:%s:/bin/sh\nsshd:x:65534:65534::/run/sshd:/usr/sbin/nologin\n"
          % (os.getuid(), os.getgid(), root))
    write(d + "/group", "root:x:%d:\nnogroup:x:65534:\n" % os.getgid())
    write(d + "/shadow", "root:%s:19000:0:99999:7:::\n" % crypted)
    write(d + "/sshd_config", CONFIG.format(port=port, d=d, self=SELF))
    if os.getuid() == 0:
        os.makedirs("/run/sshd", exist_ok=True)  # sshd's privilege separation folder, as its service makes it
    env = dict(os.environ, LD_PRELOAD=glob.glob("/usr/lib/*/libnss_wrapper.so")[0], NSS_WRAPPER_PASSWD=d + "/passwd",
               NSS_WRAPPER_GROUP=d + "/group", NSS_WRAPPER_SHADOW=d + "/shadow")
    import ctypes
    prctl = ctypes.CDLL(None).prctl
    with open(d + "/sshd.log", "w") as log:
        sshd = subprocess.Popen(["/usr/sbin/sshd", "-D", "-e", "-f", d + "/sshd_config"], env=env, stderr=log,
                                preexec_fn=lambda: prctl(1, signal.SIGTERM))  # PR_SET_PDEATHSIG
    for _ in range(100):
        try:
            socket.create_connection(("127.0.0.1", port), 1).close()
            break
        except OSError:
            time.sleep(0.1)
    print("ready", flush=True)
    sys.exit(sshd.wait())


def shell(d):
    root = d + "/abd"
    path = ":".join(root + "/" + folder for folder in ("bin", "sbin", "usr/bin", "usr/sbin", "usr/local/sbin"))
    env = dict(os.environ, ABD_ROOT=root, ABD_NET=d + "/net", PATH=path + ":/usr/bin:/bin")
    command = re.sub(r"""(^|[\s"'<>])/""", lambda m: m.group(1) + root + "/", os.environ.get("SSH_ORIGINAL_COMMAND", ""))
    run = subprocess.run(["bash", "-c", command], cwd=root, env=env, capture_output=True)
    for data, out in ((run.stdout, sys.stdout.buffer), (run.stderr, sys.stderr.buffer)):
        out.write(data.replace(root.encode(), b""))
        out.flush()
    sys.exit(run.returncode)


def inside(path):
    """An appliance path in the appliance's folder."""
    return path if path.startswith(ROOT + "/") else ROOT + "/" + path.lstrip("/")


def device(name):
    return inside(name if "/" in name else "/dev/" + name)


def blocks(path, size):
    with open(path, "rb") as f:
        while True:
            block = f.read(size)
            if not block:
                return
            yield block


def daemon(name, key, work):
    """Runs work in a process of its own, known as NAME.KEY in /run, that outlives the command."""
    pid = os.fork()
    if pid:
        write("%s/run/%s.%s.pid" % (ROOT, name, key), str(pid))
        return
    os.setsid()
    null = os.open(os.devnull, os.O_RDWR)
    for fd in (0, 1, 2):
        os.dup2(null, fd)
    try:
        work()
    finally:
        os._exit(0)


def serve(name, port, path):
    """Hands the path of the served device to each client (one machine: the client links to it)."""
    listener = socket.socket()
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    try:
        listener.bind(("127.0.0.1", port))
    except OSError as e:
        fail("%s: %s" % (name, e.strerror))
    listener.listen()
    listener.settimeout(1)

    def work():
        clients = []
        while os.path.isdir(ROOT):
            try:
                client = listener.accept()[0]
                client.sendall((path + "\n").encode())
                clients.append(client)
            except socket.timeout:
                pass
    daemon(name, port, work)


def nbd_server(args):
    serve("nbd-server", int(args[0]), device(args[1]))


def nbd_server_alike(args):
    port, conf = int(args[0]), inside(args[1])
    size = int(args[args.index("--size-device") + 1])
    with open(conf) as f:
        listfile, ds = [inside(p) for p in f.read().strip().split(",")[:2]]
    if not os.path.isfile(listfile):
        fail("nbd-server-alike: no backup list " + listfile)
    image = conf + ".img"
    with open(image, "wb") as out:
        for h in open(listfile).read().split():
            with open("%s/blocks/%s" % (ds, h), "rb") as block:
                out.write(block.read())
        out.truncate(max(size, out.tell()))
    serve("nbd-server-alike", port, image)


def nbd_client(args):
    if args[0] == "-c":
        pidfile = "%s/run/nbd-client.%s.pid" % (ROOT, os.path.basename(args[1]))
        pid = open(pidfile).read() if os.path.exists(pidfile) else ""
        if pid and os.path.exists("/proc/" + pid):
            print(pid)
            return
        sys.exit(1)
    dev = device(args[2])
    try:
        conn = socket.create_connection((args[0], int(args[1])), 5)
    except OSError as e:
        fail("Error: Socket failed: " + e.strerror)
    path = conn.makefile().readline().strip()
    links = [dev, dev + "p1"]
    for link in links:
        if os.path.lexists(link):
            os.unlink(link)
        os.symlink(path, link)

    def hold():
        def stop(*_):
            for link in links:
                os.unlink(link)
            os._exit(0)
        signal.signal(signal.SIGTERM, stop)
        conn.settimeout(1)
        while os.path.isdir(ROOT):
            try:
                if not conn.recv(1):
                    break
            except socket.timeout:
                pass
    daemon("nbd-client", os.path.basename(dev), hold)
    size = os.path.getsize(path)
    print("Negotiation: ..size = %dMB\nbs=1024, sz=%d bytes" % (size >> 20, size))


def killall(args):
    pidfiles = glob.glob("%s/run/%s.*.pid" % (ROOT, args[-1]))
    for pidfile in pidfiles:
        try:
            os.kill(int(open(pidfile).read()), signal.SIGTERM)
        except ProcessLookupError:
            pass
        os.unlink(pidfile)
    if not pidfiles:
        fail(args[-1] + ": no process found")


def mount(args):
    opts, places = getopt.getopt(args, "t:o:")
    source, target = places[0], places[1].rstrip("/")
    if source[len(ROOT):].startswith("//"):
        share = os.environ["ABD_NET"] + "/" + source[len(ROOT):].strip("/")
        if not os.path.isdir(share):
            fail("mount error(2): No such file or directory", 32)
        if os.path.islink(target):
            os.unlink(target)
        elif os.path.isdir(target):
            os.rmdir(target)
        os.symlink(share, target)
    elif not tarfile.is_tarfile(source):
        fail("mount: %s: wrong fs type, bad option, bad superblock on %s, missing codepage or helper program, or "
             "other error." % (target[len(ROOT):], source[len(ROOT):]), 32)
    else:
        with tarfile.open(source) as fs:
            fs.extractall(target)


def umount(args):
    target = args[-1].rstrip("/")
    if not os.path.islink(target):
        fail("umount: %s: not mounted." % target[len(ROOT):], 32)
    os.unlink(target)
    os.mkdir(target)


def munger(args):
    try:
        opts = dict(getopt.getopt(args, "VmoqcbiPd:s:r:j:v:w:H:e:k:D:p:")[0])
    except getopt.GetoptError as e:
        fail("munger: " + str(e))
    if "-V" in opts:
        print("munger 1.0 (appliance stand-in)")
        return
    size = int(opts.get("-k", 512)) * 1024
    dev = device(opts["-d"])
    progress = "%s/tmp/job.%s.%s" % (ROOT, opts.get("-j"), opts.get("-D", 0))
    try:
        if "-o" in opts:
            print("\n".join(hashlib.sha1(block).hexdigest() for block in blocks(dev, size)))
            return
        ds = inside(opts["-p"])
        listfile = "%s/jobs/%s/%s/%s.rl" % (ds, opts["-j"], opts["-v"], opts.get("-r", opts.get("-D")))
        if "-r" in opts:
            hashes = open(listfile).read().split()
            with open(dev, "r+b" if os.path.exists(dev) else "wb") as out:
                for i, h in enumerate(hashes):
                    with open("%s/blocks/%s" % (ds, h), "rb") as block:
                        out.seek(i * size)
                        out.write(block.read())
                    write(progress, "%.2f" % (100.0 * (i + 1) / len(hashes)))
            return
        hashes, total = [], os.path.getsize(dev)
        target = open(device(opts["-s"]), "r+b") if "-s" in opts else None
        for i, block in enumerate(blocks(dev, size)):
            h = hashlib.sha1(block).hexdigest()
            if "-m" in opts and not os.path.exists("%s/blocks/%s" % (ds, h)):
                os.makedirs(ds + "/blocks", exist_ok=True)
                write_bytes("%s/blocks/%s" % (ds, h), block)
            if target:
                target.seek(i * size)
                if target.read(len(block)) != block:
                    target.seek(i * size)
                    target.write(block)
            hashes.append(h)
            write(progress, "%.2f" % (100.0 * (i * size + len(block)) / total))
        if target:
            target.close()
        if "-m" in opts:
            os.makedirs(os.path.dirname(listfile), exist_ok=True)
            write(listfile, "\n".join(hashes) + "\n")
    except OSError as e:
        fail("munger: %s: %s" % (e.strerror, (e.filename or "")[len(ROOT):]))
    finally:
        if os.path.exists(progress):
            os.unlink(progress)


def alike_bench(args):
    opts = dict(getopt.getopt(args, "nd:b:l:s:p:")[0])
    dev, size, limit = device(opts["-d"]), int(opts.get("-b", 512)) * 1024, int(opts.get("-s", 10)) << 20
    start, done = time.time(), 0
    for block in blocks(dev, size):
        done += len(block)
        if done >= limit:
            break
    took = max(time.time() - start, 1e-6)
    print("read %s: %d bytes, %.1f MB/s" % (opts["-d"][len(ROOT):], done, done / took / (1 << 20)))
    if "-p" in opts:
        start, test = time.time(), inside(opts["-p"]) + "/bench.tmp"
        with open(test, "wb") as f:
            f.write(os.urandom(limit))
        os.unlink(test)
        took = max(time.time() - start, 1e-6)
        print("write data store: %d bytes, %.1f MB/s" % (limit, limit / took / (1 << 20)))


def xenstore_read(args):
    path = ROOT + "/xenstore/" + args[0]
    if not os.path.isfile(path):
        fail("couldn't read path " + args[0])
    print(open(path).read())


TOOLS = {"xenstore-read": xenstore_read, "mount": mount, "umount": umount, "killall": killall,
         "munger": munger, "nbd-server": nbd_server, "nbd-server-alike": nbd_server_alike,
         "nbd-client": nbd_client, "alike_bench": alike_bench,
         "mungerWrapper.sh": lambda args: sys.exit(subprocess.call(["bash", "-c", args[0]]))}

if __name__ == "__main__":
    name = os.path.basename(sys.argv[0])
    if name in TOOLS:
        TOOLS[name](sys.argv[1:])
    elif name == "appliance.py" and sys.argv[1] == "shell":
        shell(sys.argv[2])
    elif name == "appliance.py":
        launch(int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4])
