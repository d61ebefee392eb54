#!/bin/bash
# Priprema mašine za program i testove (pokreće se kao root, sme ponovo):
# Mono, CUPS sa red-om Foto na cups-pdf pozadini (štampa u PDF, za root u
# /root/PDF) i zamena za winspool.drv i gdi32.dll (stubs/libwinspool.so).
set -e
cd "$(dirname "$0")"
paketi="mono-runtime libmono-system-drawing4.0-cil libgdiplus cups cups-client libcups2-dev printer-driver-cups-pdf gcc"
if ! dpkg -s $paketi >/dev/null 2>&1; then
    apt-get update
    apt-get install -y --no-install-recommends $paketi
fi
if ! lpstat -r | grep -q 'is running'; then
    cupsd
    for i in $(seq 20); do lpstat -r | grep -q 'is running' && break; sleep 0.5; done
fi
# Foto dobija kopiju PPD-a cups-pdf sa jednim ICC profilom.
ppd=$(mktemp)
sed '/^\*ColorDevice:/a *cupsICCProfile RGB../sRGB: "/usr/share/color/icc/ghostscript/srgb.icc"' \
    /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd > "$ppd"
lpadmin -p Foto -v cups-pdf:/ -P "$ppd" -E
rm -f "$ppd"
lpadmin -d Foto
gcc -shared -fPIC -O2 -Wno-deprecated-declarations -o libwinspool.so winspool.c -lcups
