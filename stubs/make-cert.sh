#!/usr/bin/env bash
# Makes the self-signed certificate that Mono's HttpListener needs to serve https on each given port
# (for 127.0.0.1), where Mono looks for it: ~/.config/.mono/httplistener/<port>.cer and <port>.pvk.
set -eu
dir=~/.config/.mono/httplistener
mkdir -p "$dir"
tmp=$(mktemp -d)
for port in "$@"; do
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$tmp/k.pem" -out "$tmp/c.pem" -days 30 -subj /CN=127.0.0.1 2>/dev/null
  openssl x509 -in "$tmp/c.pem" -outform DER -out "$dir/$port.cer"
  openssl rsa -in "$tmp/k.pem" -outform PVK -pvk-none -out "$dir/$port.pvk" 2>/dev/null
done
rm -rf "$tmp"
