#!/bin/sh
# Starts the Workbench on this machine with the Axe-Fx II stand-in: the port folder (MIDI_PORTS_DIR,
# /tmp/axe-ports by default), the stand-in with its demo presets, then the Workbench under Mono - on a
# virtual screen (Xvfb, display :99) when there is no display. Type to the stand-in with
#   echo "preset 5" >> /tmp/axe-ports.in      (preset N | scene N | tune NOTE STRING CENTS)
set -e
cd "$(dirname "$0")/.."
export MIDI_PORTS_DIR="${MIDI_PORTS_DIR:-/tmp/axe-ports}"
[ -f src/bin/Release/net48/AxeFXIIControl.exe ] || dotnet build AxeFXIIControl.sln -c Release
mkdir -p "$MIDI_PORTS_DIR"
rm -f "$MIDI_PORTS_DIR/AXE-FX II"
: > "$MIDI_PORTS_DIR.in"
tail -f "$MIDI_PORTS_DIR.in" | mono stubs/AxeFxII/bin/Release/net48/AxeFxII.exe --presets stubs/AxeFxII/presets.txt > "$MIDI_PORTS_DIR.log" 2>&1 &
while [ ! -f "$MIDI_PORTS_DIR/AXE-FX II" ]; do sleep 0.2; done
if [ -z "$DISPLAY" ]; then
    Xvfb :99 -screen 0 1280x900x24 >/dev/null 2>&1 &
    XVFB=$!
    export DISPLAY=:99
    sleep 1
    echo "Workbench on display :99 - e.g. DISPLAY=:99 import -window root shot.png"
fi
mono src/bin/Release/net48/AxeFXIIControl.exe || true
echo quit >> "$MIDI_PORTS_DIR.in"
sleep 1
pkill -f "tail -f $MIDI_PORTS_DIR.in" || true
[ -z "$XVFB" ] || kill "$XVFB"
