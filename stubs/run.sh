#!/bin/sh
# Builds the stand-ins for what Windows supplies (stubs/native, ngen.sh) into stubs/out and runs the
# command given with them loaded: msi, shell32, wintrust and fusion through LD_LIBRARY_PATH, kernel32 through
# LD_PRELOAD, ngen under WINDIR, and the update service stand-in's certificate. MSI_STUB_LOG, NGEN_STUB_LOG and
# ProgramFiles may be set beforehand.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out=$stubs/out
mkdir -p "$out"
for name in kernel32 shell32 wintrust msi fusion; do
    if [ ! -f "$out/lib$name.so" ] || [ "$stubs/native/$name.c" -nt "$out/lib$name.so" ] || [ "$stubs/native/wstr.h" -nt "$out/lib$name.so" ]; then
        gcc -shared -fPIC -O2 -Wall -o "$out/lib$name.so" "$stubs/native/$name.c"
    fi
done
for bits in "" 64; do
    mkdir -p "$out/windir/Microsoft.NET/Framework$bits/v4.0.30319"
    cp "$stubs/ngen.sh" "$out/windir/Microsoft.NET/Framework$bits/v4.0.30319/ngen.exe"
done
# The update service stand-in's certificate, trusted through a Mono certificate store of our own (XDG_CONFIG_HOME).
if [ ! -f "$out/update.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example -keyout "$out/update.key" -out "$out/update.crt" \
        -addext "subjectAltName=DNS:updates.example,DNS:downloads.example,DNS:services.example,DNS:www.vendor.example" 2>/dev/null
    openssl pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
        -inkey "$out/update.key" -in "$out/update.crt" -out "$out/update.pfx"
    rm -rf "$out/config"
fi
export XDG_CONFIG_HOME="$out/config"
[ -d "$out/config" ] || cert-sync --quiet --user "$out/update.crt"
export UPDATE_STUB_CERT="$out/update.pfx"
export LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$out/libkernel32.so${LD_PRELOAD:+ $LD_PRELOAD}"
export WINDIR="$out/windir"
export ProgramFiles="${ProgramFiles:-$out/ProgramFiles}"
export MSI_STUB_LOG="${MSI_STUB_LOG:-$out/msi.log}"
export NGEN_STUB_LOG="${NGEN_STUB_LOG:-$out/ngen.log}"
exec "$@"
