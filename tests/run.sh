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
# The tray host, docked at the top right, where the tray menu check clicks the icon.
trayer --edge top --align right --widthtype pixel --width 100 --height 32 >/dev/null 2>&1 &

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

poll() { # half-seconds, then the command (a string, evaluated each time) until it succeeds
    for _ in $(seq "$1"); do eval "$2" && return 0; sleep 0.5; done
    return 1
}
visible() { [ "$(xdotool search --onlyvisible --name "^$1\$" 2>/dev/null | wc -l)" -eq "$2" ]; }
panel() { xdotool search --name '^panel$' | head -n 1; }
app_root=$work/settings-home/.local/share/ObvoTra/WebView2Pilot

# The display settings job on a fresh HOME: /displays opens the settings at the countdown; Player
# screen 2 switched on without a display is refused with a warning, then saved on the second display.
displays_job() {
    local settings box
    mkdir -p "$work/settings-home"
    xdotool mousemove 1100 100 # on the 1280x720 screen alone, so player screen 1 defaults to it
    HOME=$work/settings-home mono $exe /displays >"$work/displays.out" 2>&1 &
    app=$!
    poll 120 'visible "ObvoTra display settings" 1' || return 1
    settings=$(xdotool search --onlyvisible --name '^ObvoTra display settings$')
    xdotool windowfocus --sync "$settings" key --delay 200 Tab Tab space Return
    poll 40 'visible "ObvoTra display settings" 2' || return 1
    box=$(xdotool search --onlyvisible --name '^ObvoTra display settings$' | grep -vx "$settings")
    xdotool windowfocus --sync "$box" key Return
    poll 40 'visible "ObvoTra display settings" 1' || return 1
    [ ! -e "$app_root/displays.json.previous" ] || return 1
    # Mono's keyboard stays with the closed warning until the window loses and regains X focus;
    # the window's focus is then on Save, three fields after Player screen 2's display list.
    xdotool windowfocus --sync "$(panel)" windowfocus --sync "$settings" \
        key --delay 200 shift+Tab shift+Tab shift+Tab End Return
    poll 120 'visible "ObvoTra Player for Windows" 2 && visible "ObvoTra Player is starting" 0' &&
        [ -e "$app_root/displays.json.previous" ] && [ -s "$app_root/Screens/Screen2/network-key" ] &&
        python3 - "$app_root/displays.json" <<'PY'
import json, sys
slots = json.load(open(sys.argv[1], encoding="utf-8-sig"))["Displays"]
on = [s["MonitorId"].lower() for s in slots if s["Enabled"] and s["MonitorId"]]
sys.exit(not (slots[0]["Enabled"] and slots[1]["Enabled"] and not slots[2]["Enabled"] and len(set(on)) == 2))
PY
}
check "display settings: refused, then saved for two players" displays_job

# The tray menu job, in the same run: the tray host is raised over the TopMost players, the icon's
# menu opened with a right click and walked with the keyboard.
tray_menu() {
    local X Y WIDTH HEIGHT SCREEN WINDOW count
    eval "$(xdotool getwindowgeometry --shell "$(panel)")"
    count=$(xdotool search --onlyvisible --name '' | wc -l)
    xdotool windowraise "$(panel)" mousemove $((X + WIDTH - 13)) $((Y + HEIGHT / 2)) click 3
    poll 20 '[ "$(xdotool search --onlyvisible --name "" | wc -l)" -gt "$count" ]' && xdotool key --delay 200 "$@"
}
navigations() { cat "$app_root/player.log" 2>/dev/null | grep -c "Player navigation"; }
tray_job() {
    local before code
    # Four failed navigations for each player: their next retries are 40 s away, so new lines
    # within 20 s come from the restart.
    poll 180 '[ "$(navigations)" -ge 8 ]' && before=$(navigations) &&
        tray_menu Down Down Down Right Down Down Return &&
        poll 40 '[ "$(navigations)" -ge $((before + 2)) ]' &&
        tray_menu Down Down Down Down Down Down Return &&
        poll 30 '! kill -0 $app 2>/dev/null' || { kill $app 2>/dev/null; return 1; }
    wait $app; code=$?
    [ $code -eq 0 ] && tail -n 1 "$app_root/player.log" | grep -q "Player stopped$"
}
check "tray menu: restart all player screens, then stop" tray_job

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
