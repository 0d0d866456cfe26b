#!/usr/bin/env python3
r"""Stand-in for the product's shadow copy tool (vssTool2k3/xp/2k8_32/2k8_64.exe; copied to a machine
it runs as QHBVss.exe): for -s VOLUMES (C:\,D:\) it takes one shadow copy per volume: the volume's
files as they are now (those in its drive share's folder, C:\ in C$, none when it has none) copied
whole into the temp folder's Device/HarddiskVolumeShadowCopyN (N: the first number free), where the
munger reads the device HarddiskVolumeShadowCopyN. It writes vssTool.dat ("volume,snapshot device"
lines) and VSSTool.result ("0:") in its working folder, then holds the copies until a VssBreaker
file appears there (its line: the status for the writers) or -t seconds pass; it removes the copies
and the breaker and ends. A volume the machine does not have (WMI_STANDIN_VOLUMES, from the WMI
stand-in: "device ID|name;...") fails it: VSSTool.result "1:" and the error. Its log is vssTool.log."""
import getopt, os, re, shutil, sys, tempfile, time


def local(path):
    """A path of this machine as a path here (WMI_STANDIN_MAP, from the WMI stand-in: "C:\\Windows|/phys1/admin$;...")."""
    pairs = [pair.split('|') for pair in os.environ.get('WMI_STANDIN_MAP', '').split(';') if pair]
    path = next((here + '\\' + path[len(win):] for win, here in pairs if path.lower().startswith(win.lower())), path)
    return re.sub(r'[\\/]+', '/', path)


def shadow_copy(volume):
    """Copies the volume's files into a new shadow copy device; its name."""
    n = 1
    while True:
        device = os.path.join(tempfile.gettempdir(), 'Device', 'HarddiskVolumeShadowCopy%d' % n)
        try:
            os.makedirs(device)
            break
        except FileExistsError:
            n += 1
    if os.path.isdir(local(volume)):
        shutil.copytree(local(volume), device, symlinks=True, dirs_exist_ok=True)
    return device


opts = dict(getopt.getopt(sys.argv[1:], 's:t:m:')[0])
volumes = [v for v in opts.get('-s', '').split(',') if v]
names = [v.split('|')[1].lower() for v in os.environ.get('WMI_STANDIN_VOLUMES', '').split(';') if v]
with open('vssTool.log', 'a') as log:
    missing = [v for v in volumes if v.lower() not in names]
    if missing:
        log.write('no volume %s\n' % ','.join(missing))
        with open('VSSTool.result', 'w') as f:
            f.write('1:Volume %s not found\n' % ','.join(missing))
        sys.exit(1)
    devices = [shadow_copy(v) for v in volumes]
    with open('vssTool.dat.tmp', 'w') as f:
        for v, device in zip(volumes, devices):
            f.write('%s,\\\\?\\GLOBALROOT\\Device\\%s\n' % (v, os.path.basename(device)))
    os.replace('vssTool.dat.tmp', 'vssTool.dat')
    with open('VSSTool.result', 'w') as f:
        f.write('0:\n')
    log.write('snapshots of %s\n' % ','.join(volumes))
    end = time.time() + int(opts.get('-t', '300'))
    while not os.path.exists('VssBreaker') and time.time() < end:
        time.sleep(0.1)
    for device in devices:
        shutil.rmtree(device)
    if os.path.exists('VssBreaker'):
        log.write('released, status %s\n' % open('VssBreaker').read().strip())
        os.remove('VssBreaker')
    else:
        log.write('timed out\n')
