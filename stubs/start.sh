#!/usr/bin/env bash
# Starts the licence-report program from its own folder, as its users do, with the stand-ins it
# needs on this machine: a DB made from the shipped schema and stubs/sample/sample.sql, the
# XenServer host (127.0.0.1:18090), the vendor's web server as proxy (127.0.0.1:18080, uploads
# kept in <program folder>/uploads), the WMI descriptions of stubs/Wmi/samples and their admin$
# shares. Answer the program's prompts at the terminal.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/002_Alike/bin/Debug/net48

dotnet build "$root/002_Alike/Alike.csproj" -v q -nologo
mkdir -p "$bin/DBs"
rm -f "$bin/DBs/nimbusdb.db"
sqlite3 "$bin/DBs/nimbusdb.db" < "$root/003_NimbusCommon/nimbusdb.sql"
sqlite3 "$bin/DBs/nimbusdb.db" < "$root/stubs/sample/sample.sql"

# The admin shares \\hv1\admin$ and \\phys1\admin$ (/hv1/admin$ under MONO_IOMAP=all); hv1's
# machine id is the one the sample DB licenses.
for m in hv1 phys1; do mkdir -p "/$m/admin\$/QSI"; done
[ -f '/hv1/admin$/QSI/guid.id' ] || echo 6f1d2c3b-4a59-4e68-9d7c-1b2a3c4d5e6f > '/hv1/admin$/QSI/guid.id'

python3 "$root/stubs/XenServerHost/xenhost.py" 18090 > /dev/null &
xen=$!
python3 "$root/stubs/VendorServer/vendor_server.py" 18080 "$bin/uploads" > /dev/null 2>&1 &
vendor=$!
trap 'kill $xen $vendor' EXIT
sleep 1

cd "$bin"
WMI_STANDIN_DIR=$root/stubs/Wmi/samples MONO_IOMAP=all mono Alike.exe
