#!/bin/bash
# Stand-in for the post-print application (the fax client SendDocToFaxServer launches as AppToRun).
# Like a browser it opens the URL it is given, with plain HTTP GETs to the fax server stand-in, and
# like a logged-on fax client it keeps asking every 2 seconds, so the server counts the message's
# user as logged on (ImgStatus UserLoggedOn, LastUserContactUtc). It ends when the server refuses
# or is gone, or after $POSTPRINTAPP_MINUTES (default 5) minutes.
# AppCmdLine: http://127.0.0.1:<port>/open?id=$(id)&user=$(user)&pw2=$(pw2)&loginid=$(loginid)
# Given a bare message id (an empty AppCmdLine) it asks http://127.0.0.1:$FAXSERVER_PORT/ instead.
arg="$1"
[[ $arg == http://* ]] || arg="http://127.0.0.1:${FAXSERVER_PORT:?pass a URL or set FAXSERVER_PORT}/open?id=$arg"
if [[ ! $arg =~ ^http://([^/:]+):([0-9]+)(/.*)?$ ]]; then
  echo "usage: $0 http://127.0.0.1:<port>/open?id=<id>&user=<user>&pw2=<pw2>" >&2
  exit 2
fi
host=${BASH_REMATCH[1]} port=${BASH_REMATCH[2]} path=${BASH_REMATCH[3]:-/}
end=$((SECONDS + ${POSTPRINTAPP_MINUTES:-5} * 60)) polls=0
while exec 3<>"/dev/tcp/$host/$port"; do
  printf 'GET %s HTTP/1.0\r\nHost: %s\r\n\r\n' "$path" "$host" >&3
  reply=$(cat <&3)
  exec 3<&-
  status=${reply%%$'\r'*}
  ((polls++)) || echo "$arg -> $status ${reply##*$'\n'}"
  [[ $status == *" 200 "* ]] || exit $((polls == 1))
  ((SECONDS < end)) || exit 0
  sleep 2
done 2>/dev/null
