#!/bin/bash
# Starts the tray program here, under Mono, with the stand-ins of stubs/: bash start.sh [flags]
set -e
cd "$(dirname "$0")"
source stubs/env.sh
dotnet build WeatherPC -nologo -v q -c Release
exec mono WeatherPC/bin/Release/net48/SkyTale.exe "$@"
