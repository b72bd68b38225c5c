#!/usr/bin/env bash
# Femtet と Windows API のスタンドインをビルドしてインストールし、Femtet のマクロを Mono のレジストリに登録する
# （Femtet のインストーラーの代わり）。何度実行してもよい。root で実行する。
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
femtet_dir=${FEMTET_DIR:-/opt/Femtet}
lib_dir=/usr/lib
build=$(mktemp -d)
trap 'rm -rf "$build"' EXIT

gcc -O2 -o "$build/Femtet.exe" "$here/Femtet/Femtet.c"
gcc -O2 -shared -fPIC -o "$build/ParametricIF.dll" "$here/Femtet/ParametricIF.c"
mcs -nologo -target:library -out:"$build/FemtetMacro.dll" "$here/Femtet/FemtetMacro.cs"
gcc -O2 -shared -fPIC -o "$build/libuser32.so" "$here/Windows/user32.c"
gcc -O2 -shared -fPIC -o "$build/libkernel32.so" "$here/Windows/kernel32.c" -ldl

# 実行中の Femtet.exe があっても置き換えられるよう、mv で入れ替える
mkdir -p "$femtet_dir"
mv -f "$build/Femtet.exe" "$build/ParametricIF.dll" "$build/FemtetMacro.dll" "$femtet_dir/"
mv -f "$build/libuser32.so" "$build/libkernel32.so" "$lib_dir/"
ldconfig

csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_CLASSES_ROOT\\TypeLib\\{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}\\1.0\\0\\win64\", \"\", \"$femtet_dir/FemtetMacro.dll\");"
