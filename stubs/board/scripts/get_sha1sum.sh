#!/bin/sh
# Board stand-in (stubs/board) for the board's get_sha1sum.sh: prints the SHA-1 of the file $1, the
# hash alone; fails when the file cannot be read.
sum=$(sha1sum "$1") || exit 1
echo "${sum%% *}"
