#!/usr/bin/env bash
# Builds everything, lays the stand-in ProSafe-RS installation (TOP folder and Mono's registry, MONO_REGISTRY_PATH)
# in a temporary folder, then runs all tests with xunit's console runner under Mono. -noappdomain: the collectors need Assembly.GetEntryAssembly().
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
export MONO_REGISTRY_PATH="$work/registry"
bash stubs/install-prosafe-rs.sh "$work/top"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/RS.Tests/bin/Debug/net48/RS.Tests.dll -noappdomain -parallel none
