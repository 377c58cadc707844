#!/usr/bin/env bash
# Stand-in for the Dalsavik backend control plane: makes its HTTPS certificate on this machine.
# Usage: make-cert.sh <folder>  ->  cert.pem, key.pem (self-signed, CA-capable, 127.0.0.1/localhost)
# and bundle.pem (system CA bundle + cert.pem) for SSL_CERT_FILE.
set -euo pipefail
out="${1:?usage: make-cert.sh <folder>}"
mkdir -p "$out"
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 \
  -keyout "$out/key.pem" -out "$out/cert.pem" -subj "/CN=Dalsavik control-plane stub" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
  -addext "extendedKeyUsage=serverAuth" 2>/dev/null
chmod 600 "$out/key.pem"
{ [ -f /etc/ssl/certs/ca-certificates.crt ] && cat /etc/ssl/certs/ca-certificates.crt && echo; cat "$out/cert.pem"; } > "$out/bundle.pem"
echo "certificate in $out"
