#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, makes the test certificates in a fresh HOME
# (so no run touches the user's own certificate store or registry) and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/CryptEC.Tests/CryptEC.Tests.csproj -c Release
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$PWD/tests/CryptEC.Tests/bin/Release/net48
export HOME=$(mktemp -d)
bash stubs/make-certs.sh "$HOME/certs"
cd "$out"
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" CryptEC.Tests.dll -noshadow \
	-xml "$HOME/results.xml"
count() { grep -o "<assembly [^>]*" "$HOME/results.xml" | grep -o " $1=\"[0-9]*\"" | grep -o "[0-9]*"; }
echo "$(count passed) passed, $(count failed) failed"
