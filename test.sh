#!/usr/bin/env bash
# Builds the whole solution and runs every test. MariaDB (from Debian's packages, installed when
# missing) runs as a throwaway server on 127.0.0.1 with its data in a temporary folder, and is
# stopped at the end, also when tests fail. The stand-in wsl.exe (stubs/wsl) goes on PATH, with its
# state and the event-log stand-in's folder in the same temporary folder; the WSL tests build their
# distributions from the static busybox. The Native Wifi stand-in (stubs/nativewifi) is built with
# gcc as wlanapi.dll and found through LD_LIBRARY_PATH, its interfaces in a temporary folder too.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mariadbd >/dev/null 2>&1 || [ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
dpkg -s busybox-static >/dev/null 2>&1 || missing+=(busybox-static)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
export PATH="$PATH:/usr/sbin"

work=$(mktemp -d)
db_pid=""
cleanup() {
    if [ -n "$db_pid" ]; then kill "$db_pid" 2>/dev/null || true; wait "$db_pid" 2>/dev/null || true; fi
    rm -rf "$work"
}
trap cleanup EXIT

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mariadb-install-db --no-defaults --datadir="$work/db" --user="$(id -un)" >"$work/install.log" 2>&1
mariadbd --no-defaults --datadir="$work/db" --socket="$work/db.sock" --pid-file="$work/db.pid" \
    --bind-address=127.0.0.1 --port="$port" --user="$(id -un)" --skip-log-error >"$work/db.log" 2>&1 &
db_pid=$!
for _ in $(seq 1 60); do
    mariadb-admin --socket="$work/db.sock" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
done
mariadb --socket="$work/db.sock" -uroot <<SQL
CREATE DATABASE dranenix;
CREATE USER 'dranenix'@'127.0.0.1' IDENTIFIED BY 'dranenix';
GRANT ALL ON dranenix.* TO 'dranenix'@'127.0.0.1';
SQL
mariadb --socket="$work/db.sock" -uroot dranenix < DraneNix.NodeEngine/src/Persistence/MariaDB/schema.sql
export DRANENIX_MARIADB="Server=127.0.0.1;Port=$port;Database=dranenix;User ID=dranenix;Password=dranenix"
export PATH="$PWD/stubs/wsl:$PATH" DRANENIX_WSL_STATE="$work/wsl" DRANENIX_EVENTLOG_DIR="$work/eventlog"
mkdir -p "$work/native" "$work/wlan"
gcc -shared -fPIC -o "$work/native/wlanapi.dll" stubs/nativewifi/wlanapi.c
export LD_LIBRARY_PATH="$work/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" DRANENIX_WLAN_DIR="$work/wlan"

dotnet test DraneNix.slnx
