#!/usr/bin/env bash
# Shared steps of test.sh and run.sh: installs what is missing (Debian packages), starts PostgreSQL
# with the schema and the mail server (aiosmtpd, mails kept in .run/maildir), and builds.
set -e
cd "$(dirname "${BASH_SOURCE[0]}")"
mkdir -p .run/eventlog
export MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$PWD/.run/eventlog MAILDIR=$PWD/.run/maildir
if ! command -v mono >/dev/null || ! command -v pg_ctlcluster >/dev/null || ! [ -d /usr/lib/python3/dist-packages/aiosmtpd ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete postgresql python3-aiosmtpd
fi
service postgresql start
su postgres -c "psql -qc \"CREATE ROLE faxmaker LOGIN PASSWORD 'faxmaker'\"" 2>/dev/null || true
su postgres -c "createdb -O faxmaker faxmaker" 2>/dev/null || true
PGPASSWORD=faxmaker psql -h localhost -U faxmaker -d faxmaker -qf src/schema.sql
pgrep -f aiosmtpd >/dev/null || { setsid /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$MAILDIR" >.run/smtp.log 2>&1 & }
dotnet build tests -v q -nologo
for dir in src tests; do gcc -shared -fPIC -o $dir/bin/Debug/net48/libupdaterapi.so stubs/updaterapi.c; done
