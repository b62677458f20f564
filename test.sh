#!/bin/bash
# Builds everything (the Windows stand-in, Calsavel, the set-up file, the tests) and runs the tests.
# Prints a closing line "N passed, N failed"; exits non-zero when a build or a test fails.
set -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
make -s -C stubs/native || exit 1
dotnet build -nologo -v q 001_Calsavel/Calsavel.csproj || exit 1
dotnet build -nologo -v q 002_part/Setup.csproj || exit 1
pass=0; fail=0; rc=0
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
for p in tests/*/; do
  n=$(basename "$p")
  dotnet build -nologo -v q "$p$n.csproj" || exit 1
  dll="$p/bin/Debug/net48/$n.dll"
  xvfb-run -a mono "$runner" "$dll" -noshadow -parallel none -xml "/tmp/$n.xml" || rc=1
  t=$(grep -o 'total="[0-9]*"' "/tmp/$n.xml" | head -1 | grep -o '[0-9]*'); f=$(grep -o 'failed="[0-9]*"' "/tmp/$n.xml" | head -1 | grep -o '[0-9]*')
  pass=$((pass + ${t:-0} - ${f:-0})); fail=$((fail + ${f:-0}))
done
echo "$pass passed, $fail failed"
exit $rc
