#!/bin/bash
# Installs what it needs, builds both parts and runs every test: bash test.sh
set -e
cd "$(dirname "$0")"
export XVFB_DISPLAY=78 XVFB_SCREEN=480x270x24
unset DISPLAY
source stubs/env.sh
dotnet build tests -nologo -v q
# The program's files, its lock and Mono's registry go to a throwaway home.
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
mkdir "$home/tmp"
DOTNET_CLI_HOME=$HOME HOME=$home TMPDIR=$home/tmp dotnet test tests --no-build -nologo
