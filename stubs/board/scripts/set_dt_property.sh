#!/bin/sh
# Board stand-in (stubs/board) for the board's set_dt_property.sh [-r] [-t x|i|s] NODE PROPERTY [VALUE]:
# sets a property in the live device tree (/sys/firmware/devicetree/base): -r removes it, no type and
# no value makes it a flag that is present, -t x takes a hex value, -t i a decimal, -t s a string.
# The change is kept in /root/eval/evb_active/dt_properties, which load_evb_overlay.sh applies after
# the overlays, so it lasts over a reload (not kept when DT_NO_RECORD is set).
usage() { echo "usage: $0 [-r] [-t x|i|s] NODE PROPERTY [VALUE]" >&2; exit 2; }
SETTINGS=/root/eval/evb_active/dt_properties
remove=0
type=
while getopts rt: opt; do
    case $opt in
        r) remove=1 ;;
        t) type=$OPTARG ;;
        *) usage ;;
    esac
done
shift $((OPTIND - 1))
[ $# -ge 2 ] || usage
node=$1
prop=$2
shift 2
value="$*"
dir=$(find /sys/firmware/devicetree/base -type d -name "$node" | head -n 1)
[ -n "$dir" ] || { echo "$0: no node $node" >&2; exit 1; }

if [ $remove = 1 ]; then
    rm -f "$dir/$prop"
    op=-
elif [ -z "$type" ] && [ -z "$value" ]; then
    : > "$dir/$prop"
    op=+
else
    case $type in
        x) value=$(printf '%x' "0x${value#0x}") || exit 1 ;;
        i) value=$(printf '%d' "$value") || exit 1 ;;
        s|'') ;;
        *) usage ;;
    esac
    printf '%s' "$value" > "$dir/$prop"
    op==
fi

if [ -z "$DT_NO_RECORD" ]; then
    touch $SETTINGS
    awk -v n="$node" -v p="$prop" '$1 != n || $2 != p' $SETTINGS > $SETTINGS.new
    echo "$node $prop $op $value" >> $SETTINGS.new
    mv $SETTINGS.new $SETTINGS
fi
