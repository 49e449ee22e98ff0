#!/bin/sh
# Builds everything, makes sure MariaDB runs with the schema loaded, and runs all tests
# (the tests start the supplier stand-in and the host themselves).
set -e
cd "$(dirname "$0")/.."
scripts/build.sh
scripts/db.sh --reload
dotnet test tests/zenvoTo.Tests.csproj -nologo
