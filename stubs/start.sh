#!/bin/bash
# Starts the stand-ins the library talks to, on this machine: lays the sample store (stubs/store)
# out afresh in $EXCHANGE_STORE, starts slapd on the sample LDIF (stubs/slapd/start.sh) and the
# stand-in server for the mail server's network services (WebDAV on port 80, SMTP on port 25),
# stopping the one an earlier run started. Build the projects first (dotnet build).
set -e
here="$(cd "$(dirname "$0")" && pwd)"
: "${EXCHANGE_STORE:?EXCHANGE_STORE must name the folder that stands for the mail store}"
rm -rf "$EXCHANGE_STORE"
mkdir -p "$EXCHANGE_STORE"
cp -r "$here/store/." "$EXCHANGE_STORE/"
bash "$here/slapd/start.sh"
pidfile=/var/tmp/exchangebackup-server.pid
if [ -f $pidfile ]; then
	kill "$(cat $pidfile)" 2>/dev/null || true
	sleep 0.5
fi
log=/var/tmp/exchangebackup-server.log
MONO_IOMAP=all nohup mono "$here/ExchangeServer/bin/Debug/net48/ExchangeServer.exe" >$log 2>&1 &
echo $! >$pidfile
for i in $(seq 1 100); do
	grep -q . $log && break
	sleep 0.1
done
cat $log
