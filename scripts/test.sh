#!/usr/bin/env bash
# Installs what is missing, builds the solution and runs the tests in the 32-bit Mono under Xvfb.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/setup.sh"
cd "$here"
dotnet build -v q --nologo BrideTra.slnx
# The tests use the program's data folder (/usr/share/BrideTra under Mono): set it aside, put it back at the end.
data=/usr/share/BrideTra saved=$(mktemp -d)
if [ -d "$data" ]; then cp -a "$data" "$saved/"; fi
trap 'rm -rf "$data"; if [ -d "$saved/BrideTra" ]; then cp -a "$saved/BrideTra" "$data"; fi; rm -rf "$saved"' EXIT
export MONO_IOMAP=all PATH="${MONO32:-/opt/mono32}/wrap:$here/stubs/win32:$PATH"
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test --no-build -v q --nologo BrideTra.slnx "$@"
