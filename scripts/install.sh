#!/usr/bin/env bash
# Installs, idempotently, what the build and the 32-bit Mono runtime need (../shared/BRIDGE.md):
# Debian's Mono and its 32-bit runtime unpacked into /opt/mono32, Xvfb and a 32-bit C compiler.
set -euo pipefail
case "$(uname -m)" in
    aarch64|arm64) A=armhf; CC_PKG=gcc-arm-linux-gnueabihf ;;
    *) A=i386; CC_PKG=gcc-multilib ;;
esac
M=/opt/mono32
if [ -x "$M/usr/bin/mono-sgen" ] && [ -e /usr/lib/mono/4.5/mscorlib.dll ] && command -v Xvfb >/dev/null; then
    exit 0
fi
dpkg --add-architecture "$A"
apt-get update -q
apt-get install -y -q mono-runtime mono-devel libmono-system-windows-forms4.0-cil \
    libmono-system-xml-linq4.0-cil xvfb xauth "$CC_PKG" \
    libc6:$A libgssapi-krb5-2:$A libcairo2:$A libexif12:$A libfontconfig1:$A libgif7:$A \
    libglib2.0-0:$A libharfbuzz0b:$A libjpeg62-turbo:$A libpango-1.0-0:$A \
    libpangocairo-1.0-0:$A libpng16-16:$A libtiff6:$A libx11-6:$A
T=$(mktemp -d)
(cd "$T" && apt-get download mono-runtime-sgen:$A mono-runtime-common:$A libgdiplus:$A)
for f in "$T"/*.deb; do dpkg -x "$f" "$M"; done
rm -rf "$T" "$M/usr/lib/mono"
ln -s /usr/lib/mono "$M/usr/lib/mono"
