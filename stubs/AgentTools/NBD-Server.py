#!/usr/bin/env python3
"""Stand-in for the product's block device server (NBD-Server.exe; copied to a machine it runs as
QSRepServer.exe): serves the device -d (a file) on 127.0.0.1, port -p, writing the blocks each
connection sends (offset, length, data) into it, until a qsnbdbreaker file appears in its working
folder (it removes it) or -t seconds pass without a connection. Its log is NBDServer.log. Paths of
the machine are mapped as the WMI stand-in says (WMI_STANDIN_MAP)."""
import getopt, os, re, socket, struct, sys, time


def local(path):
    """A path of this machine as a path here (WMI_STANDIN_MAP, from the WMI stand-in: "C:\\Windows|/phys1/admin$;...")."""
    pairs = [pair.split('|') for pair in os.environ.get('WMI_STANDIN_MAP', '').split(';') if pair]
    path = next((here + '\\' + path[len(win):] for win, here in pairs if path.lower().startswith(win.lower())), path)
    return re.sub(r'[\\/]+', '/', path)


def read(conn, n):
    data = b''
    while len(data) < n:
        part = conn.recv(n - len(data))
        if not part:
            return None
        data += part
    return data


opts = dict(getopt.getopt(sys.argv[1:], 'd:p:t:cP')[0])
device = local(opts['-d'])
server = socket.socket()
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind(('127.0.0.1', int(opts['-p'])))
server.listen(1)
server.settimeout(0.2)
with open('NBDServer.log', 'a') as log:
    log.write('serving %s on port %s\n' % (device, opts['-p']))
    idle = time.time() + int(opts.get('-t', '600'))
    while not os.path.exists('qsnbdbreaker') and time.time() < idle:
        try:
            conn = server.accept()[0]
        except socket.timeout:
            continue
        conn.settimeout(None)
        written = 0
        with open(device, 'r+b' if os.path.exists(device) else 'w+b') as f:
            head = read(conn, 12)
            while head:
                offset, length = struct.unpack('<QI', head)
                f.seek(offset)
                f.write(read(conn, length))
                written += length
                head = read(conn, 12)
        conn.close()
        log.write('wrote %d bytes\n' % written)
        idle = time.time() + int(opts.get('-t', '600'))
    if os.path.exists('qsnbdbreaker'):
        os.remove('qsnbdbreaker')
