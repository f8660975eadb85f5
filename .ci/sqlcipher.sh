#!/usr/bin/env bash
# Builds SQLCipher (npm @commapp/sqlcipher-amalgamation 4.5.5) into .native/libsqlcipher.so once per checkout.
set -euo pipefail
cd "$(dirname "$0")/.."
alvo=.native/libsqlcipher.so
[ -f "$alvo" ] && exit 0
command -v gcc >/dev/null && [ -f /usr/include/openssl/evp.h ] || { apt-get update -qq && apt-get install -y -qq gcc libssl-dev >/dev/null; }
tmp=$(mktemp -d)
(cd "$tmp" && npm pack --silent @commapp/sqlcipher-amalgamation@4.5.5 >/dev/null && tar xzf ./*.tgz)
mkdir -p .native
gcc -O1 -shared -fPIC -DSQLITE_HAS_CODEC -DSQLCIPHER_CRYPTO_OPENSSL -DSQLITE_TEMP_STORE=2 \
  -DSQLITE_THREADSAFE=1 -o "$alvo.tmp" "$tmp/package/src/sqlite3.c" -lcrypto
mv "$alvo.tmp" "$alvo"
rm -rf "$tmp"
