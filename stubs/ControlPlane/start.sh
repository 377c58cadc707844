#!/usr/bin/env bash
# Stand-in for the Dalsavik backend control plane: makes the certificate if missing, then runs the stub.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
certs="${DALSAVIK_STUB_CERT_DIR:-$here/cert}"
[ -f "$certs/cert.pem" ] && [ -f "$certs/key.pem" ] && [ -f "$certs/bundle.pem" ] || "$here/make-cert.sh" "$certs"
export DALSAVIK_STUB_CERT="${DALSAVIK_STUB_CERT:-$certs/cert.pem}" DALSAVIK_STUB_KEY="${DALSAVIK_STUB_KEY:-$certs/key.pem}"
echo "export DALSAVIK_CONTROL_PLANE=https://127.0.0.1:${DALSAVIK_STUB_PORT:-5443}/"
echo "export SSL_CERT_FILE=$certs/bundle.pem"
exec dotnet run --project "$here/ControlPlane.csproj" -c Release "$@"
