#!/usr/bin/env bash
# Starts the support website stand-in (server.py) on https://127.0.0.1:<port> with a self-signed
# certificate, and writes site.env: SELREVIA_WEBSITE_URL for the program and SSL_CERT_FILE, a CA
# bundle with that certificate added, so the program trusts it for the run. Idempotent.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${SELREVIA_SITE_DIR:-/tmp/selrevia-site}
port=${SELREVIA_SITE_PORT:-8443}
mkdir -p "$dir/data"
if [ ! -f "$dir/cert.pem" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
		-addext "subjectAltName=IP:127.0.0.1" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
	cat /etc/ssl/certs/ca-certificates.crt "$dir/cert.pem" > "$dir/ca-bundle.pem"
fi
if ! { [ -f "$dir/server.pid" ] && kill -0 "$(cat "$dir/server.pid")" 2>/dev/null; }; then
	nohup python3 "$here/server.py" "$port" "$dir/cert.pem" "$dir/key.pem" "$dir/data" > "$dir/server.log" 2>&1 &
	echo $! > "$dir/server.pid"
	sleep 1
fi
printf 'SELREVIA_WEBSITE_URL=https://127.0.0.1:%s\nSSL_CERT_FILE=%s\n' "$port" "$dir/ca-bundle.pem" > "$dir/site.env"
cat "$dir/site.env"
