#!/bin/bash
# Запуск собранной программы здесь, под Mono, с заглушками из stubs/: Xvfb с двумя экранами (если нет DISPLAY),
# принтеры CUPS, весы на 127.0.0.1:5001, пара псевдотерминалов для VFD. Стандартный ввод — сторона страницы.
# Всё, что видно снаружи, лежит в папке $KIOSK_RUN (по умолчанию /tmp/kiosk).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
bin=$root/src/kiosk/bin/Debug/net48
run=${KIOSK_RUN:-/tmp/kiosk}
mkdir -p "$run"
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
    rm -f "$run/display"
    Xvfb -displayfd 3 -screen 0 1280x800x24 -screen 1 800x480x24 +xinerama 3>"$run/display" 2>/dev/null &
    while [ ! -s "$run/display" ]; do sleep 0.1; done
    export DISPLAY=:$(cat "$run/display")
fi
echo "DISPLAY=$DISPLAY; принтеры: $run/printers; весы: $run/scale.log; VFD: порт $run/vfd, дисплей $run/vfd-display" >&2
bash "$root/stubs/printers.sh" "$run/printers"
mono "$root/stubs/scale/bin/Debug/net48/Scale.exe" 5001 >"$run/scale.log" 2>&1 &
socat pty,raw,echo=0,link="$run/vfd" pty,raw,echo=0,link="$run/vfd-display" &
cd "$bin"
LD_PRELOAD="$bin/libmodemlines.so" mono KioskLauncher.exe
