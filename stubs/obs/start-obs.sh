#!/bin/bash
# Starts the real OBS Studio (Debian's obs-studio 29, obs-websocket 5.1) under Xvfb for runs and tests
# on Linux: a scratch config folder (XDG_CONFIG_HOME=<dir>/config, nothing real touched), the websocket
# on <port> with a password, the replay buffer on in its profile, a colour source in the scene (OBS 29
# silently asks before starting the replay buffer when the scene has no source) and Desktop Audio.
# Usage: start-obs.sh <dir> [port] [password]   Prints the process group to end: kill -- -<pgid>
# Point the app at the same OBS with XDG_CONFIG_HOME=<dir>/config (Mono's ApplicationData).
set -e
dir=$(realpath -m "${1:?usage: start-obs.sh <dir> [port] [password]}"); port=${2:-4466}; pass=${3:-alvevex}
obs=$dir/config/obs-studio
mkdir -p "$obs/basic/profiles/AlveVex" "$obs/basic/scenes" "$dir/videos"
cat > "$obs/global.ini" <<INI
[General]
FirstRun=true
EnableAutoUpdates=false

[BasicWindow]
SysTrayEnabled=false
WarnBeforeStartingStream=false
WarnBeforeStoppingStream=false
WarnBeforeStoppingRecord=false

[Basic]
Profile=AlveVex
ProfileDir=AlveVex
SceneCollection=AlveVex
SceneCollectionFile=AlveVex

[OBSWebSocket]
FirstLoad=false
ServerEnabled=true
ServerPort=$port
AlertsEnabled=false
AuthRequired=true
ServerPassword=$pass
INI
cat > "$obs/basic/profiles/AlveVex/basic.ini" <<INI
[General]
Name=AlveVex

[Video]
BaseCX=640
BaseCY=360
OutputCX=640
OutputCY=360
FPSType=0
FPSCommon=30

[Output]
Mode=Simple

[SimpleOutput]
FilePath=$dir/videos
RecFormat=mp4
RecQuality=Small
RecEncoder=x264
StreamEncoder=x264
RecRB=true
RecRBTime=30
INI
cat > "$obs/basic/scenes/AlveVex.json" <<'JSON'
{"name": "AlveVex", "current_scene": "Scene", "current_program_scene": "Scene",
 "scene_order": [{"name": "Scene"}], "groups": [], "transitions": [], "current_transition": "Fade",
 "transition_duration": 300,
 "DesktopAudioDevice1": {"id": "pulse_output_capture", "versioned_id": "pulse_output_capture", "name": "Desktop Audio",
   "settings": {"device_id": "default"}},
 "sources": [
  {"id": "scene", "versioned_id": "scene", "name": "Scene",
   "settings": {"id_counter": 1, "items": [{"name": "Colour", "id": 1, "visible": true}]}},
  {"id": "color_source", "versioned_id": "color_source_v3", "name": "Colour",
   "settings": {"color": 4281632856, "width": 640, "height": 360}}]}
JSON
export XDG_CONFIG_HOME=$dir/config
setsid xvfb-run -a -s "-screen 0 1280x720x24" obs --multi --minimize-to-tray --disable-shutdown-check --websocket_ipv4_only \
    >"$dir/obs.out" 2>&1 < /dev/null &
pgid=$!
echo $pgid > "$dir/obs.pgid"
for i in $(seq 1 120); do
    if (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; then echo $pgid; exit 0; fi
    kill -0 $pgid 2>/dev/null || break
    sleep 0.5
done
echo "OBS did not open port $port; see $dir/obs.out" >&2
kill -- -$pgid 2>/dev/null || true
exit 1
