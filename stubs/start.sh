#!/usr/bin/env bash
# Start command: builds and starts the loopback stand-ins (stubs/GameServer on ws://127.0.0.1:5299/ws for the game
# server, stubs/ContentServer on http://127.0.0.1:5298 for the content and language-pack downloads), points the game
# at them, gives it the NanumGothic fonts (Debian fonts-nanum) and runs it, under `xvfb-run -a` when no DISPLAY is set.
# The stand-ins stop when the game exits (or the script is stopped). Arguments go to the game.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
fonts=/usr/share/fonts/truetype/nanum
[ -f "$fonts/NanumGothic.ttf" ] || { echo "fonts-nanum is missing: apt-get install fonts-nanum" >&2; exit 1; }

export GARVINEX_SERVER=ws://127.0.0.1:5299/ws
export GARVINEX_MANIFEST=http://127.0.0.1:5298/manifest.json
export GARVINEX_LANG_MANIFEST=http://127.0.0.1:5298/lang.json
export GARVINEX_SITE=http://127.0.0.1:5298 # site links, the bus/skill/award/room images (404 there: cards show their names), the version file
export CONTENT_APP_VER="$(cat 002_Canvas/bin/Debug/net10.0/app.ver 2>/dev/null || true)" # the built one: the update check finds no newer version
export GARVINEX_STREET_DATA="${GARVINEX_STREET_DATA:-${XDG_DATA_HOME:-/tmp}/garvinex}"
export GARVINEX_CJKFONT="${GARVINEX_CJKFONT:-$fonts/NanumGothic.ttf}"

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for port in 5299 5298; do ! up $port || { echo "port $port is already taken" >&2; exit 1; }; done
pids=() gpid=
trap 'set +e; kill "${pids[@]}" 2>/dev/null; [ -z "$gpid" ] || kill -- "-$gpid" 2>/dev/null' EXIT
trap 'exit 130' INT TERM
for s in GameServer ContentServer; do
	out=$(dotnet build "stubs/$s/$s.csproj" -nologo -v q) || { echo "$out" >&2; exit 1; }
	dotnet "stubs/$s/bin/Debug/net10.0/$s.dll" &
	pids+=($!)
done
for port in 5299 5298; do
	for _ in $(seq 150); do up $port && break; sleep 0.2; done
	up $port || { echo "the stand-in on port $port did not start" >&2; exit 1; }
done

# The game reads its UI fonts from Assets/ beside it or in the working folder.
run="$GARVINEX_STREET_DATA/run"
mkdir -p "$run/Assets"
ln -sf "$fonts/NanumSquareRoundR.ttf" "$fonts/NanumSquareRoundB.ttf" "$run/Assets/"
ln -sf "$fonts/NanumGothic.ttf" "$run/Assets/NanumGothic-Regular.ttf"
ln -sf "$fonts/NanumGothicBold.ttf" "$run/Assets/NanumGothic-Bold.ttf"
cd "$run"
game=(dotnet run --project "$root/002_Canvas/Canvas.csproj" -- "$@")
[ -n "${DISPLAY:-}" ] || game=(xvfb-run -a "${game[@]}")
setsid "${game[@]}" &
gpid=$!
wait $gpid
