// Femtet のマクロファイルのスタンドインです。Femtet のバージョンをファイルバージョンとして持つだけです。
using System.Reflection;

[assembly: AssemblyFileVersion("2025.0.0.0")]
