#!/usr/bin/env bash
# Builds the project, then runs calvirel.exe under mono as a user does: one line on standard
# input per case, the whole output (stdout and stderr) compared with what is expected.
set -u
cd "$(dirname "$0")/.."
dotnet build src/calvirel.csproj >/dev/null || { echo "build failed"; exit 1; }

passed=0
failed=0

expect() {
    local name=$1 input=$2 want=$3 got
    got=$(printf '%s\n' "$input" | mono src/bin/Debug/net48/calvirel.exe 2>&1)
    if [ "$got" = "$want" ]; then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        printf 'FAIL %s\n  want: %s\n  got:  %s\n' "$name" "$want" "$got"
    fi
}

# A 32-character line in the frame reaches the emitted check method, which refuses it.
expect "framed line refused by the emitted check" "DH{abcdefghijklmnopqrstuvwxyzab}" "flag: wrong :("

# The length check keeps the emitted method's indexing in range: without it these throw.
expect "short line" "DH{short}" "flag: wrong :("
expect "33-character line" "DH{abcdefghijklmnopqrstuvwxyzabc}" "flag: wrong :("

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
