#!/usr/bin/env bash
# Starts VAULT Synk with the stand-ins: two BOX server stand-ins (BaseUrl, SecondaryUrl) and stubs/appsettings.stub.json.
# Usage: stubs/run.sh [program arguments...]   e.g. stubs/run.sh -noST silent
set -euo pipefail

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$root"
for project in Box.Applications.Synk.sln; do
  out="$(dotnet build "$project" -v q -nologo 2>&1)" || { echo "$out" >&2; echo "build of $project failed" >&2; exit 1; }
done

bin="$root/stubs/BoxServer/bin"
ports=(47101 47102)
pids=()
stop() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap stop EXIT
for port in "${ports[@]}"; do
  dotnet "$bin/Debug/net10.0/BoxServer.dll" --urls "http://127.0.0.1:$port" >"$bin/boxserver-$port.log" 2>&1 &
  pids+=($!)
done

ping() { timeout 2 bash -c "exec 3<>/dev/tcp/127.0.0.1/$1; printf 'GET /Ping HTTP/1.0\r\n\r\n' >&3; grep -q true <&3" 2>/dev/null; }
for try in $(seq 50); do
  for p in "${pids[@]}"; do kill -0 "$p" 2>/dev/null || { echo "BOX server stand-in stopped, see $bin/boxserver-*.log" >&2; exit 1; }; done
  ping "${ports[0]}" && ping "${ports[1]}" && break
  [ "$try" = 50 ] && { echo "BOX server stand-ins do not answer /Ping, see $bin/boxserver-*.log" >&2; exit 1; }
  sleep 0.2
done

rc=0
(cd src/bin/Debug/net10.0 && dotnet Box.Applications.Synk.dll -appsettings "$root/stubs/appsettings.stub.json" "$@") || rc=$?
exit "$rc"
