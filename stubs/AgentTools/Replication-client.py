#!/usr/bin/env python3
"""Stand-in for the product's replication client (Replication-client.exe; copied to a machine it runs
as CALRERIA.exe): makes the pipe -d (a FIFO in the temp folder's pipe/ folder), connects to the
block device server at -s, port -p (trying for 10 seconds), and passes on what the munger writes
into the pipe, until a repbreaker file appears in its working folder; it then sends what is left,
removes the breaker and ends. When a munger closes the pipe, its device is done: the connection is
closed, and the next munger's data goes over a new one to the server then listening (one a device). Its log is RepClient.log."""
import getopt, os, select, socket, sys, tempfile, time

opts = dict(getopt.getopt(sys.argv[1:], 'd:s:p:cP')[0])
pipe = os.path.join(tempfile.gettempdir(), 'pipe', opts['-d'])
os.makedirs(os.path.dirname(pipe), exist_ok=True)
if os.path.exists(pipe):
    os.remove(pipe)


def connect(log):
    for attempt in range(50):
        try:
            return socket.create_connection((opts['-s'], int(opts['-p'])), 10)
        except OSError as e:
            error = e
            time.sleep(0.2)
    log.write('cannot reach %s:%s: %s\n' % (opts['-s'], opts['-p'], error))
    sys.exit(1)


with open('RepClient.log', 'a') as log:
    target = connect(log)
    os.mkfifo(pipe)
    fd = os.open(pipe, os.O_RDONLY | os.O_NONBLOCK)
    sent = 0
    while True:
        stop = os.path.exists('repbreaker')
        if select.select([fd], [], [], 0.1)[0]:
            data = os.read(fd, 65536)
            if data:
                target = target or connect(log)
                target.sendall(data)
                sent += len(data)
                continue
            if target:
                target.close()
                target = None
            time.sleep(0.05)
        if stop:
            break
    os.close(fd)
    os.remove(pipe)
    if target:
        target.close()
    log.write('passed on %d bytes from %s\n' % (sent, opts['-d']))
    os.remove('repbreaker')
