#!/bin/sh
# Builds the report engine stand-in (gridreport.c) into libgridreport.so; gridreport.csproj copies it to the output.
set -e
cd "$(dirname "$0")"
command -v gcc >/dev/null || { apt-get update -qq && apt-get install -y -qq gcc; }
gcc -shared -fPIC -O2 -Wall -o libgridreport.so gridreport.c
