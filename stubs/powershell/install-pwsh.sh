#!/usr/bin/env bash
# Stand-in for Windows PowerShell, which these machines lack: installs the real PowerShell 7 (the .NET tool
# "PowerShell", pwsh) when missing, and places a launcher for it where the uninstaller starts powershell.exe:
# System\WindowsPowerShell\v1.0\powershell.exe, where the System folder is "" under Mono, so under the installer's
# working folder ~/.local/share/TheTenthRiftUpdater. Run it once before uninstalling.
set -eu
folder=$HOME/.local/share/TheTenthRiftUpdater/WindowsPowerShell
[ -x "$folder/pwsh/pwsh" ] || dotnet tool install --tool-path "$folder/pwsh" PowerShell --version 7.6.10
mkdir -p "$folder/v1.0"
printf '#!/bin/sh\nexec "%s" "$@"\n' "$folder/pwsh/pwsh" > "$folder/v1.0/powershell.exe"
chmod +x "$folder/v1.0/powershell.exe"
