#!/usr/bin/env bash
# Stand-in for the internet that Network.IsOffline checks (https://google.com): points google.com
# at this machine in /etc/hosts, has Mono trust a self-signed certificate for it
# (cert-sync --user) and serves HTTPS on 127.0.0.1:443 with `openssl s_server -www`, in the
# background. Safe to run twice: each step is skipped when it is already done. Needs root.
set -euo pipefail
state="${SELVOTO_INTERNET_STATE:-${TMPDIR:-/tmp}/selvoto-internet}"
mkdir -p "$state"

grep -qE '^127\.0\.0\.1[[:space:]]+google\.com([[:space:]]|$)' /etc/hosts || echo '127.0.0.1 google.com' >> /etc/hosts

if [ ! -f "$state/google.com.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj '/CN=google.com' \
        -addext 'subjectAltName=DNS:google.com' \
        -keyout "$state/google.com.key" -out "$state/google.com.pem" 2>/dev/null
fi
cert-sync --quiet --user "$state/google.com.pem"

if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
    setsid nohup openssl s_server -quiet -accept 127.0.0.1:443 -www \
        -cert "$state/google.com.pem" -key "$state/google.com.key" >"$state/server.log" 2>&1 < /dev/null &
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break
        sleep 0.1
    done
fi
