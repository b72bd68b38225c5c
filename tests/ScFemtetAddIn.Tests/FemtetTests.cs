using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;
using SpaceClaim.Api.V261;
using Xunit;

namespace ScFemtetAddIn.Tests
{
    /// <summary>
    /// stubs/install.sh でインストールした Femtet スタンドインを相手にするテスト
    /// </summary>
    public class FemtetTests : IDisposable
    {
        /// <summary>
        /// If the field is renamed, GetField returns null and every test fails in the constructor.
        /// </summary>
        static readonly FieldInfo myFO = typeof(ExportToFemtetCapsule).GetField("myFO", BindingFlags.NonPublic | BindingFlags.Static);

        readonly FemtetAddIn addIn = new FemtetAddIn();
        /// <summary>
        /// The key's default value is captured before any test overwrites or deletes it, so Dispose
        /// can restore it.
        /// </summary>
        readonly string macroPath = Registry.ClassesRoot.OpenSubKey(FemtetOperation.FEMTETMACRO_WIN64_PATH_KEY).GetValue("") as string;
        /// <summary>
        /// These are the IDs of Femtet processes already running, so Dispose kills only the ones
        /// started during the test.
        /// </summary>
        readonly int[] femtetsBefore = Process.GetProcessesByName("Femtet").Select(p => p.Id).ToArray();
        /// <summary>
        /// GetTempFileName creates an empty file; it serves as the design document and, in one
        /// case, as a TMPDIR that is a file rather than a folder.
        /// </summary>
        readonly string design = Path.GetTempFileName();
        /// <summary>
        /// This may be null; setting a variable to null removes it, so Dispose then leaves TMPDIR
        /// unset, as it found it.
        /// </summary>
        readonly string tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
        /// <summary>
        /// The folder is only a unique path until RegisterMacroWithoutFemtet creates it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FemtetTests()
        {
            // Clearing the field keeps a FemtetOperation left by an earlier test from being
            // reused.
            myFO.SetValue(null, null);
            addIn.Connect();
            addIn.Initialize();
        }

        public void Dispose()
        {
            (myFO.GetValue(null) as FemtetOperation)?.Dispose();
            myFO.SetValue(null, null);
            // The operation is disposed first; only processes that are still running and did not
            // exist at construction are killed, which also frees the folder's files before it is
            // deleted.
            foreach (Process femtet in Process.GetProcessesByName("Femtet").Where(p => !femtetsBefore.Contains(p.Id)))
                femtet.Kill();
            // CreateSubKey recreates the key if a test deleted it.
            RegisterMacro(macroPath);
            Environment.SetEnvironmentVariable("TMPDIR", tmpDir);
            File.Delete(design);
            if (Directory.Exists(folder)) // このフォルダーの Femtet.exe を終了させてから消す
                Directory.Delete(folder, true);
        }

        static void RegisterMacro(string path)
        {
            Registry.ClassesRoot.CreateSubKey(FemtetOperation.FEMTETMACRO_WIN64_PATH_KEY).SetValue("", path);
        }

        /// <summary>
        /// マクロだけがあり、Femtet.exe と ParametricIF.dll のないフォルダーをマクロの場所として登録する
        /// </summary>
        void RegisterMacroWithoutFemtet()
        {
            Directory.CreateDirectory(folder);
            // Only the macro is copied, under its original file name; the folder is new for each
            // instance, so File.Copy does not meet an existing file.
            File.Copy(macroPath, Path.Combine(folder, Path.GetFileName(macroPath)));
            RegisterMacro(Path.Combine(folder, Path.GetFileName(macroPath)));
        }

        static FemtetOperation Operation => (FemtetOperation)myFO.GetValue(null);

        void OpenDesign(string text)
        {
            File.WriteAllText(design, text);
            Document.Open(design);
        }

        static string[] Execute(string commandName)
        {
            return MessageBoxes.Answer(() => Command.GetCommand(commandName).Execute()).ToArray();
        }

        /// <summary>
        /// Femtet のプロジェクトファイルに記録されたモデル (x_t) のパス
        /// </summary>
        static string ImportedXTPath => File.ReadAllText(Operation.FemtetProjFileName).Trim();

        [Fact]
        public void ExportToFemtet_ImportsDesignIntoNewProject()
        {
            OpenDesign("design one");

            Assert.Empty(Execute(ExportToFemtetCapsule.CommandName));

            Assert.Equal("Femtet", Process.GetProcessById(Operation.FemtetProcID).ProcessName);
            Assert.EndsWith(FemtetOperation.FEMTET_PROJECT_EXTENSION, Operation.FemtetProjFileName);
            // The x_t is expected beside the project with the same base name, for example a path
            // ending in .femprj becomes the same path ending in .x_t.
            Assert.Equal(Path.ChangeExtension(Operation.FemtetProjFileName, FemtetOperation.XT_FILE_EXTENSION), ImportedXTPath);
            Assert.Equal("design one", File.ReadAllText(ImportedXTPath));
        }

