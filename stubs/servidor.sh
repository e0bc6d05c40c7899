#!/usr/bin/env bash
# Stand-in for the download server (https://descargas.example): publishes a file into CARPETA as
# app/escritorio.exe with its app/escritorio.json, then serves CARPETA over plain HTTP on 127.0.0.1.
# Use: stubs/servidor.sh CARPETA PUERTO VERSION [ARCHIVO]
# ARCHIVO defaults to the built stand-in DaltaZa Escritorio.
set -euo pipefail
carpeta=$1 puerto=$2 version=$3
archivo=${4:-$(dirname "$0")/DaltaZaEscritorio/bin/Debug/net48/DaltaZaEscritorio.exe}
mkdir -p "$carpeta/app"
cp "$archivo" "$carpeta/app/escritorio.exe"
sha256=$(sha256sum "$archivo" | cut -d ' ' -f 1)
tamano=$(stat -c %s "$archivo")
printf '{"version": "%s", "sha256": "%s", "tamano": %s, "url": "/app/escritorio.exe"}\n' \
    "$version" "$sha256" "$tamano" > "$carpeta/app/escritorio.json"
exec python3 -m http.server "$puerto" --bind 127.0.0.1 --directory "$carpeta"
