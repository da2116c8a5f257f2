#!/bin/sh
# Starts the ZalriNex service under mono-service, with the stand-ins' state in $STANDIN_HOME
# (default: $TMPDIR or /tmp, then "standin"): Mono's registry in $STANDIN_HOME/registry, its event logs in
# $STANDIN_HOME/eventlog, the modem in $STANDIN_HOME/modem. Runs in the foreground (the service's console
# output on stdout); stop it with
#   kill -TERM $(cat "$STANDIN_HOME/zalrinex.lock")
# ZALRINEX_BIN names the build output folder (default: bin/Debug/net48 beside this script).
here=$(cd "$(dirname "$0")" && pwd)
: "${STANDIN_HOME:=${TMPDIR:-/tmp}/standin}"
export STANDIN_HOME
export MONO_REGISTRY_PATH="$STANDIN_HOME/registry"
export MONO_EVENTLOG_TYPE="local:$STANDIN_HOME/eventlog"
export MONO_IOMAP=all
# The service key the installer creates (values get their defaults from the service), and the folders
# whose files raise power and session events.
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/pelnolin/zalrinex" "$STANDIN_HOME/eventlog" \
  "$STANDIN_HOME/power" "$STANDIN_HOME/session"
exec mono-service --no-daemon -d:"${ZALRINEX_BIN:-$here/bin/Debug/net48}" -l:"$STANDIN_HOME/zalrinex.lock" -m:ZalriNex ZalriNex.exe
