#!/usr/bin/env bash
# For the stand-in for the Readings WCF service: makes a self-signed certificate for localhost (once) in
# <repo>/.certs and hashes that folder, so that a process started with
# SSL_CERT_DIR=<repo>/.certs:/etc/ssl/certs trusts the stand-in's HTTPS address.
set -euo pipefail
dir="$(cd "$(dirname "$0")/../.." && pwd)/.certs"
mkdir -p "$dir"
if [ ! -s "$dir/localhost.pem" ] || [ ! -s "$dir/localhost.key" ]; then
	if ! out=$(openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
		-addext "subjectAltName=DNS:localhost" -addext "extendedKeyUsage=serverAuth" \
		-keyout "$dir/localhost.key" -out "$dir/localhost.pem" 2>&1); then
		echo "$out" >&2
		exit 1
	fi
fi
openssl rehash "$dir" 2>/dev/null || c_rehash "$dir" >/dev/null
echo "$dir"
