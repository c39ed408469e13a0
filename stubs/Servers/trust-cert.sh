#!/usr/bin/env bash
# Stands in for the cloud service's certificate authority: makes (once) a self-signed certificate
# for localhost/127.0.0.1 in run/ (standin.pem, standin.key.pem, and standin.pfx in the legacy PFX
# form Mono reads) and makes Mono trust it, so Util.HttpCall and the wss client accept the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run
if [ ! -f run/standin.pfx ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
		-addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
		-keyout run/standin.key.pem -out run/standin.pem
	openssl pkcs12 -export -legacy -passout pass: -out run/standin.pfx -inkey run/standin.key.pem -in run/standin.pem
fi
cert-sync run/standin.pem
