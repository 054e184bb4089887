#!/usr/bin/env bash
# Installs what is missing, builds every program and runs all tests.
# Prints "N passed, N failed" last; exits non-zero when the build or a test fails.
set -u
cd "$(dirname "$0")"

need=""
for p in mono:mono-complete xvfb-run:xvfb xauth:xauth xdelta3:xdelta3 rdiff:rdiff gcc:gcc; do
    command -v "${p%%:*}" >/dev/null 2>&1 || need="$need ${p#*:}"
done
if [ -n "$need" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null || exit 1
fi

dotnet build Dalvonia.sln -nologo -v q || exit 1
# Stand-ins beside the programs: the C library for their Windows DLL calls, and copies of the Mono
# runtime named after Dalvonia.exe and QuavaNix.exe so that each runs under its own process name.
for dir in bin tests/bin; do
    gcc -shared -fPIC -O2 -o "$dir/libwin32stub.so" stubs/win32/win32stub.c || exit 1
    for name in Dalvonia QuavaNix; do cp -f "$(readlink -f "$(command -v mono)")" "$dir/$name" || exit 1; done
done

export MONO_IOMAP=all
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$(mktemp)
xlog=$(mktemp)
# Mono can hang while unloading the test domain after the summary: the run then gets a minute
# to end by itself before it is stopped, and the summary decides.
# Xvfb keeps its state when a program that the tests start closes its windows (-noreset), and
# what it prints is shown when a test fails.
setsid xvfb-run -a -e "$xlog" -s "-screen 0 1280x1024x24 -noreset" mono "$runner" tests/bin/Dalvonia.Tests.dll -noshadow > "$out" 2>&1 &
pid=$!
tail -f --pid=$pid "$out" &
for i in $(seq 2400); do
    kill -0 $pid 2>/dev/null && ! grep -q "=== TEST EXECUTION SUMMARY ===" "$out" || break
    sleep 1
done
for i in $(seq 60); do
    kill -0 $pid 2>/dev/null || break
    sleep 1
done
kill -0 $pid 2>/dev/null && kill -- -$pid 2>/dev/null
wait $pid
rc=$?
grep -q "=== TEST EXECUTION SUMMARY ===" "$out" && rc=0
line=$(grep -E "Total: [0-9]+" "$out" | tail -1)
total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
rm -f "$out"
[ "${failed:-1}" = 0 ] && [ "${errors:-1}" = 0 ] || { echo "Xvfb printed:"; cat "$xlog"; }
rm -f "$xlog"
if [ -z "$line" ]; then
    echo "0 passed, 1 failed"
    exit 1
fi
echo "$((total - failed)) passed, $((failed + errors)) failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$errors" -eq 0 ]
