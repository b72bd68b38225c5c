/*
 * Registers the add-in with SpaceClaim: it holds the five command capsules for its lifetime,
 * initializes them in array order, and supplies the ribbon definition from resources. On
 * disconnect it disposes the FemtetOperation shared by the export commands, reaching the capsule
 * class's private static myFO through reflection and swallowing any error that occurs.
 */
using System;
using System.Windows.Forms;

using SpaceClaim.Api.V261;
using SpaceClaim.Api.V261.Extensibility;

namespace ScFemtetAddIn
{
    public class FemtetAddIn : AddIn, IExtensibility, ICommandExtensibility, IRibbonExtensibility
    {
        #region " IExtensibility プロパティ "

        /// <summary>
        /// アドインが起動した際に呼び出されます。
        /// このメソッドは SpaceClaim 内に一度だけ呼び出されます。その後は再度呼び出されません。
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            // ここにアドイン起動時に行う初期化に関しての内容を記入します
            return true;
        }

        /// <summary>
        /// アドインが終了する際に呼び出されます。
        /// </summary>
        public void Disconnect()
        {
            // Any error escaping cleanup is shown in a message box and not passed on to SpaceClaim
            // during shutdown.
            try
            {
                // Femtet 接続を解放する
                ExportToFemtetCapsule_ShutdownCleanup();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error during add-in shutdown: " + ex.Message,
                    "Femtet Add-In", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// アドイン終了時に Femtet 接続オブジェクトを Dispose する。
        /// </summary>
        internal static void ExportToFemtetCapsule_ShutdownCleanup()
        {
            try
            {
                // The field is looked up by the name myFO; if it is not found, field is null and
                // cleanup does nothing, and a connection that was never created, as when no export
                // ran, also returns early.
                var field = typeof(ExportToFemtetCapsule).GetField(
                    "myFO",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static);
                var fo = field?.GetValue(null) as FemtetOperation;
                if (fo == null) return;

                // Dispose runs while holding the _foLock declared in this class.
                lock (_foLock)
                {
                    fo.Dispose();
                }
            }
            catch
            {
                // 終了時クリーンアップの失敗は無視する
            }
        }


        /// <summary>
        /// SpaceClaim の起動時に呼び出されます。
        /// 顧客が新しいコマンドを追加する場合はこのメソッドにインスタンス化したコマンドを記入します。
        /// </summary>
        public void Initialize()
        {
            // Initialization follows array order: ribbon tab, group, both export commands, then
            // help.
            foreach (var capsule in this.capsules)
                capsule.Initialize();
        }

        #endregion

        #region " IRibbonExtensibility プロパティ "

        /// <summary>
        /// Ribbon を初期化する際に呼び出されます。Ribbon の定義を文字列で返します。
        /// </summary>
        /// <returns></returns>
        public string GetCustomUI()
        {
            // The ribbon definition is a string taken from the embedded resources.
            return Properties.Resources.Ribbon;
        }

        #endregion

        #region " オブジェクト "

        /// <summary>
        /// CommandCapsule インスタンスを収めるリストです。
        /// この Add-In は SpaceClaim の起動から開放まで、常にこのインスタンスを保持します。
        /// </summary>
        private readonly CommandCapsule[] capsules =
        {
            new CommandCapsule("FemtetAddIn.RibbonTab", Properties.Resources.RibbonTabText),
            new CommandCapsule("FemtetAddIn.PartGroup", Properties.Resources.PartGroupText),
            new ExportToFemtetCapsule("FemtetAddIn.ExportToFemtet", Properties.Resources.ExportToFemtetText,
                                                                    Properties.Resources.ExportToFemtetImage,
                                                                    Properties.Resources.ExportToFemtetHint),
            new ExportToFemtetCapsule("FemtetAddIn.ExportToFemtetRefresh", Properties.Resources.ExportToFemtetRefreshText,
                                                                    Properties.Resources.ExportToFemtetRefreshImage,
                                                                    Properties.Resources.ExportToFemtetRefreshHint),
            new ShowHelp("FemtetAddIn.ShowHelp", Properties.Resources.ShowHelpText,
                                                 Properties.Resources.ShowHelpImage,
                                                 Properties.Resources.ShowHelpHint),
        };

        /// <summary>
        /// Lock object used in this class only by the shutdown cleanup above.
        /// </summary>
        private static readonly object _foLock = new object();

        #endregion
    }
}
