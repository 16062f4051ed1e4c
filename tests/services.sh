#!/bin/sh
# Starts on 127.0.0.1 what the tests and the programs' default configs use, each with its data
# under $SERVICES (default /tmp/secubat-services): the key server stand-in (3890), MariaDB with
# the notification schema (3307), an SMTP server keeping mails in $SERVICES/mail (2525), the
# whois stand-in (8089) and the trace server stand-in (8085). "services.sh stop" ends them.
here=$(cd "$(dirname "$0")/.." && pwd)
run=${SERVICES:-/tmp/secubat-services}
stop() {
	for pid in "$run"/*.pid /tmp/keyserver-3890/slapd.pid; do
		[ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null
	done
	sleep 1
}
stop
[ "$1" = stop ] && exit 0
set -e
rm -rf "$run"
mkdir -p "$run"

sh "$here/stubs/keyserver/start-keyserver.sh" 3890

mariadb-install-db --user=root --datadir="$run/db" --auth-root-authentication-method=socket --skip-test-db >"$run/mariadb.log" 2>&1
mariadbd --user=root --datadir="$run/db" --socket="$run/mariadb.sock" --port=3307 --bind-address=127.0.0.1 \
	--pid-file="$run/mariadb.pid" --skip-log-bin >>"$run/mariadb.log" 2>&1 &
for i in $(seq 30); do [ -S "$run/mariadb.sock" ] && break; sleep 1; done
mariadb --socket="$run/mariadb.sock" -uroot -e "CREATE DATABASE secubat;
	CREATE USER secubat@'%' IDENTIFIED BY 'secubat'; GRANT ALL ON secubat.* TO secubat@'%';"
mariadb --socket="$run/mariadb.sock" -uroot secubat < "$here/SecuBat/src/SecuBat/Notification/NotificationSchema.sql"

/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mail" >"$run/smtp.log" 2>&1 &
echo $! > "$run/smtp.pid"
/usr/bin/python3 "$here/stubs/whois/whois_server.py" 8089 >"$run/whois.log" 2>&1 &
echo $! > "$run/whois.pid"
mono "$here/stubs/TraceServer/bin/Debug/net48/TraceServer.exe" 8085 >"$run/traceserver.log" 2>&1 &
echo $! > "$run/traceserver.pid"
sleep 2
