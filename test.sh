#!/usr/bin/env bash
# The README's test command: builds everything and runs the tests natively, then runs the
# Windows-host tests (trait Host=Windows) under Wine, which stands in for Windows here.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build ValroTor.sln
dotnet test ValroTor.sln --no-build

if [ "$(uname -m)" != "x86_64" ]; then
  echo "Windows-host pass not run: Wine for win-x64 needs an x86_64 machine."
  exit 0
fi

if ! command -v wine >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64
fi

out=tests/ValroTor.Tests/bin/wine
rm -rf "$out"
dotnet publish tests/ValroTor.Tests/ValroTor.Tests.csproj -c Release -r win-x64 --self-contained -o "$out/app"
export WINEPREFIX="$PWD/$out/prefix" WINEDEBUG=-all
wine "$out/app/ValroTor.Tests.exe" -trait "Host=Windows"
