#!/usr/bin/env bash
# Stand-in for the measuring device: builds a frame of ../shared/design.md from a trigger and
# readings and writes it to the device end of the virtual cable.
# Usage: stubs/device.sh DEVICE TRIGGER READING...   e.g. stubs/device.sh /tmp/device 7 100 -2 3000
set -e
device=$1
trigger=$2
shift 2
hex16() { printf '%04x' $(( $1 & 0xffff )); }
payload=""
for reading in "$@"; do payload+=$(hex16 "$reading"); done
# start marker, device block (8 bytes), transfer parameters (2 bytes), 1e block, payload, end marker
frame="ffd5d5d5"
frame+="08""0102030405060708"
frame+="0a02""0001"
frame+="1e$(hex16 "$trigger")$(hex16 $(( $# * 2 )))$payload"
frame+="ffaaaaaa"
printf "$(sed 's/../\\x&/g' <<< "$frame")" > "$device"
