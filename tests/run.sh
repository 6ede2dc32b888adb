#!/usr/bin/env bash
# Builds everything (the program, the library, the stand-ins), starts the backend stand-in on 127.0.0.1
# and runs the tests against it. Usage: bash tests/run.sh
set -euo pipefail
cd "$(dirname "$0")/.."

mkdir -p stubs/crypto/bin
gcc -shared -fPIC -O2 -o stubs/crypto/bin/crypto.dll stubs/crypto/crypto.c
dotnet build GarbeTra.slnx

work=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
secret="test-secret-$RANDOM$RANDOM"
dotnet stubs/backend/bin/Debug/net10.0/Backend.dll --port "$port" --secret "$secret" --data "$work/backend.json" &
backend=$!
trap 'kill $backend 2>/dev/null; rm -rf "$work"' EXIT
for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.1
done

export LD_LIBRARY_PATH="$PWD/stubs/crypto/bin"
export GARBETRA_API_URL="http://127.0.0.1:$port/api/mobile/"
export GARBETRA_API_SECRET="$secret"
export GARBETRA_TUNNEL_ENGINE="$PWD/stubs/tunnel-engine/tunnel-engine.sh"
export GARBETRA_BACKEND_DATA="$work/backend.json"
dotnet test tests/GarbeTra.Tests --no-build
