#!/bin/bash
# Builds the example, starts the stand-ins on the sample data (stubs/start.sh) and runs the
# example client with the sample domain's administrator, e.g.:
#   bash example/run.sh list "MailBoxes" "alice/Inbox"
#   bash example/run.sh backup "MailBoxes" alice /tmp/bk /tmp/bk
#   bash example/run.sh restore /tmp/bk
# EXAMPLE_PASSWORD overrides the password (a wrong one shows the logon error); KEEP_STORE=1 keeps
# the store and directory as an earlier run left them.
set -e
cd "$(dirname "$0")/.."
export EXCHANGE_STORE="${EXCHANGE_STORE:-/var/tmp/exchangebackup-store}"
export MONO_IOMAP=all
dotnet build -v q example/Example.csproj >/dev/null
dotnet build -v q stubs/ExchangeServer/ExchangeServer.csproj >/dev/null
[ -n "$KEEP_STORE" ] || bash stubs/start.sh >/dev/null
[ $# -gt 0 ] || set -- list "MailBoxes"
mono example/bin/Debug/net48/Example.exe example.com example.com administrator "${EXAMPLE_PASSWORD:-Secret1}" "$@"
