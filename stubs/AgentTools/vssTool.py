#!/usr/bin/env python3
r"""Stand-in for the product's shadow copy tool (vssTool2k3/xp/2k8_32/2k8_64.exe; copied to a machine
it runs as QHBVss.exe): for -s VOLUMES (C:\,D:\) it takes one snapshot per volume, writes
vssTool.dat ("volume,snapshot device" lines) and VSSTool.result ("0:") in its working folder, then
holds the snapshots until a VssBreaker file appears there (its line: the status for the writers) or
-t seconds pass; it removes the breaker and ends. Its log is vssTool.log."""
import getopt, os, sys, time

opts = dict(getopt.getopt(sys.argv[1:], 's:t:m:')[0])
volumes = [v for v in opts.get('-s', '').split(',') if v]
with open('vssTool.dat.tmp', 'w') as f:
    for n, v in enumerate(volumes, 1):
        f.write('%s,\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy%d\n' % (v, n))
os.replace('vssTool.dat.tmp', 'vssTool.dat')
with open('VSSTool.result', 'w') as f:
    f.write('0:\n')
with open('vssTool.log', 'a') as log:
    log.write('snapshots of %s\n' % ','.join(volumes))
    end = time.time() + int(opts.get('-t', '300'))
    while not os.path.exists('VssBreaker') and time.time() < end:
        time.sleep(0.1)
    if os.path.exists('VssBreaker'):
        log.write('released, status %s\n' % open('VssBreaker').read().strip())
        os.remove('VssBreaker')
    else:
        log.write('timed out\n')
