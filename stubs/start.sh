#!/usr/bin/env bash
# Starts the tray here, with the stand-ins of this folder: builds it when it is not built yet,
# seeds the machine hive (MONO_REGISTRY_PATH, default ~/.hkeytray/machine) once, puts the program
# stand-ins on PATH and runs it under Mono, under Xvfb when no DISPLAY is set. Standard input is the
# stand-ins' console (see the README); the stand-ins print every firmware call and message.
set -euo pipefail
cd "$(dirname "$0")/.."
bin=src/bin/Debug/net48
[ -f "$bin/HkeyTray.exe" ] || dotnet build src/HkeyTray.csproj -nologo -v:q
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.hkeytray/machine}"
[ -d "$MONO_REGISTRY_PATH/LocalMachine" ] || bash stubs/seed-registry.sh "$MONO_REGISTRY_PATH"
export PATH="$PWD/$bin:$PATH" MONO_IOMAP=all
cd "$bin"
if [ -n "${DISPLAY:-}" ]; then
  exec mono HkeyTray.exe
else
  exec xvfb-run -a mono HkeyTray.exe
fi
