#!/usr/bin/env bash
# Installs the Debian packages that the build, the tests and the stand-ins need, where missing,
# and builds the native stand-ins into stubs/bin, whence the build copies them.
set -e
cd "$(dirname "$0")"
need=""
for package in mono-complete gcc libhbaapi2 libhbaapi-dev; do
    dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
mkdir -p bin
gcc -Wall -shared -fPIC -O2 -DSTUB_DIR="\"$PWD\"" -o bin/libwinapi.so winapi.c
gcc -Wall -shared -fPIC -O2 -DSTUB_DIR="\"$PWD\"" -o bin/libtpdhba.so hba.c
# Registers the HBA stand-in with the SNIA library, in place of one from another checkout.
sed -i '/^stub.hostexplorer /d' /etc/hba.conf
echo "stub.hostexplorer $PWD/bin/libtpdhba.so" >> /etc/hba.conf
