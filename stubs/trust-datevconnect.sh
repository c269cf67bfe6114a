#!/usr/bin/env bash
# DATEVconnectService accepts only a server certificate this machine trusts; this adds the
# DATEVconnect stand-in's self-signed one (DatevConnectStandIn/datevconnect-certificate.pem) to the
# system's trusted certificates. Needs root.
set -e
here=$(cd "$(dirname "$0")" && pwd)
target=/usr/local/share/ca-certificates/datevconnect-standin.crt
cmp -s "$here/DatevConnectStandIn/datevconnect-certificate.pem" "$target" && exit 0
if ! command -v update-ca-certificates >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq ca-certificates >/dev/null
fi
mkdir -p "$(dirname "$target")"
cp "$here/DatevConnectStandIn/datevconnect-certificate.pem" "$target"
update-ca-certificates >/dev/null
