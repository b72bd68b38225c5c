/*
 * Each test gets a freshly connected and initialized FemtetAddIn, looks commands up by name in the
 * stub's static command table, and runs them through MessageBoxes.Answer, which returns the text
 * of every message box shown.
 */
using System.Linq;
using System.Xml.Linq;

using SpaceClaim.Api.V261;
using Xunit;

namespace ScFemtetAddIn.Tests
{
    public class AddInTests
    {
        readonly FemtetAddIn addIn = new FemtetAddIn();

        /// <summary>
        /// xUnit creates a new instance for every test, so Connect and Initialize run before each
        /// one, and a command registered again under the same name replaces the earlier entry in
        /// the static table.
        /// </summary>
        public AddInTests()
        {
            Assert.True(addIn.Connect());
            addIn.Initialize();
        }

        [Fact]
        public void Load_RegistersEveryRibbonCommandWithItsText()
        {
            // Casting a missing attribute to string gives null, so only elements that name a
            // command remain, in document order.
            var names = XDocument.Parse(addIn.GetCustomUI()).Descendants()
                .Select(e => (string)e.Attribute("command")).Where(n => n != null).ToList();

            Assert.Equal(new[] { "FemtetAddIn.RibbonTab", "FemtetAddIn.PartGroup", ExportToFemtetCapsule.CommandName,
                                 ExportToFemtetCapsule.CommandNameRefresh, "FemtetAddIn.ShowHelp" }, names);
            // GetCommand gives null for an unregistered name, so a missing registration fails here
            // with a NullReferenceException rather than an assertion message.
            Assert.All(names, n => Assert.False(string.IsNullOrEmpty(Command.GetCommand(n).Text)));
            Assert.Equal(Properties.Resources.ExportToFemtetText, Command.GetCommand(ExportToFemtetCapsule.CommandName).Text);
        }

        [Fact]
        public void ShowHelp_ShowsHowToUse()
        {
            var boxes = MessageBoxes.Answer(() => Command.GetCommand("FemtetAddIn.ShowHelp").Execute());

            var help = Assert.Single(boxes);
            Assert.Contains("Femtetへエクスポート", help);
            Assert.Contains("Femtetモデル更新", help);
            Assert.Contains("インストール", help);
        }

        [Fact]
        public void ExportToFemtet_WithoutDesign_AsksToOpenOne()
        {
            Window.ActiveWindow = null;

            var boxes = MessageBoxes.Answer(() => Command.GetCommand(ExportToFemtetCapsule.CommandName).Execute());

            // Comparing the whole list also fails if any extra box appears.
            Assert.Equal(new[] { "デザインドキュメントを開いてください" }, boxes);
        }
    }
}
