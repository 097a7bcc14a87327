#!/bin/sh
# Stand-in (not part of the program): writes Mono's own config plus stubs/win32/dllmap.config
# (with the full paths of the built stand-in libraries) to a temporary file and prints its path, for
# MONO_CONFIG, which replaces Mono's config. Used by stubs/run.sh and by the test command.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
bin=$(dirname "$stubs")/bin/Debug
sys=/etc/mono/config
[ -f "$sys" ] || sys=$(dirname "$(command -v mono)")/../etc/mono/config
# One file per user and build folder, so checkouts side by side don't point at each other's library.
cfg=${TMPDIR:-/tmp}/teltario-mono-$(id -u)-$(printf %s "$bin" | cksum | cut -d' ' -f1).config
tmp=$(mktemp "$cfg.XXXXXX")
{
  sed '/<\/configuration>/d' "$sys"
  sed "s|target=\"lib|target=\"$bin/lib|" "$stubs/win32/dllmap.config"
  echo '</configuration>'
} > "$tmp"
mv -f "$tmp" "$cfg"
echo "$cfg"
