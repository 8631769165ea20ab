#!/usr/bin/env bash
# Whole-source error check of the terminal: compiles every source of 002_TradeApp/src (in the build or
# not, see OutOfBuild.props) with the stand-ins' sources, runs Avalonia's name generator and the SDK's
# generators, binds every method body, and prints the errors of the files whose path matches REGEX.
# csc stops at declaration errors; this does not, so it shows what still stands between a cycle of
# files and the build. RC_EXCLUDE=REGEX leaves files out; RC_TOP=DIR checks another checkout.
# usage: tools/rc.sh 'REGEX'   (build 002 once first: it reads its global usings from obj/)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=${RC_TOP:-$(cd "$here/.." && pwd)}
bin=${TMPDIR:-/tmp}/tradeapp-rc-bin
out=${TMPDIR:-/tmp}/tradeapp-rc-$(echo "$top" | md5sum | cut -c1-8)
mkdir -p "$out" "$bin"
flock "$bin.lock" dotnet build "$here/rc/rc.csproj" -o "$bin" -v:q -nologo >/dev/null
(cd "$top/002_TradeApp" && dotnet msbuild -nologo -t:ResolveAssemblyReferences -getItem:ReferencePath) |
  python3 -c '
import json, sys, glob, re
refs = [i["FullPath"] for i in json.load(sys.stdin)["Items"]["ReferencePath"]]
# AvaloniaAccessUnstablePrivateApis: the build swaps Avalonia'"'"'s reference assemblies for its real ones (lib/net8.0)
if not any(r.endswith("/Avalonia.Base.dll") for r in refs):
    m = next((re.match(r"(.*/)avalonia\.[^/]+/([^/]+)/", r) for r in refs if re.search(r"/avalonia\.[^/]+/\d", r)), None)
    if m: refs += glob.glob(m.group(1) + "avalonia/" + m.group(2) + "/lib/net8.0/*.dll")
print("\n".join(refs))' > "$out/refs.txt"
dotnet "$bin/rc.dll" "$top" "$1" "$out/refs.txt" "$top/002_TradeApp/obj/Debug/net10.0/TradeApp.GlobalUsings.g.cs"
