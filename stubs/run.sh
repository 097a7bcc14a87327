#!/bin/sh
# Stand-in start (not part of the program): runs bin/Debug/TeltaRio.exe under Mono with the
# Windows API stand-in. MONO_CONFIG replaces Mono's own config, so stubs/mono-config.sh writes
# Mono's config plus the stand-in's dllmap to a temporary file, which this exports; it also puts
# stubs/cmd (the cmd.exe stand-in) first on PATH and points ALSA at stubs/alsa/asound.conf (a
# null sound card). Processes the program starts inherit all three.
# The exe itself gets no .config file.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
MONO_CONFIG=$("$stubs/mono-config.sh")
export MONO_CONFIG
export PATH="$stubs/cmd:$PATH"
export ALSA_CONFIG_PATH="$stubs/alsa/asound.conf"
exec mono "$(dirname "$stubs")/bin/Debug/TeltaRio.exe" "$@"
