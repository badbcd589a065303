#!/usr/bin/env bash
# Makes a fresh Debian 12 machine ready for every part: Debian packages, and FFmpeg 7.1
# built once from Debian's source package (suite trixie) into a fixed prefix.
set -euo pipefail
FFMPEG_PREFIX=/opt/ffmpeg-7.1
export DEBIAN_FRONTEND=noninteractive
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO=sudo

# libharfbuzz-dev: FFmpeg 7.1's drawtext filter needs it beside freetype. nasm: FFmpeg's x86
# assembly; without it the scaler's inline MMXEXT path garbles enlarged or shrunk pictures.
PKGS="build-essential pkg-config nasm libx264-dev libmp3lame-dev libfreetype-dev libharfbuzz-dev fonts-dejavu-core
libltc-dev libmpv2 tesseract-ocr tesseract-ocr-eng dpkg-dev xz-utils"
missing=""
for p in $PKGS; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
  $SUDO apt-get update -qq
  $SUDO apt-get install -y -qq --no-install-recommends $missing
fi

ffmpeg_ready() {
  local out
  out=$("$FFMPEG_PREFIX/bin/ffmpeg" -hide_banner -version 2>/dev/null) || return 1
  [[ "$out" == "ffmpeg version 7.1"* && "$out" != *--disable-x86asm* ]] || return 1
  out=$("$FFMPEG_PREFIX/bin/ffmpeg" -hide_banner -encoders 2>/dev/null)
  [[ "$out" == *libx264* && "$out" == *libmp3lame* ]] || return 1
  out=$("$FFMPEG_PREFIX/bin/ffmpeg" -hide_banner -filters 2>/dev/null)
  [[ "$out" == *" drawtext "* ]]
}

if ! ffmpeg_ready; then
  # Source from the machine's own Debian mirror (taken from its apt sources), suite trixie.
  uri=$(grep -rhoE '^URIs:\s*\S+' /etc/apt/sources.list.d/*.sources 2>/dev/null | awk '{print $2}' | grep -v security | head -n1 || true)
  [ -n "$uri" ] || uri=$(grep -hoE '^deb\s+\S+' /etc/apt/sources.list 2>/dev/null | awk '{print $2}' | grep -v security | head -n1)
  echo "deb-src $uri trixie main" | $SUDO tee /etc/apt/sources.list.d/ffmpeg-trixie-src.list >/dev/null
  $SUDO apt-get update -qq
  work=$(mktemp -d)
  (cd "$work" && apt-get source --download-only ffmpeg/trixie >/dev/null 2>&1)
  orig=$(ls "$work"/ffmpeg_*.orig.tar.* | head -n1)
  mkdir -p "$work/src" && tar -xf "$orig" -C "$work/src" --strip-components=1
  cd "$work/src"
  ./configure --prefix="$FFMPEG_PREFIX" --enable-shared --disable-static --disable-doc --enable-gpl \
    --enable-libx264 --enable-libmp3lame --enable-libfreetype --enable-libharfbuzz --enable-rpath >/dev/null
  make -j"$(nproc)" >/dev/null 2>&1
  $SUDO make install >/dev/null
  cd / && rm -rf "$work"
  ffmpeg_ready || { echo "FFmpeg 7.1 build lacks libx264, libmp3lame or drawtext" >&2; exit 1; }
fi
"$FFMPEG_PREFIX/bin/ffmpeg" -hide_banner -version | head -n1
