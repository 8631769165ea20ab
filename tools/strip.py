#!/usr/bin/env python3
"""Bring files into the 002 build and push out those that still fail.

usage: tools/strip.py 002_TradeApp [--try REGEX ...]
  --try REGEX : first take out of OutOfBuild.props every line whose path matches REGEX
                (python regex, searched in the path, e.g. 'src/Models/' or 'Foo\\.cs$').
Then it builds repeatedly; each file with a compile error goes (back) into OutOfBuild.props
(an .axaml with an error goes there with its .axaml.cs), until the build passes.
At the end it prints the files that were IN the build before and are OUT now (not matched by
--try): those are files your change broke; fix them rather than leaving them out.
"""
import re, subprocess, sys, os
proj = os.path.abspath(sys.argv[1]); props = os.path.join(proj, "OutOfBuild.props")
tries = [sys.argv[i+1] for i, a in enumerate(sys.argv) if a == '--try']
def read():
    s = open(props).read()
    return set(re.findall(r'<Compile Remove="([^"]+)"', s)), set(re.findall(r'<AvaloniaXaml Remove="([^"]+)"', s))
def write(cs, ax):
    lines = ['<Project>', '  <!-- Sources that do not compile yet, one line a file, sorted; each part takes its lines out. -->', '  <ItemGroup>']
    items = [(f, 'Compile') for f in cs] + [(f, 'AvaloniaXaml') for f in ax]
    for f, k in sorted(items, key=lambda x: (x[0].lower(), x[1])):
        lines.append(f'    <{k} Remove="{f}" />')
    lines += ['  </ItemGroup>', '</Project>', '']
    open(props, 'w').write("\n".join(lines))
cs, ax = read()
before_cs, before_ax = set(cs), set(ax)
for t in tries:
    cs = {f for f in cs if not re.search(t, f)}
    ax = {f for f in ax if not re.search(t, f)}
write(cs, ax)
for it in range(300):
    r = subprocess.run(["dotnet", "build", "--no-incremental", "-v:q", "-nologo", "-clp:NoSummary"], cwd=proj, capture_output=True, text=True)
    out = r.stdout + r.stderr
    bad_cs, bad_ax = set(), set()
    for m in re.finditer(r'^(/\S+?\.(cs|axaml))(\(\d+(?:,\d+)*\))?\s*: (?:Avalonia |XamlX )?error', out, re.M):
        p = os.path.relpath(m.group(1), proj)
        if p.endswith('.axaml'): bad_ax.add(p)
        elif p.startswith('src/'): bad_cs.add(p)
    nerr = len(re.findall(r': (?:\w+ )?error ', out))
    print(f"iter {it}: errors {nerr}, failing cs {len(bad_cs)}, failing axaml {len(bad_ax)}", flush=True)
    if r.returncode == 0: break
    if not bad_cs and not bad_ax:
        print(out[-6000:]); sys.exit(1)
    prev = (len(cs), len(ax))
    for a in bad_ax:
        ax.add(a)
        if os.path.exists(os.path.join(proj, a + '.cs')): cs.add(a + '.cs')
    cs |= bad_cs
    write(cs, ax)
    if (len(cs), len(ax)) == prev:
        print("no progress: the failing files are already out; errors:"); print(out[-6000:]); sys.exit(1)
broke = sorted((cs - before_cs) | (ax - before_ax))
came = sorted((before_cs - cs) | (before_ax - ax))
print(f"in the build now: {len(came)} more file(s) than before")
for f in came: print("  IN ", f)
if broke:
    print("WARNING: these were in the build before and are out now (your change broke them):")
    for f in broke: print("  OUT", f)
