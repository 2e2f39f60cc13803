#!/bin/sh
# Builds the user32/shell32 stand-in (win32.c) into build/libuser32.so and build/libshell32.so.
set -e
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -Wall -o build/libuser32.so win32.c -lX11 -lpthread
cp build/libuser32.so build/libshell32.so
