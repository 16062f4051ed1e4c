#!/bin/sh
# Stand-in for a PGP LDAP key server: Debian's slapd with the schema in pgp.schema and the keys
# in keys.ldif, on 127.0.0.1:<port> (default 3890), with its data under <folder> (default
# /tmp/keyserver-<port>). Loaded afresh on every start.
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3890}
run=${2:-/tmp/keyserver-$port}
[ -f "$run/slapd.pid" ] && kill "$(cat "$run/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$run"
mkdir -p "$run/db"
cat > "$run/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include $here/pgp.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $run/slapd.pid
database mdb
suffix "cn=PGPServerInfo"
directory $run/db
CONF
slapadd -f "$run/slapd.conf" -l "$here/keys.ldif" -q
slapd -f "$run/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in 1 2 3 4 5 6 7 8 9 10; do
	ldapsearch -x -H "ldap://127.0.0.1:$port/" -b cn=PGPServerInfo -s base >/dev/null 2>&1 && exit 0
	sleep 1
done
echo "slapd did not answer on port $port" >&2
exit 1
