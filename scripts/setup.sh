#!/usr/bin/env bash
# Installs what the build, the tests and the program need on a fresh Debian machine (as root).
# Idempotent: what is already there is left as it is.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
M=${MONO32:-/opt/mono32}
arch=$(dpkg --print-architecture)
case "$arch" in
  arm64|armhf) a32=armhf; cc32=gcc-arm-linux-gnueabihf; cc=arm-linux-gnueabihf-gcc ;;
  *) a32=i386; cc32=gcc-i686-linux-gnu; cc=i686-linux-gnu-gcc ;;
esac

need=()
for p in mono-complete xvfb xauth imagemagick x11-utils python3 $cc32; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
libs32="libc6 libgcc-s1 zlib1g libgssapi-krb5-2 libcairo2 libexif12 libfontconfig1 libgif7 libglib2.0-0 libharfbuzz0b libjpeg62-turbo libpango-1.0-0 libpangocairo-1.0-0 libpng16-16 libtiff6 libx11-6"
if [ "$arch" != "$a32" ]; then
  dpkg --print-foreign-architectures | grep -qx "$a32" || dpkg --add-architecture "$a32"
  for p in $libs32; do dpkg -s "$p:$a32" >/dev/null 2>&1 || need+=("$p:$a32"); done
fi
if [ ${#need[@]} -gt 0 ] || [ ! -x "$M/usr/bin/mono-sgen" ]; then
  apt-get update -qq
  [ ${#need[@]} -eq 0 ] || DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# 32-bit Mono runtime taken out of Debian's own packages (they cannot be installed beside the native one).
if [ ! -x "$M/usr/bin/mono-sgen" ]; then
  mkdir -p "$M/wrap" "$M/debs"
  (cd "$M/debs" && chmod 777 . && apt-get download -qq mono-runtime-sgen:$a32 mono-runtime-common:$a32 libgdiplus:$a32)
  for f in "$M"/debs/*.deb; do dpkg -x "$f" "$M"; done
  ln -sfn /usr/lib/mono "$M/usr/lib/mono"
  ln -sfn ../etc "$M/usr/etc"
fi

# Windows stand-in (stubs/win32): user32/kernel32, the SDK's native files and the Visual C++ runtime
# files, built for the 32-bit runtime. The runtime finds the VC++ files by name on its library path.
out="$here/stubs/win32/out"
make -s -C "$here/stubs/win32" CC="$cc" OUT="$out"
mkdir -p "$M/wrap"
printf '#!/bin/sh\nLD_LIBRARY_PATH=%s:%s/usr/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} exec %s/usr/bin/mono-sgen "$@"\n' "$out/vc" "$M" "$M" > "$M/wrap/mono"
chmod +x "$M/wrap/mono"
cfg="$M/etc/mono/config"
sed -i '/dll="i:user32.dll"/d; /dll="i:kernel32.dll"/d' "$cfg"
sed -i "s#</configuration>#\t<dllmap dll=\"i:user32.dll\" target=\"$out/libwin32.so\"/>\n\t<dllmap dll=\"i:kernel32.dll\" target=\"$out/libwin32.so\"/>\n</configuration>#" "$cfg"
