#!/usr/bin/env bash
# Starts the website API stand-in on a free loopback port and runs FenvaRa against it, with the
# arguments given (--smoke, --account). Calls for the Flutter stand-in are read from stdin.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
exec 3< <(exec python3 -u "$here/api/server.py" 0)
server=$!
trap 'kill $server' EXIT
read -r origin <&3
export FENVARA_ORIGIN=$origin
# Keeps Debian's libmpv on X11 with a software GL renderer (see README).
export force_gl_renderer=${force_gl_renderer:-Xvfb}
echo "API : $origin" >&2
exe="$here/../src/bin/Debug/net48/FenvaRa.exe"
if [ -n "${DISPLAY:-}" ]; then mono "$exe" "$@"; else xvfb-run -a mono "$exe" "$@"; fi
