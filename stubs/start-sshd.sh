#!/usr/bin/env bash
# Starts the gateway's SSH server for runs and tests here (Debian's openssh-server on 127.0.0.1:2222,
# config beside this script). Needs root: it installs the package and creates the tunnel user when
# they are missing.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/sshd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server >/dev/null
fi
id cgtunnel >/dev/null 2>&1 || useradd --create-home --shell /bin/sh cgtunnel
echo 'cgtunnel:Tunnel-Passwort-1' | chpasswd
[ -f /etc/ssh/ssh_host_ed25519_key ] || ssh-keygen -A >/dev/null
mkdir -p /run/sshd
if [ -f /run/sshd-cloudgateway.pid ] && kill -0 "$(cat /run/sshd-cloudgateway.pid)" 2>/dev/null; then
    exit 0
fi
/usr/sbin/sshd -f "$here/sshd_config"
