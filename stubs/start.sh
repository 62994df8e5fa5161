#!/usr/bin/env bash
# Starts QuavoNia with what it needs from stubs/: builds the client (with the user32.dll stand-in)
# and the box-server replacement, starts the server on localhost:8080, the ApiBase of the shipped
# fenrovan-box.ini, then the client, and stops the server when the client closes.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/src/QuavoNia.csproj" -c Release -nologo -v q
dotnet build "$root/stubs/BoxServer/BoxServer.csproj" -c Release -nologo -v q
mono "$root/stubs/BoxServer/bin/Release/net48/BoxServer.exe" 8080 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 100); do (exec 3<>/dev/tcp/localhost/8080) 2>/dev/null && break; sleep 0.2; done
mono "$root/src/bin/Release/net48/QuavoNia.exe"
