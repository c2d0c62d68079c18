#!/usr/bin/env bash
# Stops the stand-in SSH server that start.sh started (stubs/ssh-server/start.sh); its folder,
# keys and server.env stay, so the next start keeps the host key, port and password.
set -euo pipefail

dir=${SELREVIA_SSHD_DIR:-/tmp/selrevia-sshd}
if [ -f "$dir/sshd.pid" ] && kill "$(cat "$dir/sshd.pid")" 2>/dev/null; then
	rm -f "$dir/sshd.pid"
	echo "stopped the SSH server of $dir"
else
	echo "no SSH server of $dir is running"
fi
