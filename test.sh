#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs every test under Mono and Xvfb with a
# scratch HOME, so no run leaves state behind.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/VeldaTor.Tests -nologo -v q

home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
cd tests/VeldaTor.Tests/bin/Debug
set +e
HOME="$home" MONO_IOMAP=all xvfb-run -a mono xunit.console.exe VeldaTor.Tests.dll -noshadow "$@" | tee "$home/out.txt"
status=${PIPESTATUS[0]}
set -e
# The plain closing line: "N passed, N failed".
grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*" "$home/out.txt" | tail -1 |
    awk -F'[:,] *' '{ print "tests: " $2 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }'
exit $status
