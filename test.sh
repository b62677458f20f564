#!/bin/bash
# Builds everything (the Windows stand-in, Calsavel, the set-up file, the tests) and runs the tests.
# Prints a closing line "N passed, N failed"; exits non-zero when a build or a test fails.
set -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# A crash of Mono itself ends at once (no crash report, which can hang), and its class runs again once.
export MONO_DEBUG=no-gdb-backtrace
make -s -C stubs/native || exit 1
dotnet build -nologo -v q 001_Calsavel/Calsavel.csproj || exit 1
dotnet build -nologo -v q 002_part/Setup.csproj || exit 1
pass=0; fail=0; rc=0
runner=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48
for p in tests/*/; do
  n=$(basename "$p")
  dotnet build -nologo -v q "$p$n.csproj" || exit 1
  dll="$p/bin/Debug/net48/$n.dll"
  # The runner runs from beside the tests with no AppDomain of its own: the program's folder
  # (AppContext.BaseDirectory) is the tests', and no domain is unloaded (Mono crashed or hung doing so).
  cp "$runner"/xunit.console.exe* "$runner"/xunit.runner.*.dll "$p/bin/Debug/net48/"
  # Each test class runs in a process of its own: the program keeps much state in statics.
  for c in $(grep -ho 'public class [A-Za-z]*Tests\b' "$p"*.cs | awk '{print $3}'); do
    x="/tmp/$n.$c.xml"; rm -f "$x"
    for try in 1 2; do
      timeout 900 xvfb-run -a mono "$p/bin/Debug/net48/xunit.console.exe" "$dll" -noshadow -appdomains denied -parallel none -class "Calsavel.Tests.$c" -class "$c" -xml "$x"
      [ -f "$x" ] && break
    done
    t=$(grep -o 'total="[0-9]*"' "$x" 2>/dev/null | head -1 | grep -o '[0-9]*'); f=$(grep -o 'failed="[0-9]*"' "$x" 2>/dev/null | head -1 | grep -o '[0-9]*')
    e=$(grep -o 'errors="[0-9]*"' "$x" 2>/dev/null | head -1 | grep -o '[0-9]*')
    [ -f "$x" ] || { echo "$c: no result (hung or crashed)"; f=1; t=1; }
    [ "${f:-0}" = 0 ] && [ "${e:-0}" = 0 ] || rc=1
    pass=$((pass + ${t:-0} - ${f:-0})); fail=$((fail + ${f:-0}))
  done
done
echo "$pass passed, $fail failed"
exit $rc
