// SpaceClaim API V261 のスタンドインです（ホストプログラム SpaceClaim の代わり）。
// デザインは開いたファイルのバイト列で、エクスポートはそれをそのまま書き出します。
using System;
using System.IO;

namespace SpaceClaim.Api.V261
{
    /// <summary>
    /// デザインウィンドウです。
    /// </summary>
    public class Window
    {
        internal Window(Document document)
        {
            Document = document;
        }

        public static Window ActiveWindow { get; set; }

        public Document Document { get; }
    }

    /// <summary>
    /// デザインドキュメントです。
    /// </summary>
    public class Document
    {
        Document(byte[] design)
        {
            MainPart = new Part(design);
        }

        public Part MainPart { get; }

        /// <summary>
        /// デザインファイルを開き、そのウィンドウをアクティブにします。
        /// </summary>
        public static Document Open(string path)
        {
            var document = new Document(File.ReadAllBytes(path));
            Window.ActiveWindow = new Window(document);
            return document;
        }
    }

    /// <summary>
    /// パートです。
    /// </summary>
    public class Part
    {
        readonly byte[] design;

        internal Part(byte[] design)
        {
            this.design = design;
        }

        /// <summary>
        /// パートのデザインを指定のパスに書き出します。
        /// </summary>
        public void Export(PartExportFormat format, string path, bool overwrite, ExportOptions options)
        {
            // Writes the opened file's bytes unchanged and ignores format, overwrite and options,
            // whereas SpaceClaim converts the part into the requested format.
            File.WriteAllBytes(path, design);
        }
    }

    public enum PartExportFormat
    {
        ParasolidBinary,
    }

    public enum ParasolidVersion
    {
        V_24_0,
    }

    /// <summary>
    /// Parasolid 出力のオプションです。
    /// </summary>
    public class ParasolidOptions
    {
        public ParasolidVersion Version { get; set; }
    }

    /// <summary>
    /// エクスポートのオプションです。
    /// </summary>
    public class ExportOptions
    {
        public ParasolidOptions Parasolid { get; } = new ParasolidOptions();

        public static ExportOptions Create()
        {
            return new ExportOptions();
        }
    }

    public static class WriteBlock
    {
        /// <summary>
        /// 書き込みブロックの中でタスクを実行します。
        /// </summary>
        public static void ExecuteTask(string description, Action task)
        {
            // Runs the task directly, without the write block SpaceClaim opens around it.
            task();
        }
    }
}
