#!/usr/bin/env bash
# Substituto do site de atualizações da SolteVik: monta paintdude/versao.txt e
# paintdude/baixar/PaintDude.exe a partir de um PaintDude.exe compilado e serve a pasta por
# HTTPS nesta máquina (openssl s_server -WWW), com um certificado próprio para localhost que
# esta máquina e o Mono passam a aceitar (precisa de root: update-ca-certificates e cert-sync).
# Uso: bash stubs/site/site.sh caminho/PaintDude.exe [porta]; depois PAINTDUDE_SITE=https://localhost:PORTA
set -euo pipefail
exe=$(realpath "$1"); porta=${2:-8443}
pasta=${PAINTDUDE_SITE_PASTA:-/tmp/paintdude-site}
mkdir -p "$pasta/www/paintdude/baixar"
cp "$exe" "$pasta/www/paintdude/baixar/PaintDude.exe"
versao=$(monodis --assembly "$exe" | awk '/^Version:/ { print $2 }' | cut -d. -f1-3)
printf 'versao=%s\nendereco=https://localhost:%s/paintdude/baixar/PaintDude.exe\nsha256=%s\n' \
  "$versao" "$porta" "$(sha256sum "$exe" | cut -d' ' -f1)" > "$pasta/www/paintdude/versao.txt"

if [ ! -f "$pasta/localhost.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$pasta/localhost.key" -out "$pasta/localhost.crt" 2>/dev/null
  cp "$pasta/localhost.crt" /usr/local/share/ca-certificates/paintdude-site.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
cd "$pasta/www"
exec openssl s_server -quiet -WWW -accept "$porta" -cert "$pasta/localhost.crt" -key "$pasta/localhost.key"
