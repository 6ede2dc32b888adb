#!/bin/sh
# Stand-in for the tunnel engine that LocalTunnelService starts (a host program, not rebuilt here).
# Usage: tunnel-engine.sh <configuration file>. Fails when the file is missing or empty,
# else stays running, carrying no traffic, until it is ended.
if [ ! -s "$1" ]; then
    echo "tunnel-engine: no configuration in '$1'" >&2
    exit 1
fi
while :; do sleep 1; done
