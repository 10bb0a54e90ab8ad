#!/usr/bin/env bash
# Installs what is missing, builds the solution and runs the tests in the 32-bit Mono under Xvfb.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
bash "$here/scripts/setup.sh"
cd "$here"
dotnet build -v q --nologo BrideTra.slnx
export MONO_IOMAP=all PATH="${MONO32:-/opt/mono32}/wrap:$here/stubs/win32:$PATH"
xvfb-run -a -s "-screen 0 1280x800x24" dotnet test --no-build -v q --nologo BrideTra.slnx "$@"
