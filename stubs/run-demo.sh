#!/usr/bin/env bash
# Runs the whole launcher on this machine against the stand-ins: makes a small demo stock client
# (with a stand-in system/l2.exe that stays up a few seconds) and an ILF overlay, publishes them
# with the stand-in publisher, builds the window with that release profile, serves the publication
# at https://patch.example/ on port 443 with the stand-in server, and opens the window.
# Needs root (port 443 and /etc/hosts) and a display (DISPLAY; start Xvfb where there is none).
set -euo pipefail
repo="$(cd "$(dirname "$0")/.." && pwd)"
demo="${1:-/tmp/peldarex-demo}"
rm -rf "$demo"
mkdir -p "$demo/stock/system" "$demo/stock/maps" "$demo/overlay/system"

printf '#!/bin/sh\necho "stand-in game client started"\nsleep 5\n' > "$demo/stock/system/l2.exe"
chmod +x "$demo/stock/system/l2.exe"
printf '[Stock]\nServerAddr=127.0.0.1\n' > "$demo/stock/system/L2.ini"
printf 'GamePlayViewportX=1280\n' > "$demo/stock/system/Option.ini"
head -c 65536 /dev/urandom > "$demo/stock/maps/17_25.unr"
printf '[PELDAREX]\nServerAddr=127.0.0.1\n' > "$demo/overlay/system/L2.ini"
head -c 32768 /dev/urandom > "$demo/overlay/system/peldarex.dat"
printf 'retired patch file\n' > "$demo/old-patch.dat"
old_sha="$(sha256sum "$demo/old-patch.dat" | cut -d' ' -f1)"

# The demo client holds the stock files, the overlay and the retired file; its copy misses an ILF file.
cp -r "$demo/stock" "$demo/client"
cp -r "$demo/overlay/." "$demo/client/"
cp "$demo/old-patch.dat" "$demo/client/system/old-patch.dat"
cp -r "$demo/client" "$demo/client-copy"
rm "$demo/client-copy/system/peldarex.dat"

dotnet build "$repo/stubs" -v quiet -nologo
dotnet run --project "$repo/stubs" --no-build -- publish --stock "$demo/stock" --overlay "$demo/overlay" \
    --tombstone "system/old-patch.dat=$old_sha" --out "$demo/out" \
    --authority https://patch.example/authority/ --sequence 1 --keys "$demo/keys"
dotnet build "$repo/src/PELDAREX.Launcher.App" -v quiet -nologo \
    -p:ReleaseProfile="$demo/out/release-profile.json" -o "$demo/app"

grep -qE '^[^#]*[[:space:]]patch\.example([[:space:]]|$)' /etc/hosts || echo '127.0.0.1 patch.example' >> /etc/hosts
dotnet run --project "$repo/stubs" --no-build -- serve --root "$demo/out/publication" \
    --cert-out "$demo/patch-example.pem" --address 127.0.0.1 --port 443 --login ONLINE --game ONLINE \
    > "$demo/serve.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
    [ -s "$demo/patch-example.pem" ] && curl -fsS --cacert "$demo/patch-example.pem" \
        https://patch.example/status/server-status.json >/dev/null 2>&1 && break
    sleep 0.5
done

echo "Demo client: $demo/client   (a copy missing an ILF file: $demo/client-copy)"
SSL_CERT_FILE="$demo/patch-example.pem" dotnet "$demo/app/PELDAREX.dll"
