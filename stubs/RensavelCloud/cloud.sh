#!/usr/bin/env bash
# Starts the cloud stand-in on https://localhost:$CLOUD_PORT (44380 unless set) with catalogue.xml,
# appending posted hardware to bin/hardware.xml. The first time, it makes a self-signed certificate
# for localhost and installs it for Mono: the listener's on the port, and trusted by Mono's clients.
# With a command as arguments, it runs that command while the stand-in is up, then stops it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bin=$here/../../bin
port=${CLOUD_PORT:-44380}
certs=~/.config/.mono/httplistener
if [ ! -f "$certs/$port.pvk" ]; then
    tmp=$(mktemp -d)
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
    mkdir -p "$certs"
    openssl x509 -in "$tmp/cert.pem" -outform DER -out "$certs/$port.cer"
    openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$certs/$port.pvk" 2>/dev/null
    cert-sync --quiet --user "$tmp/cert.pem"
    rm -rf "$tmp"
fi
cloud=(mono "$bin/RensavelCloud.exe" "https://localhost:$port/secureservices/CloudService.svc/Msg"
       "$here/catalogue.xml" "$bin/hardware.xml")
[ $# -eq 0 ] && exec "${cloud[@]}"
"${cloud[@]}" &
pid=$!
trap 'kill $pid' EXIT
until (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null; do kill -0 $pid; sleep 0.2; done
"$@"
