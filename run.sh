#!/usr/bin/env bash
# Builds, starts RabbitMQ (if it isn't running), the Cloud stand-in (output in run/cloud.log; the arguments given here
# go to it, e.g. --exchange EnableUseHttp), the troubleshooter stand-in and FrontHost with the plug-in in this terminal.
# FrontHost takes its commands here; `quit` stops it and the other stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Brarovo.Front.Api.Transport.slnx -nologo -v q
if ! rabbitmqctl -q status >/dev/null 2>&1; then
	(rabbitmq-server >/tmp/rabbitmq.log 2>&1 &)
	# await_startup fails at once while the node isn't registered yet, so wait for it to answer first.
	for _ in $(seq 120); do rabbitmqctl -q ping >/dev/null 2>&1 && break; sleep 1; done
	rabbitmqctl -q await_startup --timeout 120
fi
export FRONTHOST_DATA="${FRONTHOST_DATA:-$PWD/run/front}"
mkdir -p run "$FRONTHOST_DATA"
# Cloud reads its own input from the named pipe run/cloud.in, opened read-write so that it stays open between writers.
[ -p run/cloud.in ] || mkfifo run/cloud.in
setsid mono stubs/Cloud/bin/Debug/net48/Cloud.exe "$@" <>run/cloud.in >run/cloud.log 2>&1 &
cloud=$!
setsid bash -c 'tail -f /dev/null | exec mono stubs/Troubleshooter/bin/Debug/net48/Troubleshooter.exe' >run/troubleshooter.log 2>&1 &
troubleshooter=$!
trap 'kill -- -$cloud -$troubleshooter 2>/dev/null || true' EXIT
mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe
