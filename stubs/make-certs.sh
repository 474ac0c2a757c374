#!/usr/bin/env bash
# Makes a test PKI and installs it in the current user's Mono certificate store under $HOME
# (the store that stands in for the Windows one, see HOST-NOTES):
#   - a test CA (with subjectKeyIdentifier) and its CRL (with authorityKeyIdentifier),
#   - a signer and a recipient certificate (RSA 2048, emailProtection, E= in the subject),
#     valid from yesterday for 5 years.
# Installs: signer and recipient with their private keys into My (certmgr -add -c -p from a PFX),
# the recipient also into AddressBook, the CA into Trust and as PEM into
# ~/.config/.mono/new-certs/Trust/<hash>.0, the CRL into CA.
# Keeps copies of what it made in the folder $1 (created if missing), or else in a new temp
# folder whose path it prints. Files: ca.pem ca.key ca.cer ca.crl, signer.pem signer.key
# signer.cer signer.pfx, recip.pem recip.key recip.cer recip.pfx (PEM/DER certs, PEM keys,
# PFX password "test").
# Usage: HOME=/fresh/home stubs/make-certs.sh [outdir]   Quiet on success, exits non-zero on error.
set -euo pipefail

PASS=test
unset XDG_CONFIG_HOME        # Mono would otherwise put the store there instead of under $HOME
out=${1:-}
if [ -z "$out" ]; then out=$(mktemp -d); echo "$out"; fi
mkdir -p "$out"
out=$(cd "$out" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"

log="$work/log"
fail() { echo "make-certs: $*" >&2; [ -s "$log" ] && cat "$log" >&2; exit 1; }
run() { "$@" >"$log" 2>&1 || fail "failed: $*"; }

mkdir -p db
: > db/index.txt
echo 1000 > db/serial
echo 1000 > db/crlnumber
cat > ca.cnf <<'EOF'
[ ca ]
default_ca = test_ca
[ test_ca ]
dir = .
database = ./db/index.txt
serial = ./db/serial
crlnumber = ./db/crlnumber
new_certs_dir = ./db
default_md = sha256
policy = any
email_in_dn = yes
unique_subject = no
copy_extensions = none
default_crl_days = 3650
crl_extensions = crl_ext
[ any ]
commonName = supplied
emailAddress = optional
organizationName = optional
countryName = optional
[ req ]
distinguished_name = dn
prompt = no
[ dn ]
CN = unused
[ v3_ca ]
basicConstraints = critical,CA:TRUE
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ user ]
basicConstraints = CA:FALSE
keyUsage = critical,digitalSignature,keyEncipherment
extendedKeyUsage = emailProtection
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid,issuer
subjectAltName = email:copy
[ crl_ext ]
authorityKeyIdentifier = keyid:always
EOF

start=$(date -u -d yesterday +%y%m%d%H%M%SZ)
end=$(date -u -d '+5 years' +%y%m%d%H%M%SZ)

# Mono drops a certificate's private key when a key number is shorter than its full length (a
# first byte of zero, e.g. in the private exponent): full_length KEY tells whether none is.
full_length() {
    openssl rsa -in "$1" -noout -text 2>/dev/null | awk '
        /^[a-zA-Z]/ { name = $1; sub(":", "", name); next }
        { gsub(/[ :]/, ""); hex[name] = hex[name] $0 }
        END {
            for (n in hex) { h = hex[n]; sub(/^00/, "", h); len[n] = length(h) }
            exit !(len["privateExponent"] == 512 && len["prime1"] == 256 && len["prime2"] == 256 &&
                len["exponent1"] == 256 && len["exponent2"] == 256 && len["coefficient"] == 256)
        }'
}

# issue NAME SUBJECT EXTENSIONS [selfsign]
issue() {
    run openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1.key"
    while ! full_length "$1.key"; do
        run openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$1.key"
    done
    run openssl req -new -config ca.cnf -key "$1.key" -subj "$2" -out "$1.csr"
    if [ "${4:-}" = selfsign ]; then
        run openssl ca -batch -config ca.cnf -selfsign -keyfile ca.key -in "$1.csr" -out "$1.pem" \
            -notext -preserveDN -startdate "$start" -enddate "$end" -extensions "$3"
    else
        run openssl ca -batch -config ca.cnf -cert ca.pem -keyfile ca.key -in "$1.csr" -out "$1.pem" \
            -notext -preserveDN -startdate "$start" -enddate "$end" -extensions "$3"
    fi
    run openssl x509 -in "$1.pem" -outform DER -out "$1.cer"
}

issue ca "/CN=CryptEC Test CA/O=CryptEC Test" v3_ca selfsign
issue signer "/CN=Signer Test/emailAddress=signer@example.test" user
issue recip "/CN=Recipient Test/emailAddress=recipient@example.test" user
run openssl ca -batch -config ca.cnf -cert ca.pem -keyfile ca.key -gencrl -out ca.crl.pem
run openssl crl -in ca.crl.pem -outform DER -out ca.crl
for n in signer recip; do
    run openssl pkcs12 -export -in $n.pem -inkey $n.key -name "$n" -passout "pass:$PASS" \
        -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out $n.pfx
done

# certmgr may ask for confirmation: answer yes to everything.
cm() { certmgr "$@" < <(yes 2>/dev/null) >"$log" 2>&1 || fail "failed: certmgr $*"; }
cm -add -c -p "$PASS" My signer.pfx
cm -add -c -p "$PASS" My recip.pfx
cm -add -c AddressBook recip.cer
cm -add -c Trust ca.cer
cm -add -crl CA ca.crl
trust="$HOME/.config/.mono/new-certs/Trust"
mkdir -p "$trust"
cp ca.pem "$trust/$(openssl x509 -hash -noout -in ca.pem).0"

# certmgr does not always fail with a status: check that everything landed.
certs="$HOME/.config/.mono/certs"
: > "$log"
in_store() { for c in "$certs/$1"/*.cer; do cmp -s "$c" "$2" && return 0; done; return 1; }
for f in My/signer My/recip AddressBook/recip Trust/ca; do
    in_store "${f%/*}" "${f#*/}.cer" || fail "certificate ${f#*/} not in store ${f%/*}"
done
ls "$certs/CA" 2>/dev/null | grep -qi '\.crl$' || fail "CRL not in store CA"
keys=$(ls "$HOME/.config/.mono/keypairs" 2>/dev/null | wc -l)
[ "$keys" -ge 2 ] || fail "private keys not in keypairs"

cp ca.pem ca.key ca.cer ca.crl signer.pem signer.key signer.cer signer.pfx \
   recip.pem recip.key recip.cer recip.pfx "$out/"
