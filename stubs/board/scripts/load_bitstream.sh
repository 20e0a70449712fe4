#!/bin/sh
# Board stand-in (stubs/board) for the board's load_bitstream.sh: loads the bitstream in
# /root/eval/evb_active (the newest *.bin) into the FPGA: copies it to /lib/firmware and hands its
# name to the FPGA manager (/sys/class/fpga_manager/fpga0).
ACTIVE=/root/eval/evb_active
FPGA=/sys/class/fpga_manager/fpga0
set -- $ACTIVE/*.bin
[ -f "$1" ] || { echo "$0: no bitstream in $ACTIVE" >&2; exit 1; }
bit=$(ls -t "$@" | head -n 1)
mkdir -p /lib/firmware $FPGA
cp "$bit" /lib/firmware/
basename "$bit" > $FPGA/firmware
echo operating > $FPGA/state