        [Fact]
        public void ExportToFemtetRefresh_ReimportsIntoLastXTPath()
        {
            OpenDesign("design one");
            Assert.Empty(Execute(ExportToFemtetCapsule.CommandName));
            // The project and x_t paths are saved so the refresh can be checked to reuse them
            // rather than create a new project.
            string project = Operation.FemtetProjFileName;
            string xtPath = ImportedXTPath;

            OpenDesign("design two");
            Assert.Empty(Execute(ExportToFemtetCapsule.CommandNameRefresh));

            Assert.Equal(project, Operation.FemtetProjFileName);
            Assert.Equal(xtPath, ImportedXTPath);
            // The second design's text in the old x_t path shows that the file was overwritten in
            // place.
            Assert.Equal("design two", File.ReadAllText(xtPath));
        }

        [Fact]
        public void Disconnect_ReleasesFemtet()
        {
            OpenDesign("design one");
            Assert.Empty(Execute(ExportToFemtetCapsule.CommandName));
            FemtetOperation operation = Operation;

            addIn.Disconnect();

            // Disconnect must release the process, leaving the ID at 0, and dispose the operation,
            // so later use throws.
            Assert.Equal(0, operation.FemtetProcID);
            Assert.Throws<ObjectDisposedException>(() => operation.InitializePath());
        }

        [Theory]
        [InlineData("macro missing", "Femtetマクロが有効化されていません")]
        [InlineData("older Femtet", "このアドインは、Femtet Ver.2025.0以上が必要です。")]
        [InlineData("no Femtet.exe", "Femtetの起動に失敗しました")]
        [InlineData("no new project", "新規プロジェクトを作成できません")]
        public void ExportToFemtet_ErrorPaths_ShowTheirMessage(string femtet, string message)
        {
            OpenDesign("design one");
            // Each case breaks exactly one precondition before the same export command runs.
            switch (femtet)
            {
                case "macro missing":
                    Registry.ClassesRoot.DeleteSubKeyTree(FemtetOperation.FEMTETMACRO_WIN64_PATH_KEY);
                    break;
                case "older Femtet": // ELF の Femtet.exe のファイルバージョンは 0.0
                    RegisterMacro(Path.Combine(Path.GetDirectoryName(macroPath), FemtetOperation.FEMTET_EXE_NAME));
                    break;
                case "no Femtet.exe":
                    RegisterMacroWithoutFemtet();
                    break;
                case "no new project": // 一時フォルダーがファイルのため、Femtet は新規プロジェクトを作れない
                    Environment.SetEnvironmentVariable("TMPDIR", design);
                    break;
            }

            string[] boxes = Execute(ExportToFemtetCapsule.CommandName);

            // StartsWith allows detail after the message, and Single requires that exactly one box
            // was shown.
            Assert.StartsWith(message, Assert.Single(boxes));
        }

        [Fact]
        public void ExportToFemtet_AfterParametricIFFailedToLoad_LoadsItAgain()
        {
            OpenDesign("design one");
            RegisterMacroWithoutFemtet();
            // myFO is not reset between the two runs, so the second run checks that the first
            // failure is not kept and the DLL is looked for again.
            Assert.StartsWith("Femtetの起動に失敗しました", Assert.Single(Execute(ExportToFemtetCapsule.CommandName)));

            // Femtet のインストールを終えてから、もう一度実行する
            foreach (string file in new[] { FemtetOperation.FEMTET_EXE_NAME, FemtetOperation.PARAM_IF_DLL_NAME })
                File.Copy(Path.Combine(Path.GetDirectoryName(macroPath), file), Path.Combine(folder, file));

            Assert.Empty(Execute(ExportToFemtetCapsule.CommandName));
            Assert.Equal("design one", File.ReadAllText(ImportedXTPath));
        }

        [Theory]
        [InlineData(true, "NewProject1.femprj", "/tmp/Femtet/NewProject1.femprj", "/tmp/Femtet/NewProject1.x_t")]
        [InlineData(true, "NewProject1", "/tmp/Femtet/NewProject1.femprj", "/tmp/Femtet/NewProject1.x_t")]
        [InlineData(false, "/data/Model.femprj", "/data/Model.femprj", "/data/Model.x_t")]
        public void GetFemtetProjectAndXTPath_PutsXTBesideProject(bool isNew, string projFileName, string expectedProject, string expectedXT)
        {
            // The operation is built directly and disposed at the end of the block; it never goes
            // into myFO.
            using (var operation = new FemtetOperation())
            {
                operation.IsCreateNewFemtetProj = isNew;
                // For an existing project, the directory comes from the full file name, for
                // example /data from /data/Model.femprj.
                operation.FemtetProjPathWithoutFileName = isNew ? "/tmp/Femtet" : Path.GetDirectoryName(projFileName);
                operation.FemtetProjFileName = projFileName;

                // As the cases show, a new project name is joined to the folder and given .femprj
                // when it lacks it, so NewProject1 becomes /tmp/Femtet/NewProject1.femprj; an
                // existing path is kept, and the x_t always takes the project's path with its
                // extension changed.
                operation.GetFemtetProjectAndXTPath(out string project, out string xt);

                Assert.Equal(expectedProject, project);
                Assert.Equal(expectedXT, xt);
            }
        }
    }
}
