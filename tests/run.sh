#!/bin/sh
# Builds the solution, starts the services the tests use (tests/services.sh), runs the tests and
# stops the services again.
set -e
cd "$(dirname "$0")/.."
dotnet build SecuBat.slnx
sh tests/services.sh
trap 'sh tests/services.sh stop' EXIT
dotnet test tests/SecuBat.Tests.csproj --no-build
