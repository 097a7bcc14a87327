#!/bin/sh
# Stand-in start (not part of the program): runs bin/Debug/TeltaRio.exe, or the exe named as the
# first argument (e.g. a copy alone in another folder), under Mono with the Windows API stand-in.
# MONO_CONFIG replaces Mono's own config, so stubs/mono-config.sh writes Mono's config plus the
# stand-ins' dllmap to a temporary file, which this exports; MONO_PATH names the WebView2
# stand-in's folder (Mono loads the program's types before the program can hook its own
# resolver); it also puts stubs/cmd (the cmd.exe stand-in) first on PATH and points ALSA at
# stubs/alsa/asound.conf (a null sound card). Processes the program starts inherit all of these.
# The exe itself gets no .config file.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
exe="$(dirname "$stubs")/bin/Debug/TeltaRio.exe"
case "$1" in *.exe) exe=$1; shift ;; esac
MONO_CONFIG=$("$stubs/mono-config.sh")
export MONO_CONFIG
export MONO_PATH="$stubs/WebView2/bin/Debug/net48"
export PATH="$stubs/cmd:$PATH"
export ALSA_CONFIG_PATH="$stubs/alsa/asound.conf"
exec mono "$exe" "$@"
