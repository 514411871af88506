#!/bin/sh
# Runs the tests with snmpd from stubs/snmpd.conf as the device, starting it when no agent answers
# on 127.0.0.1:161 yet and stopping the one it started.
cd "$(dirname "$0")"
export MIBS=
answers() { snmpget -v1 -c public -t 1 -r 0 127.0.0.1 1.3.6.1.2.1.1.2.0 >/dev/null 2>&1; }
if ! answers; then
	pidfile=$(mktemp)
	snmpd -C -c stubs/snmpd.conf -Lf /dev/null -p "$pidfile"
	trap 'kill $(cat "$pidfile"); rm -f "$pidfile"' EXIT
	for i in 1 2 3 4 5 6 7 8 9 10; do answers && break; sleep 1; done
fi
dotnet test
