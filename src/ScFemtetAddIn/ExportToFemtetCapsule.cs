/*
 * Implements the two ribbon commands that send the active SpaceClaim design to Femtet. Each run
 * checks that a document is open and that Femtet macros and version are acceptable, then lazily
 * creates one static FemtetOperation shared by both command instances and starts or connects to
 * Femtet. It then resolves a project path and a Parasolid output path, exports the main part
 * inside a write block, and has Femtet load the file. The refresh command reuses the last exported
 * path from Femtet history when one exists, while the plain command always asks for a project.
 * Failures are reported by message box, and most of them reset the operation's paths with
 * InitializePath before returning.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using SpaceClaim.Api.V261;

namespace ScFemtetAddIn
{
    /// <summary>
    /// One instance exists per ribbon button; both share the static myFO, while errMsg belongs to
    /// each instance and carries export failures from ExportParasolidData back to ExportModels.
    /// </summary>
    class ExportToFemtetCapsule : SpaceClaim.Api.V261.Extensibility.CommandCapsule
    {
        /// <summary>
        /// Shared connection object, created on first use in ExportModels and kept across runs;
        /// FemtetAddIn disposes it at shutdown by reading this field by name through reflection, so
        /// renaming it makes that cleanup find nothing.
        /// </summary>
        static FemtetOperation myFO = null;
        /// <summary>
        /// Guards the creation of myFO and the calls that talk to Femtet (AutoExecuteFemtet and
        /// Load), including Load when it runs on a pool thread.
        /// </summary>
        private static readonly object _foLock = new object();

        public const string CommandName = "FemtetAddIn.ExportToFemtet";
        /// <summary>
        /// ExportModels compares command.Name with this to take the refresh path; the add-in
        /// registers the second capsule under exactly this string.
        /// </summary>
        public const string CommandNameRefresh = "FemtetAddIn.ExportToFemtetRefresh";

        string errMsg = string.Empty;

        // メソッド
        //-----------------------------------------------
        public ExportToFemtetCapsule(string name, string text, Image image, string hint)
            : base(name, text, image, hint)
        { }
        /// <summary>
        /// 初期化時にコマンドのショートカットを指定します。
        /// ※注意：ショートカットは、他のアドインや SpaceClaim 自身のショートカットと重複してはいけません。
        /// 重複した場合、SpaceClaim がクラッシュする場合があります。
        /// 例外がスローされてもコマンドのロードが阻止されることに留意してください。
        /// </summary>
        /// <param name="command"></param>
        protected override void OnInitialize(Command command)
        {
            // Ctrl+Shift+F is assigned only when GetCommand finds no command already bound to that
            // combination, so an existing binding is left alone.
            if (SpaceClaim.Api.V261.Command.GetCommand(Keys.F | Keys.Shift | Keys.Control) == null)
                command.Shortcuts = new Keys[] { Keys.F | Keys.Shift | Keys.Control };
            Api.KeepAlive(command, true);
            // The command body is not run inside a write block; ExportModels opens one with
            // WriteBlock.ExecuteTask only around the Parasolid export.
            command.IsWriteBlock = false;
        }
        /// <summary>
        /// UI が更新されるタイミングで呼び出され、メニュー項目の Enabled プロパティを設定することができます。
        /// 本メソッドにて、SpaceClaim の機能により、ファイルアクセスを行わないで下さい。（推奨）
        /// </summary>
        /// <param name="command"></param>
        protected override void OnUpdate(Command command)
        {
            // Enabled only while a window is active; ExportModels checks the window and its
            // document again when it runs.
            command.IsEnabled = Window.ActiveWindow != null;
        }

        /// <summary>
        /// コマンドが実行されたタイミングで呼び出されます
        /// </summary>
        /// <param name="command"></param>
        /// <param name="context"></param>
        /// <param name="buttonRect"></param>
        protected override void OnExecute(Command command, ExecutionContext context, Rectangle buttonRect)
        {
            ExportModels(command);
        }

        /// <summary>
        /// モデルを出力し、Femtet にインポートします
        /// </summary>
        /// <param name="command"></param>
        protected void ExportModels(Command command)
        {
            // Cleared on every run because ExportParasolidData reports failure only through this
            // field, and leftover text would make the check after the export fail.
            errMsg = string.Empty;
            try
            {
                Window window = Window.ActiveWindow;
                // ドキュメントがないとき
                if (window == null)
                {
                    MessageBox.Show("デザインドキュメントを開いてください", "Femtetアドイン");
                    return;
                }

                if (window.Document == null)
                {
                    MessageBox.Show("デザインドキュメントを開いてください", "Femtetアドイン");
                    return;
                }

                // Femtetマクロが有効でない場合は処理をしない
                FileVersionInfo ver_info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // The add-in assembly's own file version, major and minor, becomes the Femtet
                // version that FemtetOperation requires, and it is set before the macro and
                // version checks that follow.
                FemtetOperation.REQUIRED_FEMTET_VERSION = ver_info.FileMajorPart;
                FemtetOperation.REQUIRED_FEMTET_MINOR_VERSION = ver_info.FileMinorPart;
                // errMsg receives any detail from the macro check, but the message shown is fixed
                // text; the version check below shows its errMsg directly.
                if (!FemtetOperation.IsEnableFemtetMacro(ref errMsg))
                {
                    MessageBox.Show("Femtetマクロが有効化されていません", "Femtetアドイン");
                    return;
                }

                // Femtetのバージョンを確認
                if (!FemtetOperation.CheckFemtetVersion(ref errMsg))
                {
                    MessageBox.Show(errMsg, "Femtetアドイン");
                    return;
                }

                // FemtetOperation の生成と接続は _foLock の下で行う
                bool isExecuted;
                // Created once and then reused; only a null field, as on the first run, produces a
                // new instance.
                lock (_foLock)
                {
                    // 初回または破棄済みなら新規作成する
                    if (myFO == null)
                        myFO = FemtetOperation.CreateInstance();
                }

                // Femtetに接続(アクティブFemtetがなければ起動する)
                lock (_foLock)
                {
                    // Per the comment above, this connects to an active Femtet or starts one; a
                    // false result resets the paths and ends the run.
                    isExecuted = myFO.AutoExecuteFemtet();
                }

                if (!isExecuted)
                {
                    // 自動実行に失敗した場合はエラーメッセージを表示して終了
                    myFO.InitializePath();
                    StringBuilder strb = new StringBuilder();
                    strb.Append("Femtetの起動に失敗しました\n\n");
                    strb.Append("原因1:Femtet起動に時間がかかっている場合⇒アドイン実行前にFemtetを起動してください\n\n");
                    strb.Append("原因2:Femtetライセンス認証に失敗した場合⇒Femtetが実行できる状態にしてください\n\n");
                    MessageBox.Show(strb.ToString(), "Femtetアドイン");
                    return;
                }

                // Femtetのプロジェクトを更新するコマンドだったとき
                bool isRefreshCommand = false;
                string femtetProjectPath = string.Empty;
                string outXTPath = string.Empty;
                // Refresh has three outcomes: history gives both a project and the last x_t path,
                // which are reused as they are with isRefreshCommand true; history gives only a
                // project, which the user must confirm before the paths are regenerated as for a
                // normal export; or history gives nothing and the user picks a project as in the
                // plain command.
                if (command.Name == CommandNameRefresh)
                {
                    if (!myFO.IsActiveFemtet())
                    {
                        MessageBox.Show("Femtetが起動されていません", "Femtetアドイン");
                        return;
                    }
                    // 最終モデル出力先が存在する場合はそれを、そうでない場合はユーザーに尋ねる
                    if (!myFO.GetLastXTPathOfFemtetHistory(ref femtetProjectPath, ref outXTPath))
                    {
                        // プロジェクトパスはある場合
                        if (femtetProjectPath != string.Empty)
                        {
                            // Declining the confirmation ends the run without resetting paths.
                            if (MessageBox.Show(FemtetOperation.GetMessageStringOfDeleteFemtetHistory(femtetProjectPath), "Femtet project", MessageBoxButtons.YesNo) != DialogResult.Yes)
                                return;

                            // isRefreshCommand stays false here, so GetFemtetProjectAndXTPath
                            // later replaces the paths read from history.
                            myFO.IsCreateNewFemtetProj = false;
                            myFO.FemtetProjFileName = femtetProjectPath;
                            myFO.FemtetProjPathWithoutFileName = Path.GetDirectoryName(femtetProjectPath);
                        }
                        else
                        {
                            // Femtetのプロジェクトパスを取得する
                            myFO.InitializePath();
                            if (!myFO.SpecifyFemtetProject())
                            {
                                // 選択ファイルが不正な時エラーメッセージを出す
                                if (myFO.ErrMsg != string.Empty)
                                    MessageBox.Show(myFO.ErrMsg, "Femtetアドイン");
                                myFO.InitializePath();
                                return;
                            }
                        }
                    }
                    else
                    {
                        myFO.IsCreateNewFemtetProj = false;
                        myFO.FemtetProjFileName = femtetProjectPath;
                        myFO.FemtetProjPathWithoutFileName = Path.GetDirectoryName(femtetProjectPath);
                        // Marks that femtetProjectPath and outXTPath from history are used
                        // directly and that Load is asked to refresh.
                        isRefreshCommand = true;
                    }
                }
                // SCからのExportToFemtetのとき
                else
                {
                    // FemtetのCADモデルファイルを更新する場合のモデル出力先パスを取得する
                    myFO.InitializePath();
                    // InitializePath clears earlier choices first; a false result from project
                    // selection ends the run, and ErrMsg is shown only when it holds text.
                    if (!myFO.SpecifyFemtetProject())
                    {
                        // 選択ファイルが不正な時エラーメッセージを出す
                        if (myFO.ErrMsg != string.Empty)
                            MessageBox.Show(myFO.ErrMsg, "Femtetアドイン");
                        myFO.InitializePath();
                        return;
                    }
                }

                // プロジェクトパスを取得できない場合は処理を終了する
                if (myFO.FemtetProjFileName == string.Empty)
                {
                    myFO.InitializePath();
                    return;
                }

                // カーソルの形状を変更する
                Cursor.Current = Cursors.WaitCursor;

                // 前回の出力先を使わないとき
                if (!isRefreshCommand)
                {
                    // TempファイルのCAD出力先パスを取得する
                    myFO.GetFemtetProjectAndXTPath(out femtetProjectPath, out outXTPath);
                }

                // CADモデル出力先パスのディレクトリが存在しなければ作成する
                String outXTPathDir = Path.GetDirectoryName(outXTPath);
                // Path.GetDirectoryName gives an empty string for a bare file name, which has no
                // directory to create; for example out\model.x_t creates out when it is missing.
                if (outXTPathDir != string.Empty)
                {
                    if (!Directory.Exists(outXTPathDir))
                        Directory.CreateDirectory(outXTPathDir);
                }

                // The export runs inside a SpaceClaim write block; its bool result is dropped, and
                // failure is detected through errMsg instead.
                WriteBlock.ExecuteTask("Export parasolid data", () =>
                {
                    ExportParasolidData(outXTPath);
                });
                if (errMsg != string.Empty)
                {
                    MessageBox.Show(
                    string.Format(
                    "x_tファイルの作成に失敗しました\n{0:}",
                    errMsg), "Femtetアドイン");
                    return;
                }

                // Femtetにモデルパスを送ってインポートする
                if (!ExecuteFemtetImport(femtetProjectPath, outXTPath, isRefreshCommand))
                {
                    if (MessageBox.Show(FemtetOperation.GetMessageStringOfUpdateFemtetModelData(femtetProjectPath), "Femtet project", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        return;

                    myFO.IsCreateNewFemtetProj = false;
                    myFO.FemtetProjFileName = femtetProjectPath;
                    myFO.FemtetProjPathWithoutFileName = Path.GetDirectoryName(femtetProjectPath);

                    if (!ExecuteFemtetImport(femtetProjectPath, outXTPath, false))
                    {
                        MessageBox.Show("Femtetのインポート処理が失敗しました", "Femtetアドイン");
                        return;
                    }
                }

                // Reached only after a successful import.
                myFO.SetForegroundFemtetWindow();
                return;
            }
            catch (System.AggregateException ex)
            {
                // Reading the task's Result in ExecuteFemtetImport rethrows an exception from Load
                // as an AggregateException; the loop returns after the first inner exception, so
                // only that one is shown, together with ProcessMsg.
                foreach (var innerEx in ex.InnerExceptions)
                {
                    myFO.InitializePath();
                    MessageBox.Show(string.Format("{0}\n\n{1}:{2}", myFO.ProcessMsg, innerEx.GetType(), innerEx.Message));
                    return;
                }
            }
            catch (Exception ex)
            {
                // myFO is still null when the exception came before it was created, for example
                // from the version lookup, and then nothing is shown.
                if (myFO != null)
                {
                    myFO.InitializePath();
                    MessageBox.Show(ex.Message + "\n\n" + myFO.ErrMsg);
                }
                return;
            }
            finally
            {
                // マウスカーソルの状態を元に戻す
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// 別スレッドで Femtet にモデルをインポートする
        /// </summary>
        /// <param name="outProjectPath"></param>
        /// <param name="outXTPath"></param>
        /// <param name="isRefresh"></param>
        /// <returns></returns>
        private bool ExecuteFemtetImport(string outProjectPath, string outXTPath, bool isRefresh)
        {
            // Load runs on a thread-pool task while holding _foLock, but the caller blocks on
            // Result at once, so ExportModels waits for it to finish; if Load throws, Result
            // rethrows as an AggregateException.
            System.Threading.Tasks.Task<bool> tsk = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                lock (_foLock)
                {
                    return myFO.Load(outProjectPath, outXTPath, isRefresh);
                }
            });
            // A false result from Load resets the operation's paths before reporting failure.
            if (!tsk.Result)
            {
                myFO.InitializePath();
                return false;
            }
            if (tsk.IsFaulted)
            {
                myFO.InitializePath();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Exports the active document's main part as binary Parasolid, version 24.0, to outXTPath;
        /// on any exception it stores the message in errMsg and returns false, which is how
        /// ExportModels learns of the failure after the write block.
        /// </summary>
        public bool ExportParasolidData(string outXTPath)
        {
            errMsg = string.Empty;

            try
            {
                Part body = Window.ActiveWindow.Document.MainPart;
                ExportOptions options = ExportOptions.Create();
                options.Parasolid.Version = ParasolidVersion.V_24_0;
                body.Export(PartExportFormat.ParasolidBinary, outXTPath, true, options);
            }
            catch (InvalidOperationException ex)
            {
                errMsg = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }

            return true;
        }
    }

}
