#!/usr/bin/env bash
# Starts the stand-in services (log: .run/stubs.log), then the program: no argument hosts the
# Update Settings service, "check" or "install" runs that job once.
source "$(dirname "$0")/setup.sh"
pgrep -f Services.exe >/dev/null || { setsid mono stubs/Services/bin/Debug/net48/Services.exe >.run/stubs.log 2>&1 & sleep 3; }
cd src/bin/Debug/net48 && exec mono LANDETRO.FaxMaker.WCF.Update.Service.exe "$@"
