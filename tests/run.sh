#!/usr/bin/env bash
# Runs the built launcher, packer and stand-ins as a user does, in temporary folders; ends with "N passed, N failed".
set -u
export LANG=C.UTF-8
ROOT=$(cd "$(dirname "$0")/.." && pwd); B=$ROOT/build
T=$(mktemp -d); trap 'rm -rf "$T"' EXIT
pass=0; fail=0
check() { if eval "$2"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1: rc=$rc $out"; fi; }
run() { out=$("$@" 2>&1); rc=$?; }
pack() { mono "$B/Packer.exe" "$B/Installer.exe" "$1" Demo BGI.exe .chs "${2:-$T/patch}" "$T/orig" && cp "$B/libkernel32.so" "$(dirname "$1")/" && cp "$ROOT/stubs/kernel32.config" "$1.config"; }

run mono "$B/Installer.exe" --prepare-only extra
check "bad argument" '[ $rc = 1 ] && [[ $out == *启动参数无效* ]]'
run mono "$B/Installer.exe" --prepare-only
check "no payload" '[ $rc = 1 ] && [[ $out == *补丁数据缺失* ]]'
run mono "$B/Packer.exe" "$B/Installer.exe" "$T/x.exe" Demo BGI.exe chs "$T" "$T"
check "packer usage" '[ $rc = 1 ] && [[ $out == 用法* ]]'

mkdir -p "$T/orig/sub" "$T/patch/sub" "$T/out"
echo "original a" > "$T/orig/a.txt"; echo "original b" > "$T/orig/sub/b.txt"; echo "base c" > "$T/orig/sub/c.txt"
echo "translated a" > "$T/patch/a.txt"; echo "translated b" > "$T/patch/sub/b.txt"
cp -r "$T/orig" "$T/game"; C=$T/game/.chs
pack "$T/out/patch.exe"
run mono "$T/out/patch.exe" --prepare-only --game-root "$T/game"
check "prepare" '[ $rc = 0 ] && [ "$out" = "PREPARED $C" ] && [ "$(cat "$C/a.txt" "$C/sub/b.txt" "$C/sub/c.txt")" = "translated a
translated b
base c" ] && [ -d "$C/UserData" ] && [ "$(cat "$C/.patch-ready")" = "$(unzip -p "$T/out/patch.exe" _bgichs_manifest.tsv 2>/dev/null | sha256sum | cut -c1-64)" ]'
check "base file hard-linked" '[ "$(stat -c %i "$T/game/sub/c.txt")" = "$(stat -c %i "$C/sub/c.txt")" ]'

echo "translated a v2" > "$T/patch/a.txt"
pack "$T/out/patch.exe"
run mono "$T/out/patch.exe" --prepare-only --game-root "$T/game"
check "re-prepare replaces changed files only" '[ $rc = 0 ] && [ "$(cat "$C/a.txt")" = "translated a v2" ] && [ "$(cat "$C"/_to_delete/.old-*-a.txt)" = "translated a" ] && ! ls "$C"/sub/_to_delete/*-b.txt 2>/dev/null'

cp "$T/out/patch.exe" "$T/out/bad.exe"; cp "$T/out/patch.exe.config" "$T/out/bad.exe.config"
printf '\xff' | dd of="$T/out/bad.exe" bs=1 seek=$(($(stat -c %s "$B/Installer.exe") + 40)) conv=notrunc status=none
run mono "$T/out/bad.exe" --prepare-only --game-root "$T/game"
check "corrupt payload" '[ $rc = 1 ] && [[ $out == *补丁数据损坏* ]]'

cp -r "$T/orig" "$T/game2"; mkdir "$T/elsewhere"; ln -s "$T/elsewhere" "$T/game2/.chs"
pack "$T/game2/patch.exe"
run mono "$T/game2/patch.exe" --prepare-only
check "symlinked cache" '[ $rc = 1 ] && [[ $out == *目录联接或符号链接* ]] && [ -z "$(ls "$T/elsewhere")" ]'
run xvfb-run -a bash -c 'timeout 60 mono "$1" & timeout 30 xdotool search --sync --onlyvisible --name "^Demo" windowfocus key Return && wait $!' _ "$T/game2/patch.exe"
check "error box" '[ $rc = 1 ]'

mkdir -p "$T/patch2"; echo x > "$T/patch2/a:b.txt"
pack "$T/out/colon.exe" "$T/patch2"
run mono "$T/out/colon.exe" --prepare-only --game-root "$T/game"
check "resource name with a colon" '[ $rc = 1 ] && [[ $out == *资源路径无效* ]]'

run make -s -C "$ROOT" run
check "example start" '[ $rc = 0 ] && [[ $out == *"BGI: $B/example/.bgi_chs"* ]] && [[ $out == *"data/scene1.txt: 你好，世界。"* ]] && [[ $out != *こんにちは* ]]'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
