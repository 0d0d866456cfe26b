#!/usr/bin/env python3
r"""Stand-in for the product's munger (munger.exe; copied to a machine it runs as QHybridAgent.exe).
It reads the device -d in blocks of -k KB: a file (a disk), a volume (\\?\Volume{...}) or a shadow
copy (a bare device name, HarddiskVolumeShadowCopyN, as vssTool names it); a volume or shadow copy
is the image of its files (a tar archive: a volume's files are those in its drive share's folder,
C:\ in C$, none when it has none; a shadow copy's those vssTool copied into the temp folder's
Device/NAME). A device that is not there fails the run. Then
  by default   writes <ds>/jobs/<j>/<v>/<D>.meta: "D,bytes read,bytes stored" (ds: -p, j: -j, v: -v);
  with -m      stores the device as <ds>/<v>/<D>.disk (stored: the blocks that differ from before);
  with -s PIPE sends its blocks (offset, length, data) through the replication client's pipe PIPE
               (a FIFO in the temp folder's pipe/ folder);
  with -o      writes the hash of each block to <D>.hcl instead (a change scan);
  with -r N    restores the stored disk N of VM -v onto the device instead.
It writes progress to job.<j>.<D>, the outcome to result.<D> ("0:" done, "1:" and the error) and
its log to QHB.log, in its working folder. Paths of the machine are mapped as the WMI stand-in says
(WMI_STANDIN_MAP); \\host\share\x is /host/share/x."""
import getopt, hashlib, io, os, re, struct, sys, tarfile, tempfile, time


def local(path):
    """A path of this machine as a path here (WMI_STANDIN_MAP, from the WMI stand-in: "C:\\Windows|/phys1/admin$;...")."""
    pairs = [pair.split('|') for pair in os.environ.get('WMI_STANDIN_MAP', '').split(';') if pair]
    path = next((here + '\\' + path[len(win):] for win, here in pairs if path.lower().startswith(win.lower())), path)
    return re.sub(r'[\\/]+', '/', path)


def read(device):
    """The device's content (see above); the machine's volumes are those WMI_STANDIN_VOLUMES lists ("device ID|name;...")."""
    volumes = {}
    for ident, name in (v.split('|') for v in os.environ.get('WMI_STANDIN_VOLUMES', '').split(';') if v):
        volumes[ident.rstrip('\\').lower()] = volumes[name.rstrip('\\').lower()] = name
    if not re.search(r'[\\/:]', device):
        folder = os.path.join(tempfile.gettempdir(), 'Device', device)
        if not os.path.isdir(folder):
            raise Exception('Cannot open device %s: no such shadow copy' % device)
    elif device.rstrip('\\').lower() in volumes:
        folder = local(volumes[device.rstrip('\\').lower()])
    elif os.path.isfile(local(device)):
        return open(local(device), 'rb').read()
    else:
        raise Exception('Cannot open device %s: not found' % device)
    image = io.BytesIO()
    with tarfile.open(fileobj=image, mode='w', format=tarfile.GNU_FORMAT) as tar:
        for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
            tar.add(os.path.join(folder, name), name)
    return image.getvalue()


def write(name, text):
    with open(name + '.tmp', 'w') as f:
        f.write(text)
    os.replace(name + '.tmp', name)


def blocks(data, size):
    return [(o, data[o:o + size]) for o in range(0, len(data), size)]


def main(o):
    size = int(o.get('-k', '512')) * 1024
    device = local(o['-d'])
    data = b'' if '-r' in o else read(o['-d'])
    disk, vm = o.get('-D', '0'), o.get('-v', '0')
    if '-o' in o:
        write(disk + '.hcl', ''.join('%d,%s\n' % (off, hashlib.md5(b).hexdigest()) for off, b in blocks(data, size)))
        return
    stored_disk = os.path.join(local(o.get('-p', '')), vm, (o['-r'] if '-r' in o else disk) + '.disk')
    if '-r' in o:
        if not os.path.isfile(stored_disk):
            raise Exception('No stored data for disk %s of VM %s' % (o['-r'], vm))
        with open(device, 'wb') as f:
            f.write(open(stored_disk, 'rb').read())
        return
    stored = 0
    if '-m' in o:
        before = open(stored_disk, 'rb').read() if os.path.isfile(stored_disk) else b''
        stored = sum(len(b) for off, b in blocks(data, size) if before[off:off + len(b)] != b)
        os.makedirs(os.path.dirname(stored_disk), exist_ok=True)
        with open(stored_disk, 'wb') as f:
            f.write(data)
    if '-s' in o:
        pipe = os.path.join(tempfile.gettempdir(), 'pipe', o['-s'])
        for _ in range(100):
            if os.path.exists(pipe):
                break
            time.sleep(0.1)
        else:
            raise Exception('Could not open pipe ' + o['-s'])
        with open(pipe, 'wb') as p:
            for off, b in blocks(data, size):
                p.write(struct.pack('<QI', off, len(b)) + b)
    meta = os.path.join(local(o.get('-p', '')), 'jobs', o.get('-j', '0'), vm)
    os.makedirs(meta, exist_ok=True)
    write(os.path.join(meta, disk + '.meta'), '%s,%d,%d\n' % (disk, len(data), stored))


if __name__ == '__main__':
    opts = dict(getopt.getopt(sys.argv[1:], 'qcmxzbolj:v:d:p:U:F:u:f:D:M:B:H:w:k:s:r:e:')[0])
    disk = opts.get('-D', '0')
    with open('QHB.log', 'a') as log:
        log.write(' '.join(k + v for k, v in opts.items() if k not in ('-U', '-F', '-u', '-f')) + '\n')
        try:
            main(opts)
            write('job.%s.%s' % (opts.get('-j', '0'), disk), '100.00\n')
            write('result.' + disk, '0:\n')
        except Exception as e:
            log.write('failed: %s\n' % e)
            write('result.' + disk, '1:%s\n' % e)
            sys.exit(1)
