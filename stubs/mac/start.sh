#!/usr/bin/env bash
# Stand-in for the Mac build host, on this machine: Debian's sshd on 127.0.0.1 (a port other than 22)
# with password and public-key logins and TCP forwarding, a test user with a password, a PEM RSA key
# and sudo (prompting "Password:" as a Mac's does), and on its PATH the tools the client runs
# (shasum, unzip, find, scp, bash), Debian's mono, mosquitto and the launchctl stand-in beside this file.
# Run as root. Starts once; run again, it prints the same details. Stop it with: kill <pid>.
# Needs: apt-get install openssh-server mono-runtime mono-devel mosquitto unzip perl sudo
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${XMA_MAC_PORT:-2222}
user=${XMA_MAC_USER:-xmabuild}
password=${XMA_MAC_PASSWORD:-xma-build-password}
state=${XMA_MAC_STATE:-/tmp/xma-mac}

mkdir -p "$state" /run/sshd
if ! id "$user" >/dev/null 2>&1; then
	useradd --create-home --shell /bin/bash "$user"
fi
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)

# The user's key, in PEM, as the client's key files are.
if [ ! -f "$state/id_rsa" ]; then
	ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$state/id_rsa"
fi
install -d -m 700 -o "$user" -g "$user" "$home/.ssh"
touch "$home/.ssh/authorized_keys"
grep -qF "$(cat "$state/id_rsa.pub")" "$home/.ssh/authorized_keys" || cat "$state/id_rsa.pub" >> "$home/.ssh/authorized_keys"
chown "$user:$user" "$home/.ssh/authorized_keys" && chmod 600 "$home/.ssh/authorized_keys"
chmod 600 "$state/id_rsa"

printf 'Defaults:%s passprompt="Password:", !lecture\n%s ALL=(ALL) ALL\n' "$user" "$user" > "/etc/sudoers.d/xma-mac"
chmod 440 /etc/sudoers.d/xma-mac

# Tools on the user's PATH that Debian keeps elsewhere or lacks; launchctl is copied, as the user may
# not reach this checkout.
install -m 755 "$here/launchctl" /usr/local/bin/launchctl
ln -sf /usr/sbin/mosquitto /usr/local/bin/mosquitto

[ -f "$state/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/ssh_host_ed25519_key"
[ -f "$state/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 3072 -N '' -f "$state/ssh_host_rsa_key"
cat > "$state/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $state/ssh_host_ed25519_key
HostKey $state/ssh_host_rsa_key
PidFile $state/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
PermitRootLogin no
AllowTcpForwarding yes
UsePAM yes
MaxStartups 100
MaxSessions 100
Subsystem sftp /usr/lib/openssh/sftp-server
CONF

if ! { [ -f "$state/sshd.pid" ] && kill -0 "$(cat "$state/sshd.pid")" 2>/dev/null; }; then
	/usr/sbin/sshd -f "$state/sshd_config"
	for _ in $(seq 50); do [ -f "$state/sshd.pid" ] && break; sleep 0.1; done
fi

echo "XMA_MAC_ADDRESS=127.0.0.1"
echo "XMA_MAC_PORT=$port"
echo "XMA_MAC_USER=$user"
echo "XMA_MAC_PASSWORD=$password"
echo "XMA_MAC_KEY=$state/id_rsa"
echo "XMA_MAC_PID=$(cat "$state/sshd.pid")"
