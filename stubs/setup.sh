#!/bin/bash
# Sets up the stand-ins of this folder and starts the stand-in server (server.py) if it is not
# listening yet: updates.example points at 127.0.0.1 in /etc/hosts, and Mono trusts the server's
# self-signed certificate. Its log is state/server.log.
set -e
here=$(cd "$(dirname "$0")" && pwd)
grep -q '[[:space:]]updates\.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
cert=$(python3 "$here/server.py" --cert)
cert-sync --user "$cert" > /dev/null
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  nohup python3 "$here/server.py" > "$here/state/server.log" 2>&1 &
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
fi
