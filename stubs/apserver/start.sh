#!/usr/bin/env bash
# Starts the AP file server stand-in (apserver.py) in the background on 127.0.0.1:${APSERVER_PORT:-5081}
# and waits until the port answers. Does nothing when the port already answers.
PORT="${APSERVER_PORT:-5081}"
DIR="$(cd "$(dirname "$0")" && pwd)"
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }
answers && exit 0
APSERVER_PORT="$PORT" nohup python3 "$DIR/apserver.py" >"${APSERVER_LOG:-/tmp/apserver.log}" 2>&1 &
for _ in $(seq 1 50); do
    answers && exit 0
    sleep 0.2
done
echo "apserver did not answer on 127.0.0.1:$PORT (see ${APSERVER_LOG:-/tmp/apserver.log})" >&2
exit 1
