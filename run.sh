#!/usr/bin/env bash
# Builds, starts RabbitMQ (if it isn't running), the Cloud stand-in (output in run/cloud.log) and FrontHost with the
# plug-in in this terminal. FrontHost takes its commands here; `quit` stops it and the Cloud stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Brarovo.Front.Api.Transport.slnx -nologo -v q
if ! rabbitmqctl -q status >/dev/null 2>&1; then
	(rabbitmq-server >/tmp/rabbitmq.log 2>&1 &)
	rabbitmqctl -q await_startup --timeout 120
fi
mkdir -p run
setsid bash -c 'tail -f /dev/null | exec mono stubs/Cloud/bin/Debug/net48/Cloud.exe' >run/cloud.log 2>&1 &
cloud=$!
trap 'kill -- -$cloud 2>/dev/null || true' EXIT
FRONTHOST_DATA="${FRONTHOST_DATA:-$PWD/run/front}" mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe
