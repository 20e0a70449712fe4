#!/bin/bash
# Stand-in for the embedded Linux board that LinuxIIOController reaches over SSH as root on port 22.
# Starts Debian's OpenSSH server on 127.0.0.1:22 whose root sessions are shut in the board's own file
# system, a folder built here with busybox from rootfs/ beside this script (/boot, /etc, reboot) and
# its scripts/ (the board's /root/eval/bin).
# Each run lays the board's files anew (a freshly flashed board) and starts sshd, or has the running
# one re-read its configuration. The code's passwords are taken as they are: this sshd's PAM service
# (kitana-board-sshd) permits. The machine's own /root, /boot and sshd are not touched.
# Usage: bash stubs/board/start.sh   (as root)
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
STATE=/var/lib/kitana-board
BOARD=$STATE/rootfs
CARRIER=zynq_carrier
SSHD=$STATE/kitana-board-sshd
PIDFILE=$STATE/sshd.pid

[ "$(id -u)" = 0 ] || { echo "start.sh: run as root" >&2; exit 1; }

if ! [ -x /usr/sbin/sshd ] || ! [ -x /bin/busybox ] || ! command -v scp >/dev/null; then
    # The machine's own sshd is kept from starting on install (policy-rc.d says no while there is none).
    [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d; chmod 755 /usr/sbin/policy-rc.d; OWN_POLICY=1; }
    apt-get -o DPkg::Lock::Timeout=600 update -qq
    DEBIAN_FRONTEND=noninteractive apt-get -o DPkg::Lock::Timeout=600 install -y -qq \
        openssh-server busybox-static >/dev/null
    [ -z "$OWN_POLICY" ] || rm /usr/sbin/policy-rc.d
fi

# The board's file system. sshd's ChrootDirectory wants every folder on the way root-owned and
# writable by root alone.
mkdir -p $STATE
chmod 755 $STATE
rm -rf $BOARD
mkdir -p $BOARD
cp -R "$HERE/rootfs/." $BOARD/
mkdir -p $BOARD/root/eval/bin
cp "$HERE"/scripts/*.sh $BOARD/root/eval/bin/
chmod 755 $BOARD/root/eval/bin/*.sh $BOARD/sbin/reboot
chmod 755 $BOARD
mkdir -p $BOARD/bin $BOARD/usr/bin $BOARD/dev $BOARD/tmp $BOARD/lib/firmware \
    $BOARD/root/eval/carriers/$CARRIER $BOARD/root/eval/evb_active \
    $BOARD/sys/firmware/devicetree/base $BOARD/sys/kernel/config/device-tree/overlays \
    $BOARD/sys/class/fpga_manager/fpga0 $BOARD/sys/class/leds $BOARD/sys/bus/spi/drivers/ad7768-1 \
    $BOARD/proc
chmod 1777 $BOARD/tmp
ln -s /sys/firmware/devicetree/base $BOARD/proc/device-tree
cp /bin/busybox $BOARD/bin/busybox
for applet in sh ash cat cp mv rm mkdir rmdir ls ln echo printf sed grep egrep awk cut tr head tail \
    sort uniq wc find xargs sha1sum md5sum touch test [ basename dirname readlink realpath stat \
    sleep true false env chmod date uname hexdump od cmp diff tee sync id whoami hostname pwd expr \
    seq mktemp dd; do
    ln -s busybox $BOARD/bin/$applet
done
# sshd runs commands with root's login shell from this machine's passwd, inside the board.
SHELL_PATH=$(getent passwd root | cut -d: -f7)
if [ -n "$SHELL_PATH" ] && ! [ -e "$BOARD$SHELL_PATH" ]; then
    mkdir -p "$BOARD$(dirname "$SHELL_PATH")"
    printf '#!/bin/sh\nexec /bin/sh "$@"\n' > "$BOARD$SHELL_PATH"
    chmod 755 "$BOARD$SHELL_PATH"
fi
# scp answers SSH.NET's ScpClient (the carrier Resources upload); it comes with the libraries it links.
cp "$(command -v scp)" $BOARD/usr/bin/scp
for lib in $(ldd "$(command -v scp)" | grep -o '/[^ ]*'); do
    mkdir -p "$BOARD$(dirname "$lib")"
    cp -L "$lib" "$BOARD$lib"
done
mknod -m 666 $BOARD/dev/null c 1 3 2>/dev/null || : > $BOARD/dev/null

# sshd named kitana-board-sshd takes its PAM service from that name.
cat > /etc/pam.d/kitana-board-sshd <<'EOF'
# PAM service of the board stand-in's sshd (stubs/board/start.sh): any password is taken.
auth     required pam_permit.so
account  required pam_permit.so
session  required pam_permit.so
password required pam_deny.so
EOF
ln -sf /usr/sbin/sshd $SSHD
for type in ed25519 rsa; do
    [ -f $STATE/ssh_host_${type}_key ] || ssh-keygen -q -t $type -N '' -f $STATE/ssh_host_${type}_key
done
mkdir -p /run/sshd
cat > $STATE/sshd_config <<EOF
# sshd configuration of the board stand-in (written by stubs/board/start.sh)
Port 22
ListenAddress 127.0.0.1
HostKey $STATE/ssh_host_ed25519_key
HostKey $STATE/ssh_host_rsa_key
PidFile $PIDFILE
UsePAM yes
PermitRootLogin yes
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
AllowUsers root
X11Forwarding no
AllowTcpForwarding no
PrintMotd no
PrintLastLog no
Subsystem sftp internal-sftp
Match User root
    ChrootDirectory $BOARD
EOF
$SSHD -t -f $STATE/sshd_config

if [ -f $PIDFILE ] && [ "$(readlink /proc/"$(cat $PIDFILE)"/exe 2>/dev/null)" = /usr/sbin/sshd ]; then
    pid=$(cat $PIDFILE)
    kill -HUP $pid
    sleep 0.2
    for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && break; sleep 0.1; done
    echo "board stand-in: sshd $pid re-read its configuration; board files laid anew in $BOARD"
    exit 0
fi
if (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null; then
    echo "board stand-in: port 22 is taken by something else; stop it first" >&2
    exit 1
fi
$SSHD -f $STATE/sshd_config -E $STATE/sshd.log
for _ in $(seq 50); do [ -s $PIDFILE ] && (exec 3<>/dev/tcp/127.0.0.1/22) 2>/dev/null && break; sleep 0.1; done
echo "board stand-in: sshd $(cat $PIDFILE) on 127.0.0.1:22, board files in $BOARD"
