#!/usr/bin/env bash
# Runs one example (examples/Program.cs) from its own folder, as stubs/start.sh runs the program:
# `bash examples/run.sh hyperv|physical|splash|xen`, on a DB made from the shipped schema and
# stubs/sample/sample.sql, with the stand-ins it needs: the WMI descriptions of stubs/Wmi/samples
# and their shares, the agent tools (stubs/AgentTools) in <folder>\bin, a data store folder
# <folder>/ds, the XenServer host on 127.0.0.1:18090 (xen), Xvfb (splash).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/examples/bin/Debug/net48

dotnet build "$root/examples/Examples.csproj" -v q -nologo
rm -rf "$bin/DBs" "$bin/ds"
mkdir -p "$bin/DBs" "$bin/ds" "$bin/bin"
sqlite3 "$bin/DBs/nimbusdb.db" < "$root/NimbusCommon/nimbusdb.sql"
sqlite3 "$bin/DBs/nimbusdb.db" < "$root/stubs/sample/sample.sql"

# The agent tools under the names the code gives them, as tests/NimbusCommon/AgentTools.cs installs them.
for t in "$root"/stubs/AgentTools/*.py; do cp "$t" "$bin/bin/$(basename "$t" .py).exe"; done
for n in vssTool2k3 vssToolxp vssTool2k8_32 vssTool2k8_64; do cp "$bin/bin/vssTool.exe" "$bin/bin/$n.exe"; done
# The shares of each sample machine, and hv1's VM db01 its disk (D:\VMs\db01\db01.vhd).
for f in "$root"/stubs/Wmi/samples/*.xml; do mkdir -p "/$(basename "$f" .xml)/admin\$"; done
mkdir -p "/hv1/D\$/VMs/db01"
[ -f "/hv1/D\$/VMs/db01/db01.vhd" ] || head -c 1572864 /dev/urandom > "/hv1/D\$/VMs/db01/db01.vhd"

cd "$bin"
export WMI_STANDIN_DIR=$root/stubs/Wmi/samples MONO_IOMAP=all
case "$1" in
  xen)
    python3 "$root/stubs/XenServerHost/xenhost.py" 18090 > /dev/null &
    xen=$!
    trap 'kill $xen' EXIT
    sleep 1
    mono Examples.exe xen ;;
  splash) xvfb-run -a mono Examples.exe splash ;;
  *) mono Examples.exe "$1" ;;
esac
