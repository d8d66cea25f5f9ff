#!/usr/bin/env bash
# Starts Debian's OpenSSH sshd (as root) on 127.0.0.1 with its own ed25519 host key and a password user
# for the SFTP tests, and prints the export lines that tests/run.sh evals. Output of the steps goes to stderr.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/.sshd"
user=sftptest password=sftptest-Passwort1
mkdir -p "$dir" /run/sshd
[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_ed25519" >&2
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user" >&2
echo "$user:$password" | chpasswd
# One root per checkout: several checkouts on one machine share the user.
root="$(getent passwd "$user" | cut -d: -f6)/sftp-test-$(cksum <<<"$dir" | cut -d' ' -f1)"
rm -rf "$root" && mkdir -p "$root" && chown "$user:" "$root"
# A port nobody answers on; bash's /dev/tcp connects only where something listens.
while port=$((20000 + RANDOM % 30000)); (: <"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do :; done
cat >"$dir/sshd_config" <<CONF
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $user
Subsystem sftp internal-sftp
CONF
rm -f "$dir/sshd.pid"
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for _ in $(seq 50); do [ -s "$dir/sshd.pid" ] && break; sleep 0.1; done
hash=$(ssh-keygen -lf "$dir/host_ed25519.pub" | awk '{print $2}')
cat <<OUT
export SFTP_TEST_HOST=127.0.0.1 SFTP_TEST_PORT=$port SFTP_TEST_USER=$user SFTP_TEST_PASSWORD=$password
export SFTP_TEST_FINGERPRINT='ssh-ed25519 255 ${hash#SHA256:}' SFTP_TEST_ROOT=$root SFTP_TEST_PIDFILE=$dir/sshd.pid
OUT
