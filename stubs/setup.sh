#!/usr/bin/env bash
# Installs the Debian packages that the build, the tests and the stand-ins need, where missing.
set -e
need=""
for package in mono-complete; do
    dpkg -s "$package" >/dev/null 2>&1 || need="$need $package"
done
if [ -n "$need" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
