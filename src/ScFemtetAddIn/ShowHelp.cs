/*
 * Defines a ribbon command whose execution only shows a fixed usage text in a message box; the
 * constructor passes name, text, image and hint straight to CommandCapsule.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using SpaceClaim.Api.V261;

namespace ScFemtetAddIn
{
    /// <summary>
    /// アドインの使い方を表示するコマンド
    /// </summary>
    class ShowHelp : SpaceClaim.Api.V261.Extensibility.CommandCapsule
    {
        public ShowHelp(string name, string text, Image image, string hint)
            : base(name, text, image, hint)
        { }

        /// <summary>
        /// コマンドが実行されたタイミングで呼び出され、使い方を表示します
        /// </summary>
        /// <param name="command"></param>
        /// <param name="context"></param>
        /// <param name="buttonRect"></param>
        protected override void OnExecute(Command command, ExecutionContext context, Rectangle buttonRect)
        {
            StringBuilder strb = new StringBuilder();
            // Each bracketed command heading is followed by its description, and a blank line
            // separates the two sections.
            strb.Append("[Femtetへエクスポート]\n");
            strb.Append("開いているデザインをParasolid(x_t)で出力し、新しいFemtetプロジェクトにインポートします\n\n");
            strb.Append("[Femtetモデル更新]\n");
            strb.Append("Femtetで開いているプロジェクトが前回インポートしたx_tファイルを上書きし、再インポートします\n\n");
            strb.Append("Femtetが起動していない場合は自動で起動します\n");
            strb.Append("ご利用には、Femtetがインストールされ、Femtetマクロが有効化されている必要があります");
            // MessageBox.Show blocks until the user closes the box, so OnExecute returns only
            // then.
            MessageBox.Show(strb.ToString(), "Femtetアドイン");
        }
    }
}
