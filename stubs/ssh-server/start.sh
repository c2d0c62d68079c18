#!/usr/bin/env bash
# Stand-in for the servers the program manages: starts Debian's OpenSSH server on 127.0.0.1 for the
# root account (password and key login), with systemd-run, systemctl and docker shims first on the
# PATH of every command run over SSH. Host keys, sshd_config, the client key pair, the log and the
# env file server.env live in SELREVIA_SSHD_DIR (default /tmp/selrevia-sshd).
#
# Environment: SELREVIA_SSHD_DIR, SELREVIA_SSH_PORT (preferred port, default 2222; the next free
# one is taken when it is in use), SELREVIA_SSH_PASSWORD (root password; default: the one of the
# previous start, else a generated one). With the server already running it sets that password
# again and prints the env.
# server.env holds KEY=value lines, unquoted, one per line.
set -euo pipefail

dir=${SELREVIA_SSHD_DIR:-/tmp/selrevia-sshd}
env_file="$dir/server.env"

if [ "$(id -u)" -ne 0 ]; then
	echo "start.sh: must run as root (the stand-in serves the root account)" >&2
	exit 1
fi

install -d -m 700 "$dir"
exec 9>"$dir/.start.lock"
flock 9

# The shims are copied on every start, so that the server's PATH does not depend on this checkout.
shims="$dir/shims"
rm -rf "$shims" && cp -r "$(dirname "$0")/shims" "$shims"

running() {
	[ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null
}

# Already running: the root password is set again (another folder's server may have changed it),
# then the env is printed.
if running && [ -f "$env_file" ]; then
	printf 'root:%s\n' "$(sed -n 's/^SELREVIA_SSH_PASSWORD=//p' "$env_file")" | chpasswd
	cat "$env_file"
	exit 0
fi

# The packages the server and the engine stand-in need.
missing=()
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
command -v jq >/dev/null || missing+=(jq)
command -v ss >/dev/null || missing+=(iproute2)
command -v sshpass >/dev/null || missing+=(sshpass)
command -v openssl >/dev/null || missing+=(openssl)
if [ ${#missing[@]} -gt 0 ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get install -y --no-install-recommends "${missing[@]}" >/dev/null 2>&1 \
		|| { apt-get update >/dev/null && apt-get install -y --no-install-recommends "${missing[@]}" >/dev/null; }
fi

previous() {
	[ -f "$env_file" ] && sed -n "s/^$1=//p" "$env_file" | head -n 1 || true
}

# Password: given, previous or generated; it must pass Core's SshPasswordPolicy.
password=${SELREVIA_SSH_PASSWORD:-$(previous SELREVIA_SSH_PASSWORD)}
valid_password() {
	[ ${#1} -ge 8 ] && [[ $1 =~ [A-Z] ]] && [[ $1 =~ [a-z] ]] && [[ $1 =~ [0-9] ]] && [[ $1 != *[[:space:]]* ]]
}
if [ -z "$password" ]; then
	until valid_password "$password"; do
		password=$(LC_ALL=C tr -dc 'A-Za-z0-9' </dev/urandom | head -c 20 || true)
	done
elif ! valid_password "$password"; then
	echo "start.sh: the root password needs 8 or more characters with upper case, lower case and a digit, and no spaces" >&2
	exit 1
fi
printf 'root:%s\n' "$password" | chpasswd

# Port: the preferred or previous one when free, else the next free one.
port_free() {
	[ -z "$(ss -Hltn "sport = :$1")" ]
}
port=${SELREVIA_SSH_PORT:-$(previous SELREVIA_SSH_PORT)}
port=${port:-2222}
until port_free "$port"; do
	port=$((port + 1))
done

[ -f "$dir/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C selrevia-standin-host -f "$dir/host_ed25519"
[ -f "$dir/client_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -C selrevia-standin-client -f "$dir/client_ed25519"
cp "$dir/client_ed25519.pub" "$dir/authorized_keys"

cat >"$dir/sshd_config" <<CONFIG
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_ed25519
PidFile $dir/sshd.pid
PermitRootLogin yes
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
AuthorizedKeysFile $dir/authorized_keys
StrictModes no
UsePAM yes
PrintMotd no
Subsystem sftp internal-sftp
SetEnv PATH=$shims:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin
CONFIG

mkdir -p /run/sshd
rm -f "$dir/sshd.pid"
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for _ in $(seq 50); do
	running && ! port_free "$port" && break
	sleep 0.1
done
if ! running; then
	echo "start.sh: sshd did not start; see $dir/sshd.log" >&2
	exit 1
fi

fingerprint=$(ssh-keygen -lf "$dir/host_ed25519.pub" -E sha256 | cut -d ' ' -f 2)
cat >"$env_file.tmp" <<ENV
SELREVIA_SSH_HOST=127.0.0.1
SELREVIA_SSH_PORT=$port
SELREVIA_SSH_USER=root
SELREVIA_SSH_PASSWORD=$password
SELREVIA_SSH_KEY_PATH=$dir/client_ed25519
SELREVIA_SSH_HOST_KEY_ALGORITHM=ssh-ed25519
SELREVIA_SSH_HOST_FINGERPRINT=$fingerprint
SELREVIA_SSH_HOST_PUBLIC_KEY=$dir/host_ed25519.pub
ENV
mv "$env_file.tmp" "$env_file"
cat "$env_file"
