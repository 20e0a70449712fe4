#!/bin/sh
# Board stand-in (stubs/board) for the board's load_evb_overlay.sh: loads the EVB's overlays from
# /root/eval/evb_active. Each *.dtbo there (text: one "NODE-PATH PROPERTY [VALUE]" a line, # for
# comments) replaces its nodes in the live device tree /sys/firmware/devicetree/base and is recorded
# as applied under /sys/kernel/config/device-tree/overlays; then the changes set_dt_property.sh kept
# in evb_active/dt_properties are applied again.
ACTIVE=/root/eval/evb_active
BASE=/sys/firmware/devicetree/base
OVERLAYS=/sys/kernel/config/device-tree/overlays
set -- $ACTIVE/*.dtbo
[ -f "$1" ] || { echo "$0: no overlay in $ACTIVE" >&2; exit 1; }
for dtbo; do
    name=$(basename "$dtbo" .dtbo)
    rm -rf "$OVERLAYS/$name"
    grep -v '^#' "$dtbo" | awk 'NF { print $1 }' | sort -u | while read -r node; do
        rm -rf "$BASE/$node"
    done
    grep -v '^#' "$dtbo" | while read -r node prop value; do
        [ -n "$prop" ] || continue
        mkdir -p "$BASE/$node"
        printf '%s' "$value" > "$BASE/$node/$prop"
    done
    mkdir -p "$OVERLAYS/$name"
    cp "$dtbo" "$OVERLAYS/$name/dtbo"
    echo applied > "$OVERLAYS/$name/status"
done
[ -f $ACTIVE/dt_properties ] || exit 0
while read -r node prop op value; do
    case $op in
        -) flags=-r ;;
        +) flags= ;;
        *) flags="-t s" ;;
    esac
    DT_NO_RECORD=1 /root/eval/bin/set_dt_property.sh $flags "$node" "$prop" $value || exit 1
done < $ACTIVE/dt_properties
