#!/bin/sh
# Stand-in for the .NET Framework's ngen.exe, which Windows supplies: it records each call
# ("install|uninstall <assembly> /AppBase:<folder>") in the file that NGEN_STUB_LOG names.
[ -n "$NGEN_STUB_LOG" ] && echo "$*" >> "$NGEN_STUB_LOG"
exit 0
