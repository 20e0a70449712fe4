#!/bin/sh
# Board stand-in (stubs/board) for the board's get_dt_property.sh NODE PROPERTY: prints a property of
# the live device tree (/sys/firmware/devicetree/base, one folder a node, one file a property, filled
# by load_evb_overlay.sh): its value; 1 for a flag that is present (a property with no value); 0 for
# a property the node does not have. Fails when there is no such node.
[ $# -eq 2 ] || { echo "usage: $0 NODE PROPERTY" >&2; exit 2; }
node=$(find /sys/firmware/devicetree/base -type d -name "$1" | head -n 1)
[ -n "$node" ] || { echo "$0: no node $1" >&2; exit 1; }
if [ ! -f "$node/$2" ]; then
    echo 0
elif [ ! -s "$node/$2" ]; then
    echo 1
else
    echo "$(cat "$node/$2")"
fi
