#!/usr/bin/env python3
"""Which of the files out of the build could come in together: starting from every source, drop each
file with an error under tools/rc.sh and check again, until what is left binds with no error.
Prints the files that would come in and, per round, what was dropped (the blockers come first).
usage: python3 tools/ring.py [--keep-out REGEX]   (REGEX: files to leave out from the start)"""
import os, re, subprocess, sys
top = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
proj = os.path.join(top, '002_TradeApp')
keep = sys.argv[sys.argv.index('--keep-out') + 1] if '--keep-out' in sys.argv else None
props = open(os.path.join(proj, 'OutOfBuild.props')).read()
out_now = set(re.findall(r'<Compile Remove="([^"]+)"', props))
src = [os.path.relpath(os.path.join(d, f), proj) for d, _, fs in os.walk(os.path.join(proj, 'src')) for f in fs if f.endswith('.cs')]
excluded = {f for f in src if keep and re.search(keep, f)}
listfile = '/tmp/ring-exclude.txt'
for rnd in range(60):
    open(listfile, 'w').write('\n'.join(sorted(excluded)))
    env = dict(os.environ, RC_EXCLUDE_FILE=listfile)
    r = subprocess.run([os.path.join(top, 'tools/rc.sh'), '002_TradeApp/src/'], env=env, capture_output=True, text=True)
    bad = {m.group(1)[len('002_TradeApp/'):] for m in re.finditer(r'^(002_TradeApp/src/\S+?\.cs)\(', r.stdout, re.M)}
    print(f'round {rnd}: {len(bad)} files with errors', flush=True)
    if not bad: break
    if rnd < 3:
        for f in sorted(bad): print('   ', f)
    excluded |= bad
came = sorted(f for f in out_now if f not in excluded)
print(f'{len(came)} files now out could come in:')
for f in came: print('  IN', f)
