#!/usr/bin/env bash
# Compila tudo e roda os testes: xunit no Mono, dentro do xvfb-run, com o site de atualizações
# substituto (stubs/site) servindo o PaintDude.exe compilado.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/PaintDude.Testes.csproj -nologo -v q
saida=tests/bin/Debug/net48
bash stubs/site/site.sh src/bin/Debug/net48/PaintDude.exe 8443 > /dev/null 2>&1 &
trap 'kill $! 2>/dev/null' EXIT
export PAINTDUDE_SITE_TESTE=https://localhost:8443
for i in $(seq 100); do curl -sf https://localhost:8443/paintdude/versao.txt > /dev/null && break; sleep 0.2; done
status=0
xvfb-run -a -s "-screen 0 1400x900x24" mono "$(cat $saida/runner.txt)" $saida/PaintDude.Testes.dll -noshadow -parallel none \
  -xml $saida/resultado.xml "$@" || status=$?
grep -o -m1 'passed="[0-9]*" failed="[0-9]*"' $saida/resultado.xml | sed 's/passed="\([0-9]*\)" failed="\([0-9]*\)"/\1 passed, \2 failed/'
exit $status
