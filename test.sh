#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL and the mail server, builds, and runs the tests.
source "$(dirname "$0")/setup.sh"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noshadow
