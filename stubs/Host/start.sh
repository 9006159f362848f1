#!/bin/sh
# Builds the host with the joined parts, puts the client libraries from npm where the pages ask for them,
# and serves it on 127.0.0.1 (the addresses in web.config's Host.Url and Host.AdminUrl).
set -e
cd "$(dirname "$0")"
dotnet build Host.csproj -v q -nologo
npm install --no-audit --no-fund --silent
grep -v '^#' client-libraries.txt | while read -r source target; do
  [ -n "$source" ] || continue
  mkdir -p "$(dirname "14/TEMPLATE/LAYOUTS/$target")"
  cp "node_modules/$source" "14/TEMPLATE/LAYOUTS/$target"
done
export MONO_IOMAP=all
exec mono bin/SharePointHost.exe "$(pwd)"
