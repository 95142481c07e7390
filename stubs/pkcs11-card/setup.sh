#!/usr/bin/env bash
# Stand-in smart cards: builds the PKCS#11 stand-in module (card.c, over Debian's SoftHSM), lays it
# under the names the program loads, and makes a fresh SoftHSM token store with the cards below.
#   bash stubs/pkcs11-card/setup.sh [RUN_DIR]     (default: run/ in the project root)
# Then, in RUN_DIR: SOFTHSM2_CONF=$RUN_DIR/softhsm2.conf LD_LIBRARY_PATH=$RUN_DIR/lib
# Cards (PINs): e-ID tokens presence/authentication/authorization/qualified (PIN 123456),
# "Minevel S.A./cryptoMinevel3.5" (PIN 1111, SO PIN 87654321),
# "Certum S.A./cryptoCertum 3.5" (PIN 2222, SO PIN = PUK 12345678).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${1:-$here/../../run}
mkdir -p "$run/lib"
run=$(cd "$run" && pwd)
softhsm=/usr/lib/softhsm/libsofthsm2.so

# the module, under the names the program loads
if [ ! -f "$run/lib/libcard.so" ] || [ "$here/card.c" -nt "$run/lib/libcard.so" ]; then
  gcc -shared -fPIC -O2 -Wall -I/usr/include/p11-kit-1 -o "$run/lib/libcard.so.new" "$here/card.c" -ldl
  mv -f "$run/lib/libcard.so.new" "$run/lib/libcard.so"
fi
edo="$run/C:\\Program Files\\PWPW\\e-dowod\\64"
mkdir -p "$edo"
ln -sf "$run/lib/libcard.so" "$run/lib/crypto3PKCS.dll"
ln -sf "$run/lib/libcard.so" "$run/lib/cryptoCertum3PKCS.dll"
ln -sf "$run/lib/libcard.so" "$edo/e-dowod-pkcs11-64.dll"

# a fresh token store
rm -rf "$run/tokens" "$run/platform"
mkdir -p "$run/tokens" "$run/ca"
cat > "$run/softhsm2.conf" <<EOF
directories.tokendir = $run/tokens
objectstore.backend = file
log.level = ERROR
slots.removable = false
EOF
export SOFTHSM2_CONF="$run/softhsm2.conf"

token() { softhsm2-util --init-token --free --label "$1" --so-pin "$2" --pin "$3" >/dev/null; }
p11() { pkcs11-tool --module "$softhsm" "$@" >/dev/null 2>&1; }

# the test CA (kept from run to run, as the user's trust store holds it; a name of its own, as Mono's
# stores file CAs by subject) and the e-ID certificates
ca="$run/ca"
[ -f "$ca/ca.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout "$ca/ca.key" -out "$ca/ca.pem" -days 3650 \
  -subj "/C=PL/O=Test/CN=Test CA $(openssl rand -hex 4)" -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
# the web platform stand-in's (stubs/platform/server.py) https certificate, trusted by Mono's store for the user
openssl req -new -newkey rsa:2048 -nodes -keyout "$ca/localhost.key" -out "$ca/localhost.csr" -subj "/CN=localhost" 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$ca/localhost.ext"
openssl x509 -req -in "$ca/localhost.csr" -CA "$ca/ca.pem" -CAkey "$ca/ca.key" -set_serial "0x$(openssl rand -hex 8)" \
  -days 365 -extfile "$ca/localhost.ext" -out "$ca/localhost.pem" 2>/dev/null
openssl x509 -in "$ca/ca.pem" -outform DER -out "$ca/ca.cer"
certmgr -add -c Trust "$ca/ca.cer" >/dev/null
# Mono's TLS (BTLS) reads its own copy of the user's store: the CA filed under its subject hash
mkdir -p "$HOME/.config/.mono/new-certs/Trust"
cp "$ca/ca.pem" "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$ca/ca.pem").0"
for t in presence authentication authorization qualified; do
  token "e-ID $t" 87654321 123456
  openssl req -new -newkey rsa:2048 -nodes -keyout "$ca/$t.key" -out "$ca/$t.csr" \
    -subj "/C=PL/SERIALNUMBER=PNOPL-80010112345/CN=JAN KOWALSKI $t" 2>/dev/null
  openssl x509 -req -in "$ca/$t.csr" -CA "$ca/ca.pem" -CAkey "$ca/ca.key" -set_serial "0x$(openssl rand -hex 8)" \
    -days 365 -outform DER -out "$ca/$t.der" 2>/dev/null
  p11 --token-label "e-ID $t" --login --pin 123456 --write-object "$ca/$t.der" --type cert --id 01 --label "$t"
done
# DG1: its tag and length, then the MRZ (document number at 10, sex at 42, expiry at 43, PESEL at 53, names at 65)
mrz='I<POLABC1234567<<<<<<<<<<<<<<<8001014M3012315POL800101123458KOWALSKI<<JAN<MARIA<<<<<<<<<<<'
printf '\x61\x5b\x5f\x1f\x58%s' "$mrz" > "$ca/dg1.bin"
printf '\x6b\x10\x5c\x02\x5f\x0e\x5f\x0e\x09JAN MARIA' > "$ca/dg11.bin"
p11 --token-label "e-ID presence" --login --pin 123456 --write-object "$ca/dg1.bin" --type data --label DG1
p11 --token-label "e-ID presence" --login --pin 123456 --write-object "$ca/dg11.bin" --type data --label DG11

# the Minevel and Certum cards
token "Minevel S.A./cryptoMinevel3.5" 87654321 1111
token "Certum S.A./cryptoCertum 3.5" 12345678 2222
echo "card stand-in ready in $run"
