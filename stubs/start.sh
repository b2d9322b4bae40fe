#!/usr/bin/env bash
# The README's start command (x86_64): runs ValroTor.exe under Wine, which stands in for Windows,
# against the stand-ins of this folder — the LanvaRel backend (login API and patch server) on
# 127.0.0.1:443 and the S4Client.exe game client that records its arguments.
set -euo pipefail
cd "$(dirname "$0")/.."
stubs="$PWD/stubs"
run="$stubs/bin/run"
account_user=oyuncu
account_password=valrotor123

if [ "$(uname -m)" != "x86_64" ]; then
  echo "The start command needs an x86_64 machine for Wine." >&2
  exit 1
fi
if ! command -v wine >/dev/null 2>&1 || ! command -v Xvfb >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64 xvfb
fi

for host in api.lanvarel.example dl.lanvarel.example play.lanvarel.example; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

mkdir -p "$run/tls"
if [ ! -f "$run/tls/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=ValroTor development CA" \
    -keyout "$run/tls/ca.key" -out "$run/tls/ca.pem"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=lanvarel.example" \
    -keyout "$run/tls/server.key" -out "$run/tls/server.csr"
  printf 'subjectAltName=DNS:api.lanvarel.example,DNS:dl.lanvarel.example,DNS:play.lanvarel.example\n' > "$run/tls/san.ext"
  openssl x509 -req -in "$run/tls/server.csr" -CA "$run/tls/ca.pem" -CAkey "$run/tls/ca.key" -CAcreateserial \
    -days 30 -extfile "$run/tls/san.ext" -out "$run/tls/server.pem"
fi
cp "$run/tls/ca.pem" /usr/local/share/ca-certificates/valrotor-dev-ca.crt
update-ca-certificates >/dev/null

game="$run/game"
www="$run/www"
rm -rf "$game" "$www"
# Single-file, so the launcher counts as packaged; Wine 8 loads such a bundle only when compressed.
single_file=(-c Release -r win-x64 --self-contained -p:PublishSingleFile=true -p:EnableCompressionInSingleFile=true)
dotnet publish ValroTor/ValroTor.csproj "${single_file[@]}" -o "$game"
dotnet publish stubs/S4Client/S4Client.csproj "${single_file[@]}" -o "$run/s4client"
cp "$run/s4client/S4Client.exe" "$game/"
dotnet build stubs/LanvaRelBackend/LanvaRelBackend.csproj -c Release -o "$run/backend"
backend=("$run/backend/LanvaRelBackend")
"${backend[@]}" publish-patch --source "$stubs/sample-release" --root "$www" --manifest patch/playtest/manifest-next.json \
  --sequence 1 --channel playtest --title "Arena Playtest" --version "Playtest 1" \
  --note "Yeni arena haritası eklendi." --note "Bölge ve dil ayarları güncellendi."
"${backend[@]}" publish-launcher --executable "$game/ValroTor.exe" --root "$www" \
  --manifest patch/playtest/launcher/manifest-next.json --sequence 1 --channel playtest --version "1.0.0"

"${backend[@]}" serve --root "$www" --cert "$run/tls/server.pem" --key "$run/tls/server.key" \
  --account "$account_user:$account_password" > "$run/backend.log" 2>&1 &
backend_pid=$!
xvfb_pid=
cleanup() {
  kill "$backend_pid" 2>/dev/null || true
  [ -z "$xvfb_pid" ] || kill "$xvfb_pid" 2>/dev/null || true
}
trap cleanup EXIT

if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1280x800x24 >/dev/null 2>&1 &
  xvfb_pid=$!
  export DISPLAY=:77
fi

echo "Log in with user name '$account_user' and password '$account_password'."
echo "The game client's recorded arguments appear in $game/S4Client.args.txt"
echo "Window on DISPLAY=$DISPLAY; close it to stop."
WINEPREFIX="$run/prefix" WINEDEBUG=-all WINEDLLOVERRIDES="d3d11=;dxgi=;dcomp=" wine "$game/ValroTor.exe"
