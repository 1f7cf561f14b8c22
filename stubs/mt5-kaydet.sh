#!/usr/bin/env bash
# Stand-in for MetaTrader 5's installer (not the real one): registers a stand-in terminal the way
# MetaTrader 5 does. Builds terminal64.c into <install-dir>/terminal64.exe, writes
# <config-home>/MetaQuotes/Terminal/<hash>/origin.txt (UTF-16 LE with BOM, the install folder on the
# first line) and bases/<server>/history/<symbol>/ so the gold symbol is detected. Prints the hash.
# Usage: mt5-kaydet.sh <config-home> <install-dir> [server] [symbol]
set -eu
kok=$1; kur=$(mkdir -p "$2" && cd "$2" && pwd); server=${3:-Demo-Server}; sembol=${4:-XAUUSD}
cc -o "$kur/terminal64.exe" "$(dirname "$0")/terminal64.c"
hash=$(printf %s "$kur" | md5sum | cut -c1-32 | tr a-f A-F)
veri="$kok/MetaQuotes/Terminal/$hash"
mkdir -p "$veri/bases/$server/history/$sembol"
{ printf '\xff\xfe'; printf '%s\r\n' "$kur" | iconv -f UTF-8 -t UTF-16LE; } > "$veri/origin.txt"
echo "$hash"
