#!/usr/bin/env bash
# Makes the self-signed certificate of the update-service stand-in (tls/, for localhost) with
# openssl, once, and trusts it in Mono's machine store, as the real service's certificate would be
# trusted on Windows.
set -e
cd "$(dirname "$0")"
mkdir -p tls
if [ ! -f tls/cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout tls/key.pem -out tls/cert.pem 2>/dev/null
fi
# cert-sync makes Mono's store hold exactly the bundle it is given: the system's CAs and this one.
# A stale certificate of the same subject (another checkout's) only leaves in a sync of its own.
cat /etc/ssl/certs/ca-certificates.crt tls/cert.pem > tls/bundle.pem
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
cert-sync --quiet tls/bundle.pem
