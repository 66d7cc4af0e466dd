#!/usr/bin/env bash
# Makes the sample game folder that the stand-in release server publishes (no large data is committed):
#   make-sample-game.sh FOLDER        the stand-in game and C++ runtime setup, built from sample-game/, and content data
#                                     spanning several 1-8 MB blocks
#   make-sample-game.sh FOLDER TEXT   writes TEXT into the middle of the content data, changing one block, before
#                                     publishing the next revision
set -eu
here=$(cd "$(dirname "$0")" && pwd); game=$1
pak=$game/TheTenthRift/Content/Paks/TheTenthRift-WindowsClient.pak
if [ $# -gt 1 ]; then printf '%s' "$2" | dd of="$pak" bs=1 seek=16000000 conv=notrunc status=none; exit; fi
mkdir -p "$game/TheTenthRift/Binaries/Win64" "$game/Engine/Extras/Redist/en-us" "$game/TheTenthRift/Content/Paks" "$game/TheTenthRift/Content/Localization"
mcs -out:"$game/TheTenthRift/Binaries/Win64/TheTenthRift.exe" "$here/sample-game/TheTenthRift.cs"
mcs -out:"$game/Engine/Extras/Redist/en-us/vc_redist.x64.exe" "$here/sample-game/vc_redist.cs"
openssl enc -aes-256-ctr -nosalt -pbkdf2 -pass pass:ttr-sample </dev/zero 2>/dev/null | head -c 24000000 > "$pak"
yes "The Tenth Rift sample localization line" | head -c 3000000 > "$game/TheTenthRift/Content/Localization/Game.locres"
