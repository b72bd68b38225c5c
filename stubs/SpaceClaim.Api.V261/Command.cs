// SpaceClaim API V261 のスタンドインです（ホストプログラム SpaceClaim の代わり）。
// アドインが呼び出すメンバーと、例のホストがコマンドを実行するための GetCommand(string) と Execute() だけを持ちます。
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using SpaceClaim.Api.V261.Extensibility;

namespace SpaceClaim.Api.V261
{
    /// <summary>
    /// 登録されたコマンドです。
    /// </summary>
    public class Command
    {
        static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();

        readonly CommandCapsule capsule;

        internal Command(string name, CommandCapsule capsule)
        {
            Name = name;
            this.capsule = capsule;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string Hint { get; set; }
        public Image Image { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsWriteBlock { get; set; } = true;
        public Keys[] Shortcuts { get; set; } = new Keys[0];

        internal static void Register(Command command)
        {
            commands[command.Name] = command;
        }

        /// <summary>
        /// 名前で登録済みのコマンドを取得します。見つからない場合は null です。
        /// </summary>
        public static Command GetCommand(string name)
        {
            Command command;
            return commands.TryGetValue(name, out command) ? command : null;
        }

        /// <summary>
        /// ショートカットに割り当てられたコマンドを取得します。見つからない場合は null です。
        /// </summary>
        public static Command GetCommand(Keys shortcut)
        {
            return commands.Values.FirstOrDefault(c => c.Shortcuts.Contains(shortcut));
        }

        /// <summary>
        /// OnUpdate で状態を更新してから OnExecute を呼び出します。
        /// ドキュメントがない時のメッセージを確かめられるよう、IsEnabled では止めません。
        /// </summary>
        public void Execute()
        {
            capsule.Update(this);
            capsule.Execute(this, new ExecutionContext(), Rectangle.Empty);
        }
    }

    /// <summary>
    /// コマンド実行時の文脈です。
    /// </summary>
    public class ExecutionContext
    {
    }

    public static class Api
    {
        /// <summary>
        /// オブジェクトを保持します。スタンドインではすべてのコマンドを常に保持するため、何もしません。
        /// </summary>
        public static void KeepAlive(object obj, bool keepAlive)
        {
        }
    }
}
