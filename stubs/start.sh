#!/usr/bin/env bash
# Starts the licence-report program from its own folder, as its users do, with the stand-ins it
# needs on this machine: a DB made from the shipped schema and stubs/sample/sample.sql, the
# XenServer host (127.0.0.1:18090), the vendor's web server as proxy (127.0.0.1:18080, uploads
# kept in <program folder>/uploads), the WMI descriptions of stubs/Wmi/samples and their admin$
# shares. Answer the program's prompts at the terminal.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/Alike/bin/Debug/net48

dotnet build "$root/Alike/Alike.csproj" -v q -nologo
mkdir -p "$bin/DBs"
rm -f "$bin/DBs/nimbusdb.db"
sqlite3 "$bin/DBs/nimbusdb.db" < "$root/NimbusCommon/nimbusdb.sql"
sqlite3 "$bin/DBs/nimbusdb.db" < "$root/stubs/sample/sample.sql"

# The admin share \\name\admin$ of each sample machine (/name/admin$ under MONO_IOMAP=all).
for f in "$root"/stubs/Wmi/samples/*.xml; do mkdir -p "/$(basename "$f" .xml)/admin\$"; done

python3 "$root/stubs/XenServerHost/xenhost.py" 18090 > /dev/null &
xen=$!
python3 "$root/stubs/VendorServer/vendor_server.py" 18080 "$bin/uploads" > /dev/null 2>&1 &
vendor=$!
trap 'kill $xen $vendor' EXIT
sleep 1

cd "$bin"
WMI_STANDIN_DIR=$root/stubs/Wmi/samples MONO_IOMAP=all mono Alike.exe
