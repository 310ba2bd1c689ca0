#!/usr/bin/env bash
# Stand-in for a ProSafe-RS installation on an engineering PC. Lays the TOP folder: WELBETOR\INSTALL (one folder of
# that name on Linux, as the add-on asks for it) with Trev.txt (R4.03.00) and patch files older, equal to and newer
# than it, and WELBETOR/program with the RevInf tools (the device stand-ins, built by dotnet build); then sets HKEY_LOCAL_MACHINE\Software\WELBETOR\ProSafe-RS
# COMMON\TOP and Install\PackageGroup in Mono's registry, in the folder MONO_REGISTRY_PATH names.
# Usage: MONO_REGISTRY_PATH=<registry folder> bash stubs/install-prosafe-rs.sh <TOP folder>
set -euo pipefail
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the folder of the Mono registry}"
top=$(realpath -m "$1")
here=$(cd "$(dirname "$0")" && pwd)
install="$top/WELBETOR\\INSTALL"
mkdir -p "$install" "$top/WELBETOR/program"
printf 'R4.03.00\r\n' > "$install/Trev.txt"
for patch in R40200 R40300 R40310 R40320; do
    printf '%s\r\n' "$patch" > "$install/$patch.txt"
done
for tool in RHHScsInf RHHIOMInf; do
    cp "$here/$tool/bin/Debug/net48/$tool.exe" "$top/WELBETOR/program/"
done
csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\WELBETOR\\ProSafe-RS\\COMMON\", \"TOP\", @\"$top\");
Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\WELBETOR\\ProSafe-RS\\Install\", \"PackageGroup\", \"RS\");"
echo "ProSafe-RS stand-in installed: TOP=$top, registry in $MONO_REGISTRY_PATH"
