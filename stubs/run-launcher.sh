#!/usr/bin/env bash
# Starts the launcher under Xvfb (display :${XVFB_DISPLAY:-99}) against the platform stand-in,
# with the Discord client stand-in running and the Steam, SteamCMD, game and xdg-open stand-ins
# on hand. Arguments go to the launcher, e.g. --launcher-game=arma3 or dayzplatform://server/ID.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Launcher.slnx -v q -nologo >/dev/null
export TALDANO_API_BASE_URL="http://127.0.0.1:${PLATFORM_PORT:-5080}"
export PATH="$PWD/stubs/bin:$PATH" STEAMCMD_PATH="$PWD/stubs/steamcmd/steamcmd"
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-$(mktemp -d)}"
dotnet stubs/PlatformApi/bin/Debug/net10.0/PlatformApiStandIn.dll --urls "$TALDANO_API_BASE_URL" &
platform=$!
sleep infinity | dotnet stubs/DiscordClient/bin/Debug/net10.0/DiscordClientStandIn.dll &
discord=$!
trap 'kill $platform $discord 2>/dev/null' EXIT
xvfb-run -n "${XVFB_DISPLAY:-99}" -s "-screen 0 1400x900x24" src/Launcher.Desktop/bin/Debug/net10.0/Launcher.Desktop "$@"
