/*
 * Wraps the native Femtet interface library. Load maps it, resolves each export listed in
 * functionTypes by its exact name and turns it into a typed Cdecl delegate stored in functions.
 * Each public wrapper finds its delegate through CallerMemberName, so a wrapper's method name must
 * equal both its functionTypes key and the export name. Load must succeed before any wrapper is
 * called; before that, and after Dispose, the lookup throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ScFemtetAddIn
{
    /// <summary>
    /// Femtet の ParametricIF.dll を読み込み、その関数を呼び出すクラス
    /// 各メソッドは同じ名前の DLL 関数を呼び出す
    /// </summary>
    public class ParametricIFClient : IDisposable
    {
        // Mono の既定の設定は "kernel32.dll" を内部関数に割り当てるため、拡張子を付けずに指定する
        [DllImport("kernel32", SetLastError = true)]
        extern static IntPtr LoadLibrary(string lpFileName);
        [DllImport("kernel32", SetLastError = true)]
        extern static IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport("kernel32", SetLastError = true)]
        extern static bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// The calling convention must match the DLL's exports, and bool arguments and returns
        /// marshal as the 4-byte Win32 BOOL by default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate uint ProcIDFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool ProcIDAction(uint procID);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr PointerFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool BoolFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool BoolAction(bool flag);
        /// <summary>
        /// LPStr passes the path in the system ANSI code page, so characters outside that code page
        /// may not survive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate bool PathAction([MarshalAs(UnmanagedType.LPStr)] string path);

        /// <summary>
        /// DLL 関数の名前とその型
        /// </summary>
        static readonly Dictionary<string, Type> functionTypes = new Dictionary<string, Type>
        {
            { nameof(FindFreeFemtet), typeof(ProcIDFunction) },
            { nameof(SetCurrentFemtet), typeof(ProcIDAction) },
            { nameof(GetCurrentHWnd), typeof(PointerFunction) },
            { nameof(SetFemtetFree), typeof(ProcIDAction) },
            { nameof(GetProjectFilePath), typeof(PointerFunction) },
            { nameof(GetProjectPath), typeof(PointerFunction) },
            { nameof(OpenNewProject), typeof(BoolFunction) },
            { nameof(LoadProject), typeof(PathAction) },
            { nameof(GetLastErrorMsg), typeof(PointerFunction) },
            { nameof(Internal_InitDefaultAnalysisSettings), typeof(BoolFunction) },
            { nameof(Internal_CreateNewModel), typeof(BoolAction) },
            { nameof(Internal_ImportSolidWorksBody), typeof(PathAction) },
            { nameof(Internal_GetLastXTPath), typeof(PointerFunction) },
            { nameof(ActivateGaudiWindow), typeof(BoolFunction) },
            { nameof(RedrawCurrentWindow), typeof(BoolFunction) },
        };

        private IntPtr hModule = IntPtr.Zero;
        private readonly Dictionary<string, Delegate> functions = new Dictionary<string, Delegate>();

        /// <summary>
        /// ParametricIF.dll を読み込み、各関数を取得する
        /// </summary>
        /// <param name="dllPath">ParametricIF.dll のパス</param>
        /// <returns>読み込めなかった場合、または関数が見つからない場合は false</returns>
        public bool Load(string dllPath)
        {
            // A zero handle means loading failed; SetLastError keeps the Win32 error code for
            // Marshal.GetLastWin32Error.
            hModule = LoadLibrary(dllPath);
            if (hModule == IntPtr.Zero)
                return false;

            foreach (var f in functionTypes)
            {
                IntPtr proc = GetProcAddress(hModule, f.Key);
                if (proc == IntPtr.Zero)
                {
                    // A missing export unloads the library and clears delegates already added, so
                    // Load never leaves a partly filled table.
                    Dispose();
                    return false;
                }
                // Builds a delegate of the listed type; LoadProject, for example, becomes a
                // PathAction taking one string.
                functions[f.Key] = Marshal.GetDelegateForFunctionPointer(proc, f.Value);
            }
            return true;
        }

        public void Dispose()
        {
            functions.Clear();
            if (hModule != IntPtr.Zero)
            {
                // The result of FreeLibrary is ignored; the handle is zeroed either way, so a
                // second Dispose does nothing.
                FreeLibrary(hModule);
                hModule = IntPtr.Zero;
            }
        }

        private T Function<T>([CallerMemberName] string name = null) where T : class
        {
            // The as cast gives null if the stored delegate has another type, and invoking it then
            // throws NullReferenceException.
            return functions[name] as T;
        }

        private string StringFunction([CallerMemberName] string name = null)
        {
            // Reads the returned pointer as a NUL-terminated ANSI string; a null pointer gives
            // null, which becomes an empty string.
            return Marshal.PtrToStringAnsi(Function<PointerFunction>(name)()) ?? string.Empty;
        }

        public uint FindFreeFemtet() { return Function<ProcIDFunction>()(); }
        public bool SetCurrentFemtet(uint procID) { return Function<ProcIDAction>()(procID); }
        public IntPtr GetCurrentHWnd() { return Function<PointerFunction>()(); }
        public bool SetFemtetFree(uint procID) { return Function<ProcIDAction>()(procID); }
        public string GetProjectFilePath() { return StringFunction(); }
        public string GetProjectPath() { return StringFunction(); }
        public bool OpenNewProject() { return Function<BoolFunction>()(); }
        public bool LoadProject(string prjPath) { return Function<PathAction>()(prjPath); }
        public string GetLastErrorMsg() { return StringFunction(); }
        public bool Internal_InitDefaultAnalysisSettings() { return Function<BoolFunction>()(); }
        public bool Internal_CreateNewModel(bool isAdd) { return Function<BoolAction>()(isAdd); }
        public bool Internal_ImportSolidWorksBody(string xtPath) { return Function<PathAction>()(xtPath); }
        public string Internal_GetLastXTPath() { return StringFunction(); }
        public bool ActivateGaudiWindow() { return Function<BoolFunction>()(); }
        public bool RedrawCurrentWindow() { return Function<BoolFunction>()(); }
    }
}
