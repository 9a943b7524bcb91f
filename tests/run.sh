#!/usr/bin/env bash
# Builds the project, then runs calvirel.exe under mono as a user does: one line (or none) on
# standard input per case, the whole output (stdout and stderr) compared with what is expected.
set -u
cd "$(dirname "$0")/.."
dotnet build src/calvirel.csproj >/dev/null || { echo "build failed"; exit 1; }

passed=0
failed=0

expect() {
    check "$1" "$3" "$(printf '%s\n' "$2" | mono src/bin/Debug/net48/calvirel.exe 2>&1)"
}

check() {
    local name=$1 want=$2 got=$3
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

# Standard input that ends with no line: ReadLine gives null, which is refused, not a crash.
check "no line on standard input" "flag: wrong :(" "$(mono src/bin/Debug/net48/calvirel.exe </dev/null 2>&1)"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
