#!/usr/bin/env bash
# Lays out a game folder on this machine's stand-ins and starts the launcher there; the
# arguments reach Jugar.exe. The folder is AC4_GAME, else out/game: Jugar.exe, the
# VulkanRuntime/runtime folder, the stand-in source tree and a copy of the MSYS2 stand-in
# (pacman writes into it). What is already there stays, so a second run finds the first one's
# build; delete the folder for a fresh layout.
set -e
repo=$(cd "$(dirname "$0")/.." && pwd)
game=$(realpath -m "${AC4_GAME:-$repo/out/game}")
bin=$repo/Jugar/bin/Debug/net48
[ -f "$bin/Jugar.exe" ] || dotnet build "$repo/Jugar/Jugar.csproj" -v q >&2
mkdir -p "$game/VulkanRuntime/runtime"
cp "$bin/Jugar.exe" "$bin/Jugar.exe.config" "$bin/libuser32.so" "$game/"
[ -d "$game/VulkanRuntime/source" ] || cp -r "$repo/stubs/source" "$game/VulkanRuntime/source"
[ -d "$game/msys64" ] || cp -r "$repo/stubs/msys64" "$game/msys64"
export AC4_MSYS=$game/msys64 PATH="$repo/stubs/bin:$PATH" MONO_IOMAP=all
cd "$game"
exec mono "$game/Jugar.exe" "$@"
