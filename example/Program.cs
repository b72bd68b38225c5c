/*
 * Loads the add-in type named in Manifest.xml next to the executable, connects and initializes it,
 * then prints each ribbon button's command with its display text. It then walks the arguments in
 * order: an existing file path opens a design, and any other argument is looked up as a command
 * and executed, with unknown names reported and skipped. Disconnect runs only if Connect succeeded
 * and no step threw.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using SpaceClaim.Api.V261;
using SpaceClaim.Api.V261.Extensibility;

namespace ScFemtetAddIn.Example
{
    /// <summary>
    /// SpaceClaim の役だけを務める例のホスト：
    /// Manifest.xml のアドインを読み込み、引数のデザインファイルを開き、引数のコマンドを順に実行します。
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // SpaceClaim と同じく、マニフェストに書かれたアドインを読み込む
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            XElement manifest = XDocument.Load(Path.Combine(dir, "Manifest.xml")).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(dir, (string)manifest.Attribute("assembly")));
            // Passing true makes GetType throw when the typename attribute names no type in the
            // assembly, instead of handing null to CreateInstance.
            object addIn = Activator.CreateInstance(assembly.GetType((string)manifest.Attribute("typename"), true));

            var extensibility = (IExtensibility)addIn;
            if (!extensibility.Connect())
                return;
            ((ICommandExtensibility)addIn).Initialize();

            // Ribbon のボタンとそのコマンドの表示名
            XNamespace ns = "http://schemas.spaceclaim.com/customui";
            foreach (XElement button in XDocument.Parse(((IRibbonExtensibility)addIn).GetCustomUI()).Descendants(ns + "button"))
            {
                string name = (string)button.Attribute("command");
                // The ?. prints an empty text when no command of that name is registered.
                Console.WriteLine("{0}: {1}", name, Command.GetCommand(name)?.Text);
            }

            foreach (string arg in args)
            {
                // The file check comes first, so an argument that is both an existing path and a
                // command name opens the file.
                if (File.Exists(arg))
                {
                    Console.WriteLine("デザインを開きます: " + arg);
                    Document.Open(arg);
                    continue;
                }
                Command command = Command.GetCommand(arg);
                if (command == null)
                {
                    Console.WriteLine("コマンドがありません: " + arg);
                    continue;
                }
                Console.WriteLine("コマンドを実行します: " + arg);
                command.Execute();
            }

            extensibility.Disconnect();
        }
    }
}
