#!/usr/bin/env bash
# Runs a command beside the control-plane stand-in (stubs/ControlPlane), with the settings that point
# the client at it: DALSAVIK_CONTROL_PLANE, SSL_CERT_FILE, and the stand-in's mailbox and test hooks.
# Usage: stubs/with-stubs.sh dotnet test Dalsavik.sln
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export DALSAVIK_STUB_PORT="${DALSAVIK_STUB_PORT:-5443}" DALSAVIK_STUB_TEST_HOOKS=1
export DALSAVIK_STUB_MAILBOX="${DALSAVIK_STUB_MAILBOX:-$(mktemp)}"
certs="$here/ControlPlane/cert"
[ -f "$certs/bundle.pem" ] || "$here/ControlPlane/make-cert.sh" "$certs" >/dev/null
export DALSAVIK_STUB_CERT="$certs/cert.pem" DALSAVIK_STUB_KEY="$certs/key.pem"
export DALSAVIK_CONTROL_PLANE="https://127.0.0.1:$DALSAVIK_STUB_PORT/" SSL_CERT_FILE="$certs/bundle.pem"
dotnet build "$here/ControlPlane/ControlPlane.csproj" -c Release -v q -nologo >/dev/null
dotnet "$here/ControlPlane/bin/Release/net10.0/Dalsavik.ControlPlaneStub.dll" > "${DALSAVIK_STUB_LOG:-/tmp/control-plane-stub.log}" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
for _ in $(seq 60); do
  curl -fsS --cacert "$certs/cert.pem" "${DALSAVIK_CONTROL_PLANE}regions/catalog" >/dev/null 2>&1 && break
  kill -0 $stub 2>/dev/null || { cat "${DALSAVIK_STUB_LOG:-/tmp/control-plane-stub.log}"; exit 1; }
  sleep 0.5
done
"$@"
