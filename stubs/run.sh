#!/bin/bash
# Starts one program of the suite on this machine with the stand-ins it needs (README, "Start"):
#   run.sh OfflineSetup | run.sh DalriMexSetup [folder] | run.sh TelviRo ARGS | run.sh NorveTro [MODE]
# Build first (dotnet build Program.slnx). Windows' registry is Mono's, kept in $MONO_REGISTRY_PATH.
root=$(cd "$(dirname "$0")/.." && pwd)
bin=Debug/net48
export MONO_IOMAP=all MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-/tmp/suite-registry}
gui() { if [ -n "$DISPLAY" ]; then mono "$@"; else xvfb-run -a mono "$@"; fi; }
program=$1
shift
case "$program" in
OfflineSetup)
  # Finds the SetupFiles kit that the build lays out in 001_OfflineSetup/bin.
  gui "$root/001_OfflineSetup/bin/$bin/OfflineSetup.exe" ;;
DalriMexSetup)
  # Started from [folder] (default: its build folder); a folder that holds DalriMex.exe means update.
  folder=${1:-$root/002_DalriMexSetup/bin/$bin}
  mkdir -p "$folder"
  cp -n "$root/002_DalriMexSetup/bin/$bin/DalriMexSetup.exe" "$folder/" 2>/dev/null || true
  mono "$root/stubs/bin/FileServer.exe" "$root/stubs/bin/served" 8089 > /tmp/suite-fileserver.log &
  server=$!
  sleep 1
  export http_proxy=http://127.0.0.1:8089 PATH="$root/stubs/path:$PATH"
  gui "$folder/DalriMexSetup.exe" ;;
TelviRo)
  mono "$root/003_TelviRo/bin/$bin/TelviRo.exe" "$@" ;;
NorveTro)
  # Runs in /tmp/norvetro-run against the SQL Server stand-in, which holds the database DalriMex.
  # Without MONO_IOMAP: under it Mono turns \\server\share\dir into \\server/share/dir, which its own
  # Directory.CreateDirectory refuses; without it \\fileserver\backup is one local folder of that name.
  unset MONO_IOMAP
  run=/tmp/norvetro-run
  mkdir -p "$run/data"
  [ -f "$run/data/DalriMex.mdf" ] || head -c 1048576 /dev/urandom > "$run/data/DalriMex.mdf"
  echo "WORKGROUP:shop:shop" > "$run/ntlm-user"
  cp "$root/004_NorveTro/bin/$bin/NorveTro.exe" "$root/stubs/NorveTro.exe.config" "$run/"
  mono "$root/stubs/bin/SqlServer.exe" "$run/data" 14330 > "$run/sqlserver.log" &
  server=$!
  sleep 1
  cd "$run"
  NTLM_USER_FILE="$run/ntlm-user" mono NorveTro.exe "$@" ;;
*)
  echo "usage: run.sh OfflineSetup | DalriMexSetup [folder] | TelviRo ARGS | NorveTro [MODE]" >&2
  exit 2 ;;
esac
code=$?
[ -n "$server" ] && kill "$server"
exit $code
