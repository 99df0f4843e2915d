#!/bin/bash
# Принтеры для запусков и тестов: CUPS и две «сырые» очереди, Receipt (по умолчанию) и Label.
# Каждая очередь — сокет-принтер на 127.0.0.1; socat пишет каждое задание в свой файл <очередь>.<pid> в папке $1.
set -e
out=$(realpath -m "${1:-/tmp/kiosk-printers}")
mkdir -p "$out"
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.1; done
pkill -f 'socat.*TCP-LISTEN:910[12]' || true
port=9101
for q in Receipt Label; do
    setsid socat -u TCP-LISTEN:$port,bind=127.0.0.1,reuseaddr,fork SYSTEM:"cat > '$out/$q.'\$\$" </dev/null >/dev/null 2>&1 &
    lpadmin -p $q -E -v socket://127.0.0.1:$port
    port=$((port + 1))
done
lpadmin -d Receipt
