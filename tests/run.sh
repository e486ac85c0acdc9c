#!/usr/bin/env bash
# The test command: builds the pseudo-terminal preload (stubs/mono-pty) that the serial test needs
# under Debian's Mono, starts the printer stand-in where it can (PlieUserReport's report tests need
# root for it), then runs every test under Xvfb.
set -u
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
preload=$(mktemp -d)/pty-modem-lines.so
gcc -shared -fPIC -o "$preload" stubs/mono-pty/pty-modem-lines.c -ldl || exit 1
[ "$(id -u)" = 0 ] && [ -f tests/PlieUserReport/start-cups-pdf.sh ] && bash tests/PlieUserReport/start-cups-pdf.sh >/dev/null
LD_PRELOAD="$preload" xvfb-run -a dotnet test Robotics.sln --no-build "$@"
