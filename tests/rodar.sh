#!/usr/bin/env bash
# Compila tudo e roda os testes (xunit no Mono, dentro do xvfb-run).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/PaintDude.Testes.csproj -nologo -v q
saida=tests/bin/Debug/net48
xvfb-run -a -s "-screen 0 1400x900x24" mono "$(cat $saida/runner.txt)" $saida/PaintDude.Testes.dll -noshadow -parallel none "$@"
