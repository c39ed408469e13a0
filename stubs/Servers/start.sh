#!/usr/bin/env bash
# Starts the stand-in servers (Program.cs) after making and trusting their certificate
# (trust-cert.sh); build first with `dotnet build DallaLia.sln`. State goes to stubs/Servers/run/.
set -euo pipefail
cd "$(dirname "$0")"
./trust-cert.sh >/dev/null
exec mono bin/Debug/net48/StandInServers.exe serve "$PWD/run"
