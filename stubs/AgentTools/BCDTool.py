#!/usr/bin/env python3
"""Stand-in for the product's boot configuration tool (BCDTool.exe): -a BYTES [-p] adds a boot entry
for the backup's system disk (BYTES before the boot volume, -p: one entry per partition), -r rolls
it back. It keeps the entry in BCDTool.conf and logs to BCDTool.log, in its working folder."""
import getopt, os, sys

opts = dict(getopt.getopt(sys.argv[1:], 'a:pr')[0])
with open('BCDTool.log', 'a') as log:
    if '-a' in opts:
        with open('BCDTool.conf', 'w') as f:
            f.write('%s%s\n' % (opts['-a'], ' portable' if '-p' in opts else ''))
        log.write('added entry: %s%s\n' % (opts['-a'], ' portable' if '-p' in opts else ''))
    elif os.path.exists('BCDTool.conf'):
        log.write('removed entry: %s\n' % open('BCDTool.conf').read().strip())
        os.remove('BCDTool.conf')
    else:
        log.write('no entry to remove\n')
        sys.exit(1)
