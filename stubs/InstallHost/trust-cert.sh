#!/usr/bin/env bash
# For stubs/InstallHost, the stand-in for an install's lookup, data relay and Microsoft sign-in, for running this
# project here: makes its self-signed certificate for localhost and 127.0.0.1 and has this machine trust it, the way
# .ci/mail-setup.sh does for the mail servers. MSAL takes only https authorities and the code sets no certificate
# callback, so the stand-in's https must be trusted by the machine (by .NET's HttpClient, and by curl in
# browser/xdg-open). Needs root. Safe to run again.
#   bash stubs/InstallHost/trust-cert.sh
# The stand-in reads /etc/ssl/ixrito-installhost/localhost.crt and .key by default (--cert/--key to change).
set -euo pipefail
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null
fi
dir=/etc/ssl/ixrito-installhost
mkdir -p "$dir"
[ -f "$dir/localhost.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
chmod 600 "$dir/localhost.key"
cp "$dir/localhost.crt" /usr/local/share/ca-certificates/ixrito-installhost-localhost.crt && update-ca-certificates >/dev/null
echo "trusted $dir/localhost.crt"
