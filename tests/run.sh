#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb, a C compiler; NuGet packages by restore), builds the tray,
# its stand-ins and the tests, and runs the tests under Mono and Xvfb, once per machine the
# stand-in firmware plays: each run gets a fresh HOME (Mono's HKCU) and MONO_REGISTRY_PATH (HKLM).
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
for package in mono-devel xvfb xauth gcc libc6-dev; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ "${#missing[@]}" -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

dotnet build tests/HkeyTray.Tests/HkeyTray.Tests.csproj -nologo -v:q
bin=src/bin/Debug/net48
# The console runner runs from the tray's folder, so that Application.StartupPath is the tray's.
cp -f "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/* "$bin/"

# One X server for every run (under Xvfb when no DISPLAY is set).
if [ -z "${DISPLAY:-}" ]; then
  n=90
  while [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill "$xvfb"' EXIT
  export DISPLAY=":$n"
  for _ in $(seq 100); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
fi

failed=0 total=0 failures=0
home='' registry=''
summary=$(mktemp)
fresh() { # a new machine: empty HOME (HKCU) and a seeded MONO_REGISTRY_PATH (HKLM)
  home=$(mktemp -d) registry=$(mktemp -d)
  bash stubs/seed-registry.sh "$registry"
}
run() { # $1: the machine; $2: the stand-in firmware's settings (VAR=value ...); then xunit filters
  local machine=$1 settings=$2
  shift 2
  echo "== machine: $machine"
  # shellcheck disable=SC2086
  env HOME="$home" MONO_REGISTRY_PATH="$registry" LANG=en_US.UTF-8 MONO_IOMAP=all \
      PATH="$PWD/$bin:$PATH" STUBS_LOG="$(mktemp)" $settings \
      mono "$bin/xunit.console.exe" "$bin/HkeyTray.Tests.dll" -noappdomain -parallel none -noshadow "$@" \
      | tee "$summary" || failed=1
  local counts
  counts=$(grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+' "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')
  read -r t e f <<<"${counts:-0 1 0}"
  total=$((total + t)) failures=$((failures + e + f))
}
fresh
run "3-zone RGB keyboard" "" -notrait machine=perkey -notrait machine=white -notrait machine=later
# Started again in German, polling the disk every second, with a max fan mode and GPU offsets stored.
run "3-zone RGB keyboard, started again" \
  "LANG=de_DE.UTF-8 FIRMWARE_GetHDPollingTime=1 TRAY_STORED=EC/FanMode=1,GPU/GPUOC_Freq=100,GPU/GPUMOC_Freq=-50" \
  -trait machine=later
fresh
run "per-key RGB keyboard, I2C touchpad" "FIRMWARE_KBType=3 FIRMWARE_GetTP_SW=2" -trait machine=perkey
fresh
run "white keyboard option, no wireless adapter" "FIRMWARE_GetTP_SW=1 FIRMWARE_KBType=1 STUB_WLAN_COUNT=0" -trait machine=white
echo "$((total - failures)) passed, $failures failed"
[ "$failures" -eq 0 ] || failed=1
exit "$failed"
