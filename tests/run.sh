#!/usr/bin/env bash
# Builds Release, starts its own Xvfb with two screens, runs each check with HOME in a temporary
# folder, prints each check's result and a closing "N passed, N failed" line.
set -u
cd "$(dirname "$0")/.."
work=$(mktemp -d)
export HOME=$work/home
mkdir -p "$HOME"
passed=0 failed=0
check() { # name, then the command that must succeed
    local name=$1; shift
    if "$@"; then echo "PASS $name"; passed=$((passed + 1)); else echo "FAIL $name"; failed=$((failed + 1)); fi
}

dotnet build CalraVel.csproj -c Release -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
exe=bin/Release/net48/CalraVel.exe

display=90
while [ -e /tmp/.X$display-lock ] || [ -e /tmp/.X11-unix/X$display ]; do display=$((display + 1)); done
Xvfb :$display +xinerama -screen 0 1280x720x24 -screen 1 1024x768x24 >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb 2>/dev/null; rm -rf "$work"' EXIT
export DISPLAY=:$display
for _ in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.1; done

check "self-test" mono $exe /self-test

preview() { mono $exe "$1" "$2" && [ "$(head -c 8 "$2" | od -An -tx1 | tr -d ' \n')" = 89504e470d0a1a0a ]; }
check "display settings preview" preview /display-preview "$work/displays.png"
check "countdown preview" preview /startup-preview "$work/startup.png"

# The start job: countdown, one player on the display under the cursor, its first navigation
# (the entry host can't be reached here), then Ctrl+Alt+Q through the hotkey's key polling.
start_job() {
    local root=$HOME/.local/share/ObvoTra/WebView2Pilot pid code
    mono $exe >"$work/start.out" 2>&1 &
    pid=$!
    for _ in $(seq 60); do grep -q "Player navigation" "$root/player.log" 2>/dev/null && break; sleep 1; done
    xdotool keydown ctrl+alt+q
    for _ in $(seq 30); do kill -0 $pid 2>/dev/null || break; sleep 0.5; done
    xdotool keyup ctrl+alt+q
    kill -0 $pid 2>/dev/null && { kill $pid; return 1; }
    wait $pid; code=$?
    [ $code -eq 0 ] && [ -s "$root/displays.json" ] && [ -s "$root/network-key" ] &&
        grep -q "Player navigation" "$root/player.log" && tail -n 1 "$root/player.log" | grep -q "Player stopped$"
}
check "start, play and stop with Ctrl+Alt+Q" start_job

# The update feed: a copy built with a throw-away signer pinned takes the signed feed and refuses
# it once policy.json changes after signing; the default build pins no signer and refuses it too.
signer=$(bash tests/make-feed.sh "$work/feed")
dotnet build CalraVel.csproj -c Release -nologo -v q -p:ReleaseSigner="$signer" -p:IntermediateOutputPath="$work/obj/" -o "$work/signed" >/dev/null
check "update feed test with the pinned signer" mono "$work/signed/CalraVel.exe" /update-feed-test "$work/feed"
check "update feed refused by the default build" bash -c "! mono $exe /update-feed-test '$work/feed'"
sed -i 's/"rolloutPercent":100/"rolloutPercent":99/' "$work/feed/policy.json"
check "update feed refused after policy.json changed" bash -c "! mono '$work/signed/CalraVel.exe' /update-feed-test '$work/feed'"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
