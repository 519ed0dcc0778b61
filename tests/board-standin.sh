#!/bin/bash
# Robot board stand-in: this machine's OpenSSH server on 127.0.0.1 with the user and password that
# RemoteServices tries (robot / ROBOT_PASSWORD_PLACEHOLDER). Idempotent; needs root.
set -e
id robot >/dev/null 2>&1 || useradd -m -s /bin/bash robot
echo 'robot:ROBOT_PASSWORD_PLACEHOLDER' | chpasswd
# the update log lives in /var/log/RobotControl.log, written by the board user
setfacl -m u:robot:rwx /var/log 2>/dev/null || chmod o+rwx /var/log
mkdir -p /run/sshd
cat > /etc/ssh/sshd_config.d/robot-board.conf <<'CONF'
ListenAddress 127.0.0.1
PasswordAuthentication yes
KbdInteractiveAuthentication yes
CONF
if ! (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then
  ssh-keygen -A >/dev/null
  /usr/sbin/sshd
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && break; sleep 0.1; done
fi
