#!/usr/bin/env bash
# Starts BrideTra here: builds if needed, starts the SelneNo stand-in (stubs/selneno-server) if it is
# not running, seeds its data with this machine's IPv4 address as the register's listen address,
# points a first-run ayarlar.json at it and runs BrideTra.exe in the 32-bit Mono with the given switches.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
M=${MONO32:-/opt/mono32}
port=${SELNENO_PORT:-8765}
data=${SELNENO_DATA:-/var/tmp/selneno-data}
[ -x "$M/wrap/mono" ] || bash "$here/scripts/setup.sh"
exe="$here/001_BrideTra/bin/Debug/net48/BrideTra.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here/001_BrideTra" "$here/002_BrideTraCore" "$here/003_BrideTraInpos" "$here/stubs/InposExt.Net" -name '*.cs' -newer "$exe")" ]; then
  dotnet build -v q --nologo "$here/001_BrideTra/BrideTra.csproj" >/dev/null
fi

if [ ! -d "$data" ]; then
  mkdir -p "$data/jobs" && cp "$here"/stubs/selneno-server/seed/*.json "$data/"
fi
ip=$(hostname -I 2>/dev/null | tr ' ' '\n' | grep -E '^[0-9.]+$' | grep -v '^127\.' | head -n1 || true)
python3 - "$data/branches.json" "$ip" <<'PY'
import json, sys
path, ip = sys.argv[1], sys.argv[2]
branches = json.load(open(path, encoding="utf-8"))
for branch in branches.values():
    for device in branch.get("devices", []):
        device["ip"] = ip
json.dump(branches, open(path, "w", encoding="utf-8"), ensure_ascii=False, indent=2)
PY
if ! python3 -c "import socket,sys; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null; then
  nohup python3 "$here/stubs/selneno-server/server.py" --port "$port" --data "$data" >"$data/server.log" 2>&1 &
  for _ in $(seq 50); do python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null && break; sleep 0.1; done
fi

settings=/usr/share/BrideTra/ayarlar.json
if [ ! -f "$settings" ]; then
  mkdir -p "$(dirname "$settings")"
  printf '{\n  "ApiBaseUrl": "http://127.0.0.1:%s/api/",\n  "TenantHost": "magaza.example"\n}\n' "$port" > "$settings"
fi

export MONO_IOMAP=all PATH="$here/stubs/win32:$PATH"
if [ -n "${DISPLAY:-}" ]; then
  exec "$M/wrap/mono" "$exe" "$@"
else
  exec xvfb-run -a -s "-screen 0 1280x800x24" "$M/wrap/mono" "$exe" "$@"
fi
