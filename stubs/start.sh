#!/bin/sh
# Builds Setup.exe and starts it under Mono with the Windows stand-ins (stubs/run.sh), passing its arguments on.
# Web requests go through http_proxy to 127.0.0.1:$UPDATE_PORT (8731 unless set). When the wizard goes
# online (no /imagepath, /skipdownload or /clean, and no Torvonix.msi in the current folder) and
# UPDATE_RELEASE names a release folder, the update service stand-in is started there on that port.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
dotnet build -v q -nologo "$stubs/../src/Setup.csproj" >&2
export http_proxy="http://127.0.0.1:${UPDATE_PORT:-8731}"
online=yes
[ -f Torvonix.msi ] && online=
for arg in "$@"; do
    case "$(echo "$arg" | tr A-Z a-z)" in /imagepath|-imagepath|/skipdownload|-skipdownload|/clean) online= ;; esac
done
if [ -n "$online" ] && [ -n "$UPDATE_RELEASE" ]; then
    dotnet build -v q -nologo "$stubs/UpdateService/UpdateService.csproj" >&2
    "$stubs/run.sh" mono "$stubs/UpdateService/bin/Debug/net48/UpdateService.exe" "${UPDATE_PORT:-8731}" "$UPDATE_RELEASE" &
    service=$!
    trap 'kill $service' EXIT
    sleep 1
fi
"$stubs/run.sh" mono "$stubs/../src/bin/Debug/net48/Setup.exe" "$@"
