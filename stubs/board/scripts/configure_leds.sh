#!/bin/sh
# Board stand-in (stubs/board) for the board's configure_leds.sh: sets the carrier's LEDs from the EVB
# configuration in /root/eval/evb_active (*.cfg, lines "led NAME TRIGGER"): each trigger is written
# to /sys/class/leds/NAME/trigger.
ACTIVE=/root/eval/evb_active
for cfg in $ACTIVE/*.cfg; do
    [ -f "$cfg" ] || continue
    grep '^led ' "$cfg" | while read -r _ name trigger; do
        mkdir -p /sys/class/leds/$name
        echo "$trigger" > /sys/class/leds/$name/trigger
    done
done
