#!/usr/bin/env bash
# Runs the example host as the practice program runs: from Medisoft's program folder (the plug-in reads
# LastCon.cfg beside its host), under an X display, against the running service.
#   examples/Host/run.sh <formName> [formArgs...]     (practice PRACTICE1 of the laid-out installation)
set -euo pipefail
MEDISOFT_DIR=${MEDISOFT_DIR:-/srv/medisoft}
cd "$(dirname "$0")"
dotnet build Host.csproj -v q -nologo >/dev/null
cp bin/Debug/net48/* "$MEDISOFT_DIR/Bin/"
cd "$MEDISOFT_DIR/Bin"
MONO_IOMAP=all xvfb-run -a mono Host.exe "$MEDISOFT_DIR/Data\\${PRACTICE:-PRACTICE1}" "$@"
