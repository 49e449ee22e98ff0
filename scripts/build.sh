#!/bin/sh
# Builds the site (site/bin), the host stand-in and the supplier stand-in.
set -e
cd "$(dirname "$0")/.."
dotnet build zenvoTo.csproj -nologo -v q
dotnet build stubs/host/ZenvoToHost.csproj -nologo -v q
dotnet build stubs/suppliers/Suppliers.csproj -nologo -v q
