#!/usr/bin/env bash
# Starts the service DallaLia here, on the stand-ins of the hosts it needs: lays out a Medisoft installation
# (stubs/MedisoftInstall) when none is there, starts the stand-in servers (stubs/Servers, log in
# stubs/Servers/run/servers.log) and runs the service in the console (mono DallaLia.exe --interactive) until
# Ctrl-C. Run as root (Mono's HKLM registry, port 443, Mono's certificate store).
set -euo pipefail
cd "$(dirname "$0")/.."
MEDISOFT_DIR=${MEDISOFT_DIR:-/srv/medisoft}
dotnet build DallaLia.sln -v q -nologo
if [ ! -f "$MEDISOFT_DIR/Bin/OHP.EXE" ] || [ ! -d /etc/mono/registry/LocalMachine/software/medisoft ]; then
	mono stubs/MedisoftInstall/bin/Debug/net48/MedisoftInstall.exe "$MEDISOFT_DIR" PRACTICE1
fi
mkdir -p stubs/Servers/run
stubs/Servers/start.sh > stubs/Servers/run/servers.log 2>&1 &
trap 'kill $! 2>/dev/null' EXIT
sleep 3
cd DallaLia/bin/Debug/net48
MONO_IOMAP=all mono DallaLia.exe --interactive
