#!/usr/bin/env bash
# Whole-source error check of the terminal: compiles every source of 002_TradeApp/src (in the build or
# not, see OutOfBuild.props) with the stand-ins' sources, binds every method body, and prints the
# errors of the files whose path matches REGEX. csc stops at declaration errors; this does not, so
# it shows what still stands between a cycle of files and the build. RC_EXCLUDE=REGEX leaves files out.
# usage: tools/rc.sh 'REGEX'   (build 002 once first: it reads its global usings from obj/)
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
out=${TMPDIR:-/tmp}/tradeapp-rc
mkdir -p "$out"
dotnet build "$top/tools/rc/rc.csproj" -o "$out/bin" -v:q -nologo >/dev/null
(cd "$top/002_TradeApp" && dotnet msbuild -nologo -t:ResolveAssemblyReferences -getItem:ReferencePath) |
  python3 -c 'import json,sys; print("\n".join(i["FullPath"] for i in json.load(sys.stdin)["Items"]["ReferencePath"]))' > "$out/refs.txt"
dotnet "$out/bin/rc.dll" "$top" "$1" "$out/refs.txt" "$top/002_TradeApp/obj/Debug/net10.0/TradeApp.GlobalUsings.g.cs"
