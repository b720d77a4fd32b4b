#!/usr/bin/env bash
# Starts the program: builds it, then runs the player with the arguments given here
# (--input FILE for an input script; without one, commands are read from standard input).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dotnet build "$here/player/Player.csproj" -c Release -v q -nologo -clp:ErrorsOnly >&2
exec dotnet "$here/player/bin/Release/net10.0/Player.dll" "$@"
