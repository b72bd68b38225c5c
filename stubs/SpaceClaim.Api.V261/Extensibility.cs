// SpaceClaim API V261 のスタンドインです（ホストプログラム SpaceClaim の代わり）。
// アドインが呼び出すメンバーだけを持ち、SpaceClaim 本体の機能は持ちません。
using System.Drawing;

namespace SpaceClaim.Api.V261.Extensibility
{
    /// <summary>
    /// アドインの基底クラスです。
    /// </summary>
    public abstract class AddIn
    {
    }

    /// <summary>
    /// アドインの起動と終了を受け取ります。
    /// </summary>
    public interface IExtensibility
    {
        bool Connect();
        void Disconnect();
    }

    /// <summary>
    /// アドインのコマンドを初期化します。
    /// </summary>
    public interface ICommandExtensibility
    {
        void Initialize();
    }

    /// <summary>
    /// Ribbon の定義を返します。
    /// </summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI();
    }

    /// <summary>
    /// コマンドを一つ作成して登録し、その更新と実行を受け持ちます。
    /// </summary>
    public class CommandCapsule
    {
        readonly string name;
        readonly string text;
        readonly Image image;
        readonly string hint;

        public CommandCapsule(string name, string text)
            : this(name, text, null, null)
        { }

        public CommandCapsule(string name, string text, Image image, string hint)
        {
            this.name = name;
            this.text = text;
            this.image = image;
            this.hint = hint;
        }

        /// <summary>
        /// コマンドを作成して登録し、OnInitialize を呼び出します。
        /// </summary>
        public void Initialize()
        {
            var command = new Command(name, this) { Text = text, Image = image, Hint = hint };
            Command.Register(command);
            OnInitialize(command);
        }

        internal void Update(Command command)
        {
            OnUpdate(command);
        }

        internal void Execute(Command command, ExecutionContext context, Rectangle buttonRect)
        {
            OnExecute(command, context, buttonRect);
        }

        protected virtual void OnInitialize(Command command)
        {
        }

        protected virtual void OnUpdate(Command command)
        {
        }

        protected virtual void OnExecute(Command command, ExecutionContext context, Rectangle buttonRect)
        {
        }
    }
}
