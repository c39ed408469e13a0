#!/usr/bin/env bash
# Stands in for the cloud service's certificate authority: makes (once) a self-signed certificate
# for localhost/127.0.0.1 in run/ (standin.pem, standin.key.pem, and standin.pfx in the legacy PFX
# form Mono reads) and makes Mono trust it, so Util.HttpCall and the wss client accept the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run
if [ ! -f run/standin.pfx ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=DallaLia stand-in/CN=localhost" \
		-addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
		-keyout run/standin.key.pem -out run/standin.pem
	openssl pkcs12 -export -legacy -passout pass: -out run/standin.pfx -inkey run/standin.key.pem -in run/standin.pem
fi
# A stand-in certificate of another run/ (same CN) left in Mono's store makes the check of this one fail: drop those
# (only the stand-in's own, marked by its organisation).
for old in /usr/share/.mono/certs/Trust/* /usr/share/.mono/new-certs/Trust/*; do
	pem=$(openssl x509 -inform DER -in "$old" 2>/dev/null || openssl x509 -in "$old" 2>/dev/null || true)
	if [ -n "$pem" ] && [ "$pem" != "$(openssl x509 -in run/standin.pem)" ] && openssl x509 -noout -subject <<<"$pem" | grep -q 'O *= *DallaLia stand-in, CN *= *localhost$'; then
		rm "$old"
	fi
done
cert-sync run/standin.pem
