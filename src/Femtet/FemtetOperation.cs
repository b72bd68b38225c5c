/*
 * Locates, launches, binds and drives an external Femtet process through a ParametricIFClient
 * wrapper, and manages the project and geometry file paths used to import a model into it. The
 * install directory comes from a registry value under HKEY_CLASSES_ROOT; the constructor derives
 * the wrapper library path from it, and most operations first load the wrapper lazily through
 * EnsureParametricClientLoaded. The bound process id in FemtetProcID is the shared state: most
 * calls check that it is still alive, rebind the wrapper to it, or clear it through ResetBinding.
 * A typical sequence is AutoExecuteFemtet to find or start a process, then SpecifyFemtetProject to
 * choose a new or existing project, then Load to import; ReleaseFemtet or Dispose frees the
 * binding.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace ScFemtetAddIn
{
    /// <summary>
    /// Femtet Project File管理クラス
    /// </summary>
    public class FemtetOperation : IDisposable
    {
        /// <summary>
        /// File name appended to the registry-derived install directory by GetParametricIFDllPath.
        /// </summary>
        public const string PARAM_IF_DLL_NAME = "ParametricIF.dll";
        /// <summary>
        /// Show command passed to ShowWindowAsync so that a minimized window is restored before it
        /// is brought forward.
        /// </summary>
        private const int SW_RESTORE = 9;

        //--------------------------------------------

        public string ErrMsg { set; get; }
        /// <summary>
        /// Step label that Load updates before each stage, so after a failure it names the stage
        /// that was running.
        /// </summary>
        public string ProcessMsg { set; get; }
        /// <summary>
        /// Id of the bound process, where 0 means unbound. It is stored as int but cast to and from
        /// the uint ids the wrapper uses.
        /// </summary>
        public int FemtetProcID { set; get; }

        public string FemtetProjPathWithoutFileName { set; get; }
        public string FemtetProjFileName { set; get; }
        /// <summary>
        /// True while the next Load should start a new project. InitializePath sets it,
        /// SpecifyFemtetProject chooses it, and a successful Load clears it.
        /// </summary>
        public bool IsCreateNewFemtetProj { set; get; }
        public bool IsCancelButton { set; get; }

        /// <summary>
        /// Wrapper around the loaded library. It is null until EnsureParametricClientLoaded
        /// succeeds, and null again after Dispose.
        /// </summary>
        private ParametricIFClient myFem;
        private bool _disposed = false;

        /// <summary>
        /// Minimum major and minor file versions accepted by CheckFemtetVersion. They are static,
        /// so every caller shares them.
        /// </summary>
        public static int REQUIRED_FEMTET_VERSION = 2014;
        public static int REQUIRED_FEMTET_MINOR_VERSION = 0;

        public const string FEMTETMACRO_CLSID = "{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}";
        /// <summary>
        /// Static and shared across instances. Every constructor overwrites it with the
        /// registry-derived path, or with the bare file name when that lookup fails.
        /// </summary>
        public static string PARAM_IF_DLL_PATH = "";


        public const string FEMTETMACRO_REG_KEY = "TypeLib\\{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}";
        /// <summary>
        /// Registry key whose default value is the full path of a file in the install directory.
        /// The directory, the executable path, the library path and the version check are all
        /// derived from it.
        /// </summary>
        public const string FEMTETMACRO_WIN64_PATH_KEY = "TypeLib\\{7D1A10D9-22CE-4EDE-80FB-26A1E307D9FA}\\1.0\\0\\win64";
        public const string FEMTET_EXE_NAME = "Femtet.exe";
        public const string FEMTET_PROJECT_EXTENSION = ".femprj";
        public const string FEMTET_PROCESS_NAME = "Femtet";
        public const string XT_FILE_EXTENSION = ".x_t";
        public const string FEMTET_MRUPROJECT_KEY = "Software\\Lorsara Software\\Femtet2014\\Femtet\\MruProject";



        /// <summary>
        /// Win32 calls used only by ForegroundWindow.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        extern static bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        extern static bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        extern static bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// A zero handle is the only value treated as "no window"; any nonzero handle counts as
        /// valid without further checks.
        /// </summary>
        private static bool IsValidHwnd(IntPtr hwnd)
        {
            return hwnd != IntPtr.Zero;
        }

        private static long GetHwndNumeric(IntPtr hwnd)
        {
            return hwnd.ToInt64();
        }

        /// <summary>
        /// Checks that the id still belongs to a running process with the expected name, so an id
        /// reused by an unrelated program after the bound process exits is rejected. GetProcessById
        /// throws when no such process exists, and every exception, including access failures, is
        /// turned into false.
        /// </summary>
        private bool IsFemtetProcessAlive(int pid)
        {
            if (pid <= 0)
            {
                return false;
            }

            try
            {
                Process p = Process.GetProcessById(pid);
                if (p.HasExited)
                {
                    return false;
                }

                return string.Equals(p.ProcessName, FEMTET_PROCESS_NAME, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears only the stored id; the wrapper stays set to whatever process it was last given.
        /// </summary>
        private void ResetBinding()
        {
            FemtetProcID = 0;
        }

        /// <summary>
        /// Polls until the wrapper reports a free process and accepts it as current, then stores
        /// that id. With a positive intervalMs the loop runs timeoutMs / intervalMs + 1 times. For
        /// 15000 and 200 that is 76 attempts, with a 200 ms sleep after each failure, so about 15 s
        /// plus the time of the calls. intervalMs must be positive, because with zero t never
        /// advances.
        /// </summary>
        private bool WaitForMacroReady(int timeoutMs, int intervalMs)
        {
            for (int t = 0; t <= timeoutMs; t += intervalMs)
            {
                try
                {
                    // Drops a binding to a process that has exited before searching for a new one.
                    if (FemtetProcID > 0 && !IsFemtetProcessAlive(FemtetProcID))
                    {
                        ResetBinding();
                    }

                    uint procID = 0;
                    try
                    {
                        // A throw from the search is treated the same as finding nothing, so the
                        // loop keeps retrying.
                        procID = myFem.FindFreeFemtet();
                    }
                    catch
                    {
                        procID = 0;
                    }

                    // Binds only when the search returned a nonzero id and the wrapper accepted it
                    // as current.
                    if (0u != procID && myFem.SetCurrentFemtet(procID))
                    {
                        FemtetProcID = (int)procID;
                        return true;
                    }
                }
                catch
                {
                    // ignore and retry
                }

                System.Threading.Thread.Sleep(intervalMs);
            }

            return false;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FemtetOperation()
        {
            // Resets state, then derives the static library path from the registry. A failed
            // lookup leaves the reason in ErrMsg and sets the path to the file name alone.
            myFem = null;
            ErrMsg = string.Empty;
            FemtetProcID = 0;

            InitializePath();

            PARAM_IF_DLL_PATH = GetParametricIFDllPath();
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization. It frees
        /// the bound process but only drops myFem without disposing it.
        /// </summary>
        ~FemtetOperation()
        {
            try
            {
                ReleaseFemtet();
            }
            catch
            {
                // デストラクタでは絶対に例外を飛ばさない
            }

            myFem = null;
        }

        /// <summary>
        /// Releases the binding and the wrapper, then suppresses the finalizer so the release is
        /// not attempted a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guarded by _disposed, so repeated calls do nothing. After it runs, every method that
        /// calls ThrowIfDisposed throws ObjectDisposedException. ReleaseFemtet must run before
        /// myFem is disposed, because it needs the wrapper to free the process.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // Release errors are swallowed so that the wrapper below is still disposed.
                try { ReleaseFemtet(); } catch { }

                // myFem を解放
                if (myFem != null)
                {
                    try { myFem.Dispose(); } catch { }
                    myFem = null;
                }
            }

            _disposed = true;
        }

        /// <summary>
        /// Called first by the instance operations. ReleaseFemtet has no such guard and instead
        /// relies on myFem being null after Dispose.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(FemtetOperation));
        }

        /// <summary>
        /// FemtetMacroModuleがレジスタ登録されているか
        /// </summary>
        public static bool IsEnableFemtetMacro(ref string errMsg)
        {
            // Reports only whether a value was read. A key that exists but has no default value
            // also yields null, and so false.
            return GetClassesRootRegistry(FEMTETMACRO_WIN64_PATH_KEY, string.Empty, ref errMsg) != null;
        }

        /// <summary>
        /// クラスルートにあるレジストリキーの内容を取得する
        /// </summary>
        /// <param name="regKey">レジストリキーの文字列</param>
        /// <param name="regSubKey">サブキーの文字列</param>
        /// <param name="errMsg">返答がnullのときにエラーメッセージをかえす</param>
        public static object GetClassesRootRegistry(string regKey, string regSubKey, ref string errMsg)
        {
            // Opens the key under HKEY_CLASSES_ROOT read-only and reads the value named regSubKey;
            // an empty name selects the key's default value. Returns null on a missing key, a
            // missing value or any exception. errMsg is set for a missing key and for exceptions,
            // but stays empty when only the value is absent.
            errMsg = string.Empty;

            try
            {
                RegistryKey macroKey = Registry.ClassesRoot.OpenSubKey(regKey);
                if (macroKey == null)
                {
                    errMsg = "Registry key not found.";
                    return null; // FemtetMacroが見つからない
                }

                object ret = macroKey.GetValue(regSubKey);
                macroKey.Close();

                return ret;
            }
            catch (ArgumentNullException e)
            {
                errMsg = e.ToString();
                return null;
            }
            catch (ObjectDisposedException e)
            {
                errMsg = e.ToString();
                return null;
            }
            catch (System.Security.SecurityException e)
            {
                errMsg = e.ToString();
                return null;
            }
            catch (Exception e)
            {
                errMsg = e.ToString();
                return null;
            }
        }

        /// <summary>
        /// ローカルマシンにあるレジストリキーの値の名前と内容を取得する
        /// </summary>
        /// <param name="regKey">レジストリキーの文字列</param>
        /// <param name="errMsg">返答がnullのときにエラーメッセージをかえす</param>
        /// <param name="values">各値の内容</param>
        public static string[] GetLocalMachineValNames(string regKey, ref string errMsg, out object[] values)
        {
            // Reads every value of a key under HKEY_LOCAL_MACHINE. The returned names and the
            // values array are parallel, so values[i] belongs to names[i]. On a missing key or an
            // exception it returns null with errMsg set; values is the empty array unless the
            // exception came while individual values were being read.
            errMsg = string.Empty;
            values = new object[] { };

            try
            {
                RegistryKey femtetKey = Registry.LocalMachine.OpenSubKey(regKey);
                if (femtetKey == null)
                {
                    errMsg = "Registry key not found.";
                    return null;
                }

                string[] ret = femtetKey.GetValueNames();

                values = new object[ret.Length];

                int i = 0;
                foreach (string v in ret)
                {
                    values[i] = femtetKey.GetValue(v);
                    i++;
                }

                femtetKey.Close();

                return ret;
            }
            catch (ArgumentNullException e)
            {
                errMsg = e.ToString();
                return null;
            }
            catch (ObjectDisposedException e)
            {
                errMsg = e.ToString();
                return null;
            }
            catch (System.Security.SecurityException e)
            {
                errMsg = e.ToString();
                return null;
            }
            catch (Exception e)
            {
                errMsg = e.ToString();
                return null;
            }
        }

        /// <summary>
        /// Factory equivalent to the constructor, registry lookup included.
        /// </summary>
        public static FemtetOperation CreateInstance()
        {
            return new FemtetOperation();
        }
        /// <summary>
        /// プロジェクトパス変数の初期化
        /// </summary>
        public void InitializePath()
        {
            // Clears both path parts and marks the next Load as creating a new project. The
            // constructor calls it, so a fresh instance starts in new-project mode.
            ThrowIfDisposed();
            FemtetProjPathWithoutFileName = string.Empty;
            FemtetProjFileName = string.Empty;
            IsCreateNewFemtetProj = true;
        }

        /// <summary>
        /// Creates the wrapper on first use and loads the library from dllPath. On failure it sets
        /// myFem back to null, so a later call retries the load instead of keeping an unloaded
        /// wrapper. Once loading has succeeded, later calls ignore dllPath.
        /// </summary>
        private bool EnsureParametricClientLoaded(string dllPath)
        {
            ThrowIfDisposed();
            if (myFem == null)
            {
                myFem = new ParametricIFClient();
                if (!myFem.Load(dllPath))
                {
                    ErrMsg = "ParametricIF.dllのロードに失敗しました";
                    myFem = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lets corrupted-state exceptions, such as access violations raised in native code, reach
        /// this method's handler on .NET Framework; the handler rethrows them to the caller.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public bool Load(string prjPath, string xtPath, bool isRefresh)
        {
            // Imports the geometry file at xtPath into the bound process. In new-project mode it
            // opens a blank project if none is open and applies default analysis settings.
            // Otherwise it loads prjPath if no project is open and starts a new model in it. Each
            // stage sets ProcessMsg first, and any failure returns false with ErrMsg set.
            ThrowIfDisposed();
            ErrMsg = string.Empty;
            ProcessMsg = string.Empty;
            try
            {
                ProcessMsg = "New Femtet Instance";
                if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
                {
                    return false;
                }

                ProcessMsg = "Get Femtet hWnd";
                // Rebinds the wrapper to the stored process when that process is alive, or clears
                // the id when it has exited. The check below then fails for an unbound instance,
                // so a process must already have been bound, for example by AutoExecuteFemtet.
                if (FemtetProcID != 0)
                {
                    if (!IsFemtetProcessAlive(FemtetProcID))
                    {
                        ResetBinding();
                    }
                    else
                    {
                        myFem.SetCurrentFemtet((uint)FemtetProcID);
                    }
                }
                if (!IsValidHwnd(myFem.GetCurrentHWnd()) || FemtetProcID == 0 || !IsFemtetProcessAlive(FemtetProcID))
                {
                    ErrMsg = "Load:Femtetのハンドル(hWnd)が取得できません";
                    return false;
                }

                // An empty project path from the wrapper means no project is open, so only then is
                // one opened or loaded; a project that is already open is reused.
                if (IsCreateNewFemtetProj)
                {
                    // Create New Femtet Project
                    if (myFem.GetProjectFilePath() == string.Empty)
                    {
                        ProcessMsg = "Open New Project (Auto)";
                        if (!myFem.OpenNewProject())
                        {
                            ErrMsg = "新規プロジェクト作成に失敗しました: " + myFem.GetLastErrorMsg();
                            return false;
                        }
                    }

                    ProcessMsg = "Default Analysis Settings";
                    if (!myFem.Internal_InitDefaultAnalysisSettings())
                    {
                        ErrMsg = "解析条件の設定に失敗しました: " + myFem.GetLastErrorMsg();
                        return false;
                    }
                }
                else
                {
                    // Import From Solidworks
                    if (myFem.GetProjectFilePath() == string.Empty)
                    {
                        ProcessMsg = "Load Femtet Project";
                        if (!myFem.LoadProject(prjPath))
                        {
                            ErrMsg = myFem.GetLastErrorMsg();
                            return false;
                        }
                    }

                    ProcessMsg = "New Model";
                    if (!myFem.Internal_CreateNewModel(false))
                    {
                        ErrMsg = myFem.GetLastErrorMsg();
                        return false;
                    }
                }
                ProcessMsg = "Import SolidWorks Model";
                // Checked after the project and model steps, so a missing file still leaves those
                // earlier changes in the process.
                if (string.IsNullOrWhiteSpace(xtPath) || !System.IO.File.Exists(xtPath))
                {
                    ErrMsg = "インポート対象のXTファイルが存在しません: " + xtPath;
                    return false;
                }

                if (!myFem.Internal_ImportSolidWorksBody(xtPath))
                {
                    ErrMsg = "SpaceClaim/Discoveryモデルインポート失敗: " + myFem.GetLastErrorMsg();
                    return false;
                }

            }
            catch (Exception)
            {
                throw;
            }


            // Reached only on success. It records prjPath and switches to existing-project mode,
            // so the next Load takes the else branch and starts a new model in the open project
            // instead of creating another project.
            if (IsCreateNewFemtetProj)
            {
                FemtetProjFileName = prjPath;
                IsCreateNewFemtetProj = false;
            }
            return true;

        }


        /// <summary>
        /// Femtetを取得、見つからなければ起動する
        /// </summary>
        public bool AutoExecuteFemtet()
        {
            // Binds a usable process in this order of preference: the already bound process if it
            // is alive and its window is valid; then a free process found by the wrapper; and
            // finally a newly launched process, waited on for about 15 s. Every true result leaves
            // FemtetProcID nonzero.
            ThrowIfDisposed();
            ErrMsg = string.Empty;

            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return false;
            }

            // 生きているプロセスが確保しているFemtetを掴む
            if (FemtetProcID != 0)
            {
                if (IsFemtetProcessAlive(FemtetProcID))
                {
                    if (myFem.SetCurrentFemtet((uint)FemtetProcID) && IsValidHwnd(myFem.GetCurrentHWnd()))
                    {
                        return true;
                    }
                }
                else
                {
                    // A dead id is cleared so that the search below does not rebind it.
                    ResetBinding();
                }
            }

            // 既に掴んでいるFemtetが有効ならそのまま返す
            if (FemtetProcID != 0 && IsFemtetProcessAlive(FemtetProcID) && IsValidHwnd(myFem.GetCurrentHWnd()))
            {
                return true;
            }

            // FindFreeFemtet で取得できる場合はそれを採用
            uint newProcID = 0;
            try
            {
                // The failure is recorded in ErrMsg but not returned. The launch below still runs,
                // and ExecuteFemtet clears ErrMsg when it starts.
                newProcID = myFem.FindFreeFemtet();
            }
            catch (Exception e)
            {
                ErrMsg = "FindFreeFemtet失敗: " + e.Message;
                newProcID = 0;
            }
            if (0u != newProcID && myFem.SetCurrentFemtet(newProcID))
            {
                // The id is stored even when the window check below fails; ExecuteFemtet then
                // resets it to 0 before launching.
                FemtetProcID = (int)newProcID;
                if (IsValidHwnd(myFem.GetCurrentHWnd()))
                {
                    return true;
                }
            }

            // 見つからなければ起動して待つ
            if (!ExecuteFemtet())
            {
                return false;
            }
            if (FemtetProcID == 0)
            {
                return false;
            }

            // The launched id is not used directly. WaitForMacroReady binds whatever free process
            // the wrapper reports, which may differ from the one just started.
            if (!WaitForMacroReady(15000, 200))
            {
                ErrMsg = "AutoExecute:Femtetのハンドル(hWnd)が取得できません";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Femtetの実行ファイルが存在するディレクトリパスを取得する
        /// </summary>
        /// <returns>Femtetの実行ファイルが存在するディレクトリパス。取得できなかった場合はstring.Empty。 </returns>
        private string GetFemtetDirPath()
        {
            // Reads the registered file path and returns its directory with a trailing separator.
            // It returns an empty string, with ErrMsg set, when the value is missing or the file
            // does not exist. For a value of C:\A\B\lib.dll the split gives four parts, and the
            // first three are joined back as C:\A\B\.
            ErrMsg = string.Empty;

            string errMsg = string.Empty;
            object ret = GetClassesRootRegistry(FEMTETMACRO_WIN64_PATH_KEY, string.Empty, ref errMsg);
            if (ret == null)
            {
                ErrMsg = errMsg;
                return string.Empty;
            }

            string s = ret.ToString();

            // 手動入力を避けて、レジストリにしたがって決める
            if (s == null || s.Trim().Length == 0 || !File.Exists(s))
            {
                ErrMsg = "Femtet Macro is not found.";
                return string.Empty;
            }
            StringBuilder b = new StringBuilder();
            string[] strs = s.Split(Path.DirectorySeparatorChar);
            if (strs.Length < 1)
            {
                ErrMsg = "Femtet Macro path is wrong.";
                return string.Empty;
            }
            int count = strs.Length - 1;
            for (int i = 0; i < count; i++)
            {
                b.Append(strs[i]);
                b.Append(Path.DirectorySeparatorChar);
            }
            return b.ToString();
        }

        /// <summary>
        /// Femtetの場所を取得する
        /// </summary>
        /// <returns>Femtetの場所。取得できなかった場合はstring.Empty。 </returns>
        protected string GetFemtetPath()
        {
            // レジストリにしたがって実行ファイルを決める
            StringBuilder b = new StringBuilder();
            // The directory from GetFemtetDirPath already ends with a separator, so the executable
            // name is appended directly.
            b.Append(GetFemtetDirPath());
            b.Append(FEMTET_EXE_NAME);
            return b.ToString();
        }

        /// <summary>
        /// Femtetを起動する
        /// </summary>
        protected bool ExecuteFemtet()
        {
            // Launches the executable located through the registry. On success ExecuteProcess
            // stores the new process id in FemtetProcID.
            ThrowIfDisposed();
            ErrMsg = string.Empty;

            // Femtet.exe の場所を取得
            string path = GetFemtetPath();
            if (path == string.Empty)
            {
                ErrMsg = "Femtet.exe can not execute";
                return false;
            }

            // Femtet起動
            if (!ExecuteProcess(path))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// [ジェネリックな使い方を期待されている]
        /// 兎にも角にも、プロセスを開始する
        /// </summary>
        /// <param name="commandPath">プロセスのパス</param>
        /// <param name="args">コマンドライン引数</param>
        protected bool ExecuteProcess(string commandPath, string args = "")
        {
            // Clears FemtetProcID first, so any failure leaves the instance unbound. It then
            // starts the process directly, without the shell, and blocks until the process is idle
            // for input. Every exception becomes false, with its text in ErrMsg.
            ThrowIfDisposed();

            ErrMsg = string.Empty;
            FemtetProcID = 0;
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
            info.FileName = commandPath;
            info.Arguments = args;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Normal;
            info.UseShellExecute = false;

            System.Diagnostics.Process ps = null;
            try
            {
                ps = System.Diagnostics.Process.Start(info);
                // Throws InvalidOperationException for a process that has no graphical interface;
                // that exception is caught below.
                ps.WaitForInputIdle(); // Femtet.exeの起動完了を待つ
                FemtetProcID = ps.Id;
                return true;
            }
            catch (ObjectDisposedException e)
            {
                ErrMsg = e.ToString();
                return false;
            }
            catch (InvalidOperationException e)
            {
                ErrMsg = e.ToString();
                return false;
            }
            catch (System.ArgumentException e)
            {
                ErrMsg = e.ToString();
                return false;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                ErrMsg = e.ToString();
                return false;
            }
            catch (Exception e)
            {
                ErrMsg = e.ToString();
                return false;
            }
            finally
            {
                // Disposes only the Process object. The started program keeps running, and its Id
                // was read before disposal.
                if (ps != null)
                {
                    ps.Close();
                    ps.Dispose();
                }
            }
        }

        /// <summary>
        /// 掴んでいるFemtetを解放する
        /// </summary>
        public void ReleaseFemtet()
        {
            // Dispose 後は myFem が null なので避難
            if (myFem == null) return;
            // Returns silently when there is no wrapper or no bound id, so it can be called
            // repeatedly, including from Dispose and the finalizer. Otherwise it asks the wrapper
            // to free the process and clears the id afterwards, whether or not that call threw.
            if (FemtetProcID <= 0)// FemtetProcID == 0 → invalid
            {
                return;
            }
            try
            {
                myFem.SetFemtetFree((uint)FemtetProcID);
            }
            catch
            {
                // 解放できない時は次回呼び出し時に再試行する
            }
            finally
            {
                ResetBinding();
            }
        }

        /// <summary>
        /// open / create new Femtet project to binding
        /// </summary>
        /// <returns></returns>
        public bool SpecifyFemtetProject()
        {
            // Decides whether the next Load creates a new project or overwrites the existing one.
            // With no recorded file name it opens a new project. Otherwise it asks the user: Yes
            // keeps the existing project, No opens a new one, and Cancel or closing the dialog
            // returns false. Any exception is shown in a message box and returns false.
            ThrowIfDisposed();
            ErrMsg = string.Empty;

            try
            {
                IntPtr currentHwnd = myFem != null ? myFem.GetCurrentHWnd() : IntPtr.Zero;
                // When no window is available or the bound process has exited, it waits about 8 s
                // for a free process. The result is ignored, so a failed wait only shows up in a
                // later handle check such as the one in SetNewProjectPath.
                if (!IsValidHwnd(currentHwnd) || (FemtetProcID > 0 && !IsFemtetProcessAlive(FemtetProcID)))
                {
                    if (FemtetProcID > 0 && !IsFemtetProcessAlive(FemtetProcID))
                    {
                        ResetBinding();
                    }
                    WaitForMacroReady(8000, 200);
                }

                // 別のプロジェクトの[Femtetプロジェクトパス]と[インポートするSldworksModelのファイル名]の取得
                if (FemtetProjFileName == string.Empty)
                {
                    if (!SetNewProjectPath()) return false;
                    IsCreateNewFemtetProj = true;
                }
                else
                {
                    string femtetPrjPath;
                    string xtPath;
                    GetFemtetProjectAndXTPath(out femtetPrjPath, out xtPath);
                    if (femtetPrjPath != string.Empty)
                    {
                        // The dialog shows the project path computed above and warns that
                        // overwriting discards its model and history.
                        switch (MessageBox.Show(GetMessageStringOfDeleteFemtetHistory(femtetPrjPath), "Femtet project", MessageBoxButtons.YesNoCancel))
                        {
                            case DialogResult.Yes: // 既存のFemtetプロジェクトを上書き
                                IsCreateNewFemtetProj = false;
                                break;
                            case DialogResult.No: // 新規Femtetプロジェクトで開始
                                if (!SetNewProjectPath()) return false;
                                IsCreateNewFemtetProj = true;
                                break;
                            default: // それ以外
                                return false; // 中止
                        }
                    }
                    else
                    {
                        if (!SetNewProjectPath()) return false;
                        IsCreateNewFemtetProj = true;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Femet project file");
                return false;
            }
        }

        /// <summary>
        /// femtet file path and x_t path
        /// </summary>
        /// <param name="outProjectPath"></param>
        /// <param name="outXTPath"></param>
        public void GetFemtetProjectAndXTPath(out string outProjectPath, out string outXTPath)
        {
            // Builds the project path and the matching geometry path as strings, without touching
            // the disk. In new-project mode the directory and file name are joined: directory
            // D:\work with name model gives D:\work\model.femprj and D:\work\model.x_t, and name
            // model.femprj gives the same pair. Otherwise FemtetProjFileName is treated as a full
            // path, so D:\work\a.femprj yields itself and D:\work\a.x_t. The extension test is
            // case-sensitive.
            ThrowIfDisposed();
            StringBuilder _femtetProjFilePath = new StringBuilder();
            StringBuilder _femXTFilePath = new StringBuilder();
            if (IsCreateNewFemtetProj == true)
            {
                _femtetProjFilePath.Append(FemtetProjPathWithoutFileName);
                if (!FemtetProjPathWithoutFileName.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    _femtetProjFilePath.Append(Path.DirectorySeparatorChar);
                }
                // Copied before the file name is appended, so the geometry path shares the
                // directory but gets its own name.
                _femXTFilePath.Append(_femtetProjFilePath);
                _femtetProjFilePath.Append(FemtetProjFileName);
                if (!FemtetProjFileName.EndsWith(FEMTET_PROJECT_EXTENSION))
                {
                    _femtetProjFilePath.Append(FEMTET_PROJECT_EXTENSION);
                    _femXTFilePath.Append(FemtetProjFileName);
                }
                else
                {
                    _femXTFilePath.Append(Path.GetFileNameWithoutExtension(FemtetProjFileName));
                }
                _femXTFilePath.Append(XT_FILE_EXTENSION);
            }
            else
            {
                _femtetProjFilePath.Append(FemtetProjFileName);
                string s = Path.GetDirectoryName(FemtetProjFileName);
                _femXTFilePath.Append(s);

                if (!s.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    _femXTFilePath.Append(Path.DirectorySeparatorChar);
                }
                if (!FemtetProjFileName.EndsWith(FEMTET_PROJECT_EXTENSION))
                {
                    _femtetProjFilePath.Append(FEMTET_PROJECT_EXTENSION);
                }
                _femXTFilePath.Append(Path.GetFileNameWithoutExtension(FemtetProjFileName));
                _femXTFilePath.Append(XT_FILE_EXTENSION);
            }

            outProjectPath = _femtetProjFilePath.ToString();
            outXTPath = _femXTFilePath.ToString();
        }

        /// <summary>
        /// Femtet画面を前面に持ってくる
        /// </summary>
        public void SetForegroundFemtetWindow()
        {
            // Brings the bound process's window forward, then asks the wrapper to activate and
            // redraw it. A dead bound process clears the binding and returns without touching any
            // window. With no binding, the wrapper's current process is used as it is.
            ThrowIfDisposed();

            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return;
            }

            if (FemtetProcID > 0)
            {
                if (IsFemtetProcessAlive(FemtetProcID))
                {
                    myFem.SetCurrentFemtet((uint)FemtetProcID);
                }
                else
                {
                    ResetBinding();
                    return;
                }
            }

            IntPtr hwnd = myFem.GetCurrentHWnd();
            if (IsValidHwnd(hwnd))
            {
                ForegroundWindow(hwnd);
            }

            if (myFem != null)
            {
                myFem.ActivateGaudiWindow(); // FEMTET画面をタスクバートップに持ってくる
                myFem.RedrawCurrentWindow(); // FEMTET画面を最新の状態に再描画
            }
        }



        /// <summary>
        /// Restores a minimized window before focusing it, so the window is shown rather than left
        /// minimized.
        /// </summary>
        public static void ForegroundWindow(IntPtr hWnd)
        {
            if (IsIconic(hWnd))
                ShowWindowAsync(hWnd, SW_RESTORE);// 表示
            SetForegroundWindow(hWnd);
        }


        /// <summary>
        /// Femtetバージョン取得
        /// </summary>
        /// <returns></returns>
        public static bool CheckFemtetVersion(ref string errMsg)
        {
            // Compares the registered file's version with the required minimum. With 2014.0
            // required, 2015.x and 2014.3 pass and 2013.9 fails. A missing key or file also fails,
            // and any failure replaces errMsg with a message naming the required version.
            int version = REQUIRED_FEMTET_VERSION;
            int minorVersion = REQUIRED_FEMTET_MINOR_VERSION;
            errMsg = string.Empty;

            bool ret = false;
            object obj = GetClassesRootRegistry(FEMTETMACRO_WIN64_PATH_KEY, string.Empty, ref errMsg);
            if (obj != null)
            {
                if (File.Exists(obj.ToString()))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(obj.ToString());
                    if (version < info.FileMajorPart)
                    {
                        ret = true;
                    }
                    else if (version == info.FileMajorPart && minorVersion <= info.FileMinorPart)
                    {
                        ret = true;
                    }
                }
            }


            if (!ret)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("このアドインは、Femtet Ver.");
                sb.Append(REQUIRED_FEMTET_VERSION);
                sb.Append(".");
                sb.Append(REQUIRED_FEMTET_MINOR_VERSION);
                sb.Append("以上が必要です。");
                errMsg = sb.ToString();
            }

            return ret;
        }

        /// <summary>
        /// Femtet起動状態を取得
        /// </summary>
        /// <returns> TRUE : Femtet起動 </returns>
        public bool IsActiveFemtet()
        {
            // Reports whether a usable window exists after rebinding the stored process. A dead
            // stored process clears the binding and returns false. With no stored id, it reports
            // on the wrapper's current window as it is.
            ThrowIfDisposed();

            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return false;
            }

            if (FemtetProcID > 0)
            {
                if (IsFemtetProcessAlive(FemtetProcID))
                {
                    myFem.SetCurrentFemtet((uint)FemtetProcID);
                }
                else
                {
                    ResetBinding();
                    return false;
                }
            }

            return IsValidHwnd(myFem.GetCurrentHWnd());
        }

        /// <summary>
        /// ファイルパスの取得
        /// </summary>
        /// <param name="outProjectPath"></param>
        /// <param name="outXTPath"></param>
        /// <returns></returns>
        public bool GetLastXTPathOfFemtetHistory(ref string outProjectPath, ref string outXTPath)
        {
            // Fills in the open project's path and the last geometry path recorded by the wrapper.
            // Returns false with both outputs empty when no window or no project is found. When
            // only the geometry path is empty, it returns false but leaves outProjectPath filled.
            // It does not load the wrapper first, so an earlier call must have done so.
            ThrowIfDisposed();
            ErrMsg = string.Empty;

            outProjectPath = string.Empty;
            outXTPath = string.Empty;

            if (!IsValidHwnd(myFem.GetCurrentHWnd())) // Femtetが見つからない場合
            {
                return false;
            }
            if (myFem.GetProjectFilePath() == string.Empty)
            {
                return false;
            }
            else
            {
                outProjectPath = myFem.GetProjectFilePath();
                outXTPath = myFem.Internal_GetLastXTPath();

                if (outXTPath == string.Empty)
                {
                    return false;

                }
            }
            return true;
        }



        /// <summary>
        /// Returns fixed confirmation text warning that a model update changes body and topology
        /// IDs, so materials and boundary conditions must be set again.
        /// </summary>
        public static string GetMessageStringOfUpdateFemtetModelData(string projectPath)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Femtetのモデルデータ更新処理時に、ボディIDやトポロジIDが変更され\n");
            sb.Append("材料や境界条件などの位置情報が不定になりました。\n\n");
            sb.Append("モデルデータを上書きした後、手動でFemtetの材料や境界条件の再設定を実施してください。\n\n");
            sb.Append("Femtetのモデルデータを上書きしますか(y/n)\n\n");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the Yes/No/Cancel prompt used by SpecifyFemtetProject, with the project path
        /// embedded in brackets.
        /// </summary>
        public static string GetMessageStringOfDeleteFemtetHistory(string projectPath)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Femtetプロジェクト\n[");
            sb.Append(projectPath);
            sb.Append("]\nを上書きしますか(y/n)\n\n");
            sb.Append("[注意]:上書きを行うと、\nFemtetのモデル形状および、履歴が破棄されます");
            return sb.ToString();
        }

        /// <summary>
        /// 新規プロジェクトを開き、そのパスを設定する
        /// </summary>
        /// <returns></returns>
        private bool SetNewProjectPath()
        {
            // Opens a blank project in the current process and records its file name and
            // directory; GetFemtetProjectAndXTPath later joins these in new-project mode. It needs
            // a valid window, and failures return false with ErrMsg set.
            ThrowIfDisposed();

            if (!EnsureParametricClientLoaded(PARAM_IF_DLL_PATH))
            {
                return false;
            }

            if (!IsValidHwnd(myFem.GetCurrentHWnd()))
            {
                ErrMsg = "SetNewProjectPath:Femtetのハンドル(hWnd)が取得できません";
                return false;
            }

            if (!myFem.OpenNewProject())
            {
                ErrMsg = myFem.GetLastErrorMsg();
                return false;
            }

            FemtetProjFileName = Path.GetFileName(myFem.GetProjectFilePath());
            FemtetProjPathWithoutFileName = myFem.GetProjectPath();
            return true;
        }

        /// <summary>
        /// Called by the constructor. When the registry lookup fails, GetFemtetDirPath sets ErrMsg
        /// and the result is the library file name alone.
        /// </summary>
        private string GetParametricIFDllPath()
        {
            StringBuilder b = new StringBuilder();
            b.Append(GetFemtetDirPath());
            b.Append(PARAM_IF_DLL_NAME);
            return b.ToString();
        }
    }
}
