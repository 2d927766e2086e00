#!/usr/bin/env bash
# The start: builds the stand-in host (with the add-in beside it) and the server stand-ins, starts the
# stand-ins on 127.0.0.1 and the host under Mono (under xvfb-run where there is no display).
# Arguments go to the host, e.g. `--click OnArrangeClick --exit-after`.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cd "$root"
dotnet build stubs/Servers/Servers.csproj -v q -nologo
dotnet build stubs/PowerPointHost/PowerPointHost.csproj -v q -nologo
# The AI address is a per-user setting: point it at the chat stand-in unless one is set already.
cfg="${XDG_CONFIG_HOME:-$HOME/.config}/ALVOFEN-LORVARA"
mkdir -p "$cfg"
[ -f "$cfg/ai-settings.json" ] || echo '{"ProviderId":"custom","BaseUrl":"http://127.0.0.1:18705/v1"}' > "$cfg/ai-settings.json"
cd stubs/Servers/bin/Debug/net48
mono Servers.exe license=18701 site=18702 "site.manifest=$root/stubs/Servers/update-manifest.json" \
  particlelab=18703 pubchem=18704 ai=18705 journals=18706 &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
cd "$root/stubs/PowerPointHost/bin/Debug/net48"
if [ -n "${DISPLAY:-}" ]; then
  mono PowerPointHost.exe "$@"
else
  xvfb-run -a -s "-screen 0 1600x1000x24" mono PowerPointHost.exe "$@"
fi
