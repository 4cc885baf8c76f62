#!/usr/bin/env bash
# Builds the launcher, then runs each job against a copy of it in a folder of its own, as a user runs it.
# The error cases need a display: run it under xvfb-run.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -v q -nologo || { echo "build failed"; exit 1; }
built=$PWD/bin/Release/net48/launcher
module=$PWD/stubs/LauncherUpdate/bin/Release/net48/LauncherUpdate.dll
pass=0 fail=0 tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
t() { if "${@:2}"; then pass=$((pass + 1)); echo "ok: $1"; else fail=$((fail + 1)); echo "FAIL: $1"; fi; }
fresh() { dir=$(mktemp -d -p "$tmp"); cp "$built" "$dir/"; }
# Launches in a fresh folder; $out gets what the worker printed (the pipe waits for it), $w its folder.
launched() { fresh; out=$(cd "$dir" && ./launcher) && w=$(echo "$dir"/.launcher-selfupdate/worker-*); }
line() { [ "$out" = "LauncherUpdate: launcher folder $dir" ]; }

launch() {
  launched && [[ $(basename "$w") =~ ^worker-[0-9a-f]{32}$ ]] && line &&
    [ "$(cd "$w" && LC_ALL=C ls -A | tr '\n' ' ')" = ".launcher-worker LauncherUpdate.dll worker.exe " ] &&
    cmp -s "$w/LauncherUpdate.dll" "$module" && cmp -s "$w/worker.exe" "$built"
}

tidy() {
  fresh; local r=$dir/.launcher-selfupdate n
  for n in old nomarker recent extra subdir; do
    mkdir -p "$r/worker-$n"; touch "$r/worker-$n/"{.launcher-worker,worker.exe,LauncherUpdate.dll}
  done
  rm "$r/worker-nomarker/.launcher-worker"; touch "$r/worker-extra/extra"; mkdir "$r/worker-subdir/sub"
  for n in old nomarker extra subdir; do touch -d '3 days ago' "$r/worker-$n"; done
  (cd "$dir" && ./launcher >/dev/null) && [ ! -e "$r/worker-old" ] &&
    for n in nomarker recent extra subdir; do [ -d "$r/worker-$n" ] || return 1; done
}

worker() { launched && out=$(cd "$dir" && "$w/worker.exe" --worker "$dir") && line; }

# Runs a command that must show the error box, closes the box and expects exit 1 and no module line.
boxed() {
  timeout 60 "$@" >"$dir/out" 2>&1 & local pid=$! win= i rc
  for i in $(seq 150); do
    win=$(xdotool search --name '^OK$' 2>/dev/null | head -1); [ -n "$win" ] && break; sleep 0.2
  done
  [ -n "$win" ] && xdotool key --window "$win" Return 2>/dev/null
  wait $pid; rc=$?
  [ -n "$win" ] && [ $rc = 1 ] && ! grep -q LauncherUpdate: "$dir/out"
}
# Outside .launcher-selfupdate, and inside it without the "worker-" prefix.
moved() {
  launched || return 1; local d
  for d in "$dir/worker-x" "$dir/.launcher-selfupdate/other"; do
    mkdir "$d" && cp "$w"/* "$d/" && boxed "$d/worker.exe" --worker "$dir" || return 1
  done
}
changed() {
  launched && printf X | dd of="$w/LauncherUpdate.dll" bs=1 seek=80 conv=notrunc 2>/dev/null &&
    boxed "$w/worker.exe" --worker "$dir"
}
blocked() { fresh; touch "$dir/.launcher-selfupdate"; boxed "$dir/launcher"; }

t "launch sets up the worker folder and starts the worker" launch
t "launch tidies only stale, marked, clean worker folders" tidy
t "worker runs the module and exits with its code" worker
t "worker outside a worker folder shows the error box" moved
t "changed module shows the error box" changed
t "file error at launch shows the error box" blocked
echo "$pass passed, $fail failed"
[ $fail = 0 ]
