#!/usr/bin/env python3
"""Stand-in for Windows' diskshadow on a host, started through WMI (stubs/Wmi, Win32_Process.Create)
as "diskshadow.exe /s SCRIPT" from the host's system32 folder. It runs the script's shadow copy
commands on the persistent shadow copies that the file ShadowCopies in the machine's folder lists
(one "ID|volume|exposed name" a line; the WMI stand-in answers Win32_ShadowCopy from it):
"add volume VOLUME alias ALIAS", "create" (one copy per added volume), "expose %ALIAS% NAME" and
"delete shadows exposed NAME". Other commands (set, begin/end backup, writer ...) change nothing.
The machine's paths are mapped through WMI_STANDIN_MAP ("C:\\Windows|/hv1/admin$;...")."""
import os, sys, uuid

shares = sorted((e.split('|', 1) for e in os.environ['WMI_STANDIN_MAP'].split(';') if '|' in e), key=lambda s: -len(s[0]))


def local(path):
    for win, folder in shares:
        if path.lower().startswith(win.lower() + '\\'):
            return folder + path[len(win):].replace('\\', '/')
    sys.exit('diskshadow: no such path ' + path)


state = os.path.join(os.path.dirname(shares[0][1]), 'ShadowCopies')
copies = [l.split('|') for l in open(state).read().splitlines()] if os.path.exists(state) else []
added, made = {}, {}
for line in open(local(sys.argv[sys.argv.index('/s') + 1])).read().splitlines():
    w = line.split()
    cmd = [x.lower() for x in w]
    if cmd[:2] == ['add', 'volume'] and len(w) > 4:
        added[w[4]] = w[2]
    elif cmd[:1] == ['create']:
        for alias, volume in added.items():
            made[alias] = ['{%s}' % uuid.uuid4(), volume, '']
            copies.append(made[alias])
    elif cmd[:1] == ['expose'] and w[1].strip('%') in made:
        made[w[1].strip('%')][2] = w[2]
    elif cmd[:3] == ['delete', 'shadows', 'exposed']:
        copies = [c for c in copies if c[2].lower() != w[3].lower()]
with open(state + '.tmp', 'w') as f:
    f.write(''.join('|'.join(c) + '\n' for c in copies))
os.replace(state + '.tmp', state)
