#!/bin/sh
# Builds the host with the joined parts and serves it on 127.0.0.1 (the address in web.config's Host.Url).
set -e
cd "$(dirname "$0")"
dotnet build Host.csproj -v q -nologo
export MONO_IOMAP=all
exec mono bin/SharePointHost.exe "$(pwd)"
