#!/usr/bin/env bash
# Builds the program and the stand-ins it needs, starts the model and planning servers' stand-ins,
# runs the program (under Xvfb where there is no display) with the arguments given, and stops the
# servers when the program ends. STAGESIM_CAPTURE_WAV names the WAV file the capture stand-in plays.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build DXRenderer.csproj -nologo -v q
dotnet build stubs/MusicBrainServer/MusicBrainServer.csproj -nologo -v q
dotnet build stubs/OllamaServer/OllamaServer.csproj -nologo -v q

export MUSICBRAIN_URL="${MUSICBRAIN_URL:-http://127.0.0.1:5077/}"
export OLLAMA_HOST="${OLLAMA_HOST:-http://127.0.0.1:11434}"
export MONO_IOMAP=all

servers=()
trap 'kill "${servers[@]}" 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
mono stubs/MusicBrainServer/bin/Debug/net48/MusicBrainServer.exe & servers+=($!)
mono stubs/OllamaServer/bin/Debug/net48/OllamaServer.exe & servers+=($!)

if [ -n "${DISPLAY:-}" ]; then
    mono bin/Debug/net48/DXRenderer.exe "$@"
else
    xvfb-run -a -s "-screen 0 1920x1080x24" mono bin/Debug/net48/DXRenderer.exe "$@"
fi
