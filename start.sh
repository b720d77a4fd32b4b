#!/usr/bin/env bash
# Starts the program: builds it, starts the GIPHY stand-in on a free loopback port (stopped when the
# app exits) with http_proxy pointing at it, lays out the player folder in out/player and runs the
# device app there, which launches the 2D UI app (its log: out/player/ui.log). --ui-input FILE is the
# 2D UI app's input script. Other arguments are passed on: --input FILE (an input script; without one,
# commands are read from redirected standard input), a deep link hashtagcontent://scene/<guid>, --2d.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
args=()
while [ $# -gt 0 ]; do
	if [ "$1" = --ui-input ]; then
		export DIORAMA_UI_INPUT="$(realpath "$2")" # read by the 2D UI app's launcher (player/PlayerFolder.cs)
		shift 2
	else
		args+=("$1")
		shift
	fi
done
for p in player/Player.csproj stubs/giphy/Giphy.csproj; do
	out="$(dotnet build "$here/$p" -c Release -v q -nologo)" || { echo "$out" >&2; exit 1; }
done
bin="$here/player/bin/Release/net10.0"
fifo="$(mktemp -u)"; mkfifo "$fifo"
dotnet "$here/stubs/giphy/bin/Release/net10.0/Giphy.dll" --port 0 --quiet </dev/null >"$fifo" &
giphy=$!
trap 'kill $giphy 2>/dev/null || true; rm -f "$fifo"' EXIT
read -r line <"$fifo"
export http_proxy="http://127.0.0.1:$(echo "$line" | sed 's|.*:\([0-9]*\)/$|\1|')"
data="$(dotnet "$bin/Player.dll" --layout "$here/out/player")"
mkdir -p "$HOME/Desktop" # where scene videos go (Diorama/VideoRecordings), a folder every Windows user has
dotnet "$bin/Player.dll" --product Diorama --data "$data" "${args[@]}"
