#!/usr/bin/env bash
# Stand-in for the domain controller: starts slapd on 127.0.0.1:389 with a fresh database holding
# sample.ldif for the domain example.com, after stopping the one this script started before.
# SLAPD_RUN (default /tmp/exchange-slapd) is where the configuration, database and pid file go.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=${SLAPD_RUN:-/tmp/exchange-slapd}

if [ -f "$run/slapd.pid" ]; then
	pid=$(cat "$run/slapd.pid")
	# The database is thrown away, so slapd needs no clean shutdown (which takes a second); a
	# killed slapd may stay a zombie for a while, which is as good as gone.
	if [ "$(cat /proc/$pid/comm 2>/dev/null)" = slapd ] && kill -KILL "$pid" 2>/dev/null; then
		for _ in $(seq 500); do
			[ -e /proc/$pid ] && ! grep -q '^State:.*Z' /proc/$pid/status 2>/dev/null || break
			sleep 0.01
		done
	fi
	rm -f "$run/slapd.pid"
fi

domain=example.com
base="DC=${domain//./,DC=}"
rm -rf "$run/db" && mkdir -p "$run/db"
fill() { sed -e "s|@HERE@|$here|g" -e "s|@RUN@|$run|g" -e "s|@BASE@|$base|g" \
	-e "s|@DOMAIN@|$domain|g" -e "s|@DC@|${domain%%.*}|g" "$1"; }
fill "$here/slapd.conf" > "$run/slapd.conf"
fill "$here/sample.ldif" | slapadd -q -f "$run/slapd.conf"
url="ldap://127.0.0.1:389/"
# slapd fails here, before it detaches, when it cannot listen (another slapd holding the port).
slapd -f "$run/slapd.conf" -h "$url" || { echo "slapd did not start on $url (is the port taken?)" >&2; exit 1; }
for _ in $(seq 100); do
	ldapsearch -x -LLL -H "$url" -s base -b "" namingContexts >/dev/null 2>&1 && exit 0
	sleep 0.05
done
echo "slapd did not answer on $url" >&2
exit 1
