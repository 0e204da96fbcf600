#!/usr/bin/env bash
# Plays the running application's part in an update: builds the helper and the stand-ins in
# stubs/, lays the application at OLD into an install folder, puts setup with the application at
# NEW into a package folder and starts the helper for EXPECTED, as the application would.
# Usage: ./update-example.sh [OLD=1.0.0] [NEW=1.2.0] [EXPECTED=NEW]
set -eu
old=${1:-1.0.0} new=${2:-1.2.0}
expected=${3:-$new}
root=$(cd "$(dirname "$0")" && pwd)
work=$(mktemp -d)
build() { dotnet build "$root/$1" -nologo -v q -o "$work/$2" "${@:3}" >/dev/null; }
build src/InterviewCopilot.UpdateHelper.csproj helper
build stubs/Setup/Setup.csproj package
mkdir "$work/install"
for kind in Exe Library; do   # a separate output folder each, as a build cleans what it wrote before
    for version in "$old" "$new"; do
        build stubs/Application/InterviewCopilot.csproj "app-$version-$kind" -p:Version="$version" -p:OutputType=$kind
    done
    cp "$work/app-$old-$kind"/InterviewCopilot.[de]* "$work/install"
    cp "$work/app-$new-$kind"/InterviewCopilot.[de]* "$work/package"
done
installer="$work/package/Setup.exe"
sha256=$(sha256sum "$installer" | cut -d' ' -f1)
true & parent=$!   # the parent: a process that has already exited
wait $parent
set +e
env -u DISPLAY XDG_DATA_HOME="$work/data" mono "$work/helper/InterviewCopilot.UpdateHelper.exe" \
    --parent-pid $parent --installer "$installer" --install-dir "$work/install" \
    --application "$work/install/InterviewCopilot.exe" \
    --expected-version "$expected" --expected-sha256 "$sha256"
code=$?
set -e
echo "exit code: $code"
for file in InterviewCopilot.exe InterviewCopilot.dll; do
    echo "installed $file: $(strings -el "$work/install/$file" | grep -A1 -x FileVersion | tail -n 1)"
done
cat "$work/data/Interview Copilot/logs/"update-*[0-9].log
