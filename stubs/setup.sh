#!/usr/bin/env bash
# Prepares this machine for running the program (all under $HOME):
#  - builds the player stand-in (cloudmusic/cloudmusic.c) to ~/.local/share/cloudmusic-stub/cloudmusic.exe,
#    with an empty libcef.dll beside it;
#  - links the machine's node at ~/.local/share/Programs/nodejs/node.exe (one of the places the
#    program probes for Node); --no-node skips that (and removes an earlier link), to try the download;
#  - registers the player stand-in under HKCU App Paths, where the program reads the registry, and
#    creates the HKCU Run key that every Windows profile has (the autostart value goes there).
set -e
here=$(cd "$(dirname "$0")" && pwd)
player="$HOME/.local/share/cloudmusic-stub"
mkdir -p "$player"
gcc -O2 -o "$player/cloudmusic.exe" "$here/cloudmusic/cloudmusic.c"
: > "$player/libcef.dll"
nodedir="$HOME/.local/share/Programs/nodejs"
if [ "$1" = "--no-node" ]; then
  rm -f "$nodedir/node.exe"
else
  mkdir -p "$nodedir"
  ln -sf "$(command -v node)" "$nodedir/node.exe"
fi
csharp -e "Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\Microsoft\Windows\CurrentVersion\App Paths\cloudmusic.exe\").SetValue(\"\", \"$player/cloudmusic.exe\"); Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\Microsoft\Windows\CurrentVersion\Run\");" > /dev/null
echo "setup done: player $player/cloudmusic.exe"
