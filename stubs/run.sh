#!/bin/sh
# Stand-in start (not part of the program): runs bin/Debug/TeltaRio.exe under Mono with the
# Windows API stand-in. MONO_CONFIG replaces Mono's own config, so this writes Mono's config
# plus stubs/win32/dllmap.config (with the library's full path) to a temporary file and exports
# it, and puts stubs/cmd (the cmd.exe stand-in) first on PATH; processes the program starts
# inherit both. The exe itself gets no .config file.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
bin=$(dirname "$stubs")/bin/Debug
sys=/etc/mono/config
[ -f "$sys" ] || sys=$(dirname "$(command -v mono)")/../etc/mono/config
cfg=${TMPDIR:-/tmp}/teltario-mono-$(id -u).config
tmp=$(mktemp "$cfg.XXXXXX")
{
  sed '/<\/configuration>/d' "$sys"
  sed "s|target=\"libwin32stub.so\"|target=\"$bin/libwin32stub.so\"|" "$stubs/win32/dllmap.config"
  echo '</configuration>'
} > "$tmp"
mv -f "$tmp" "$cfg"
export MONO_CONFIG="$cfg"
export PATH="$stubs/cmd:$PATH"
exec mono "$bin/TeltaRio.exe" "$@"
