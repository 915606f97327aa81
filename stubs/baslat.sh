#!/usr/bin/env bash
# Starts the program here: the stand-in update site serves a fresh folder holding the built
# game stand-in, then the launcher runs under Mono against it. Needs a display (or xvfb-run -a).
set -e
cd "$(dirname "$0")/.."
for proje in src stubs/Oyun stubs/Site; do dotnet build -v q "$proje"; done
sunulan=$(mktemp -d)
cp stubs/Oyun/bin/Debug/net48/Zenretro_Oyun.exe "$sunulan/"
dotnet stubs/Site/bin/Debug/net10.0/Site.dll "$sunulan" http://127.0.0.1:8765/ &
trap 'kill $!' EXIT
sleep 1
GUNCELLEME_SITE=http://127.0.0.1:8765/ MONO_IOMAP=all mono src/bin/Debug/net48/Zenretro.exe
