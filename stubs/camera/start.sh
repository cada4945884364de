#!/usr/bin/env bash
# Stand-in for the Bidentifier MWIR camera (a Linux device reached over SSH and SCP): run as root.
# It creates the camera account, installs the camera-tool stand-ins from tools/ where that account's
# commands find them, creates the camera's folders and starts Debian's OpenSSH server with its own
# config and host key on 127.0.0.1, port 22. Running it again restarts that server and keeps the camera's state.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
conf=/etc/camera-ssh
id camera >/dev/null 2>&1 || useradd --create-home --shell /bin/bash camera
echo camera:bidentifier | chpasswd
install -d -o camera -g camera /media/image /settings ~camera/bin
install -m 755 "$here"/tools/* ~camera/bin/
install -d -m 700 "$conf" /run/sshd
[ -f "$conf/host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$conf/host_ed25519_key"
cat > "$conf/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port 22
HostKey $conf/host_ed25519_key
PidFile /run/camera-sshd.pid
AllowUsers camera
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
SetEnv PATH=$(echo ~camera)/bin:/usr/local/bin:/usr/bin:/bin
CONFIG
if [ -f /run/camera-sshd.pid ]; then
    pid="$(cat /run/camera-sshd.pid)"
    while kill "$pid" 2>/dev/null; do sleep 0.1; done
fi
/usr/sbin/sshd -f "$conf/sshd_config"
