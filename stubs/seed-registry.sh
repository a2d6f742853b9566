#!/bin/sh
# Stand-in machine hive, used only when HkeyTray runs under Mono on Linux: copies the seed keys of
# stubs/registry (Mono's layout: LocalMachine/<key path in lower case>/values.xml) into the
# directory given, which is then named by MONO_REGISTRY_PATH; runs write there, not in the repo.
# Usage: stubs/seed-registry.sh <dir>
set -e
[ $# -eq 1 ] || { echo "usage: $0 <dir>" >&2; exit 2; }
mkdir -p "$1"
cp -R "$(dirname "$0")/registry/." "$1/"
