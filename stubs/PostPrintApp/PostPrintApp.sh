#!/bin/bash
# Stand-in for the post-print application (the fax client SendDocToFaxServer launches as AppToRun).
# Like a browser it opens the URL it is given, here with a plain HTTP GET to the fax server
# stand-in, which then counts the message's user as in contact (ImgStatus UserLoggedOn and
# LastUserContactUtc). AppCmdLine: http://127.0.0.1:<port>/open?id=$(id)&user=$(user)&pw2=$(pw2)&loginid=$(loginid)
# Given a bare message id (an empty AppCmdLine) it asks http://127.0.0.1:$FAXSERVER_PORT/ instead.
# It prints the server's status line and answer; the exit code is 0 when the server took it.
arg="$1"
[[ $arg == http://* ]] || arg="http://127.0.0.1:${FAXSERVER_PORT:?pass a URL or set FAXSERVER_PORT}/open?id=$arg"
if [[ ! $arg =~ ^http://([^/:]+):([0-9]+)(/.*)?$ ]]; then
  echo "usage: $0 http://127.0.0.1:<port>/open?id=<id>&user=<user>&pw2=<pw2>" >&2
  exit 2
fi
exec 3<>"/dev/tcp/${BASH_REMATCH[1]}/${BASH_REMATCH[2]}" || exit 1
printf 'GET %s HTTP/1.0\r\nHost: %s\r\n\r\n' "${BASH_REMATCH[3]:-/}" "${BASH_REMATCH[1]}" >&3
reply=$(cat <&3)
echo "$arg -> ${reply%%$'\r'*} ${reply##*$'\n'}"
[[ ${reply%%$'\r'*} == *" 200 "* ]]
