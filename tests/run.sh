#!/usr/bin/env bash
# Builds the installer and its tests, then runs the tests under Mono and Xvfb with HOME at a fresh
# temporary folder (desktop, ~/.local/share and Mono's registry all live under HOME) and stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests -c Release
bin="$PWD/tests/bin/Release/net48"
home=$(mktemp -d)
mkdir "$home/Desktop"
trap 'rm -rf "$home"' EXIT
cd "$home"
HOME="$home" PATH="$OLDPWD/stubs:$PATH" xvfb-run -a mono "$bin/xunit.console.exe" "$bin/Tests.dll" -noappdomain -parallel none
