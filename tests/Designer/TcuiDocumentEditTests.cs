/*
 * Tests TcuiDocumentInserter, TcuiDocumentDeleter and TcuiToolboxCatalog against one sample .tcui
 * screen. The screen has two elements named Main (a Grid, then a Canvas), a Canvas named Pad and a
 * StackPanel named Side, which is not a container. Insert fails the test with the inserter's error
 * text when it refuses, and returns the new document parsed, so each test can inspect the result
 * as XML.
 */
using System.Linq;
using System.Xml.Linq;
using MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;
using Xunit;

namespace MideVioronics.TinyCLR.Tests.Designer
{
    public class TcuiDocumentEditTests
    {
        private const string Screen =
            "<Window><Grid Name=\"Main\"><Text Name=\"Text1\" Grid.Row=\"2\" /></Grid>"
            + "<Canvas Name=\"Pad\"><Text Name=\"Label\" /></Canvas><Canvas Name=\"Main\" /><StackPanel Name=\"Side\" /></Window>";

        private static XElement Insert(string doc, XElement element, string target, int? x = null, int? y = null)
        {
            Assert.True(TcuiDocumentInserter.TryAppendElement(doc, element, target, x, y, out string newText, out string error), error);
            Assert.Null(error);
            return XElement.Parse(newText);
        }

        [Fact]
        public void DroppedEntryGoesToTheFirstGridWithUniqueNamesInTheNextRow()
        {
            Assert.True(TcuiToolboxCatalog.TryGetInsertable("Text", out var entry));
            // A null target picks the first Grid. The new child gets the row after the existing
            // child's Row 2, column 0, and the expected name Text12 rather than the Text1 already
            // in the screen.
            XElement root = Insert(Screen, entry.CreateElement(), null);
            XElement added = root.Element("Grid").Elements().Last();
            Assert.Equal("Text12", (string)added.Attribute("Name"));
            Assert.Equal("3", (string)added.Attribute("Grid.Row"));
            Assert.Equal("0", (string)added.Attribute("Grid.Column"));

            // Names on the inserted element and its descendants change when they already appear
            // anywhere in the screen, even on another element type: Label (a Text) gives Label2
            // and Pad (a Canvas) gives Pad2.
            var border = new XElement("Border", new XAttribute("Name", "Label"), new XElement("Text", new XAttribute("Name", "Pad")));
            // The target is matched after trimming spaces, and of the two elements named Main, the
            // Grid, which comes first, receives the element.
            added = Insert(Screen, border, "  Main ").Element("Grid").Elements().Last();
            Assert.Equal("Label2", (string)added.Attribute("Name"));
            Assert.Equal("Pad2", (string)added.Element("Text").Attribute("Name"));
        }

        [Fact]
        public void CanvasPlacementUsesTheDropPointElseCascades()
        {
            // A drop point sets Canvas.Left and Canvas.Top directly, with the negative y of -5
            // raised to 0, and no Grid attributes are added inside a Canvas.
            XElement pad = Insert(Screen, new XElement("Button"), "Pad", 40, -5).Elements("Canvas").First();
            XElement button = pad.Element("Button");
            Assert.Equal("40", (string)button.Attribute("Canvas.Left"));
            Assert.Equal("0", (string)button.Attribute("Canvas.Top"));
            Assert.Null(button.Attribute("Grid.Row"));

            // Without a drop point, the new element in Pad, which already holds one child, is
            // placed at 24, 24.
            button = Insert(Screen, new XElement("Button"), "Pad").Elements("Canvas").First().Element("Button");
            Assert.Equal("24", (string)button.Attribute("Canvas.Left"));
            Assert.Equal("24", (string)button.Attribute("Canvas.Top"));
        }

        [Fact]
        public void MissingContainersAndBadXmlAreRefused()
        {
            string newText, error;
            // Side is a StackPanel, not a Grid or Canvas, so it is refused and the error quotes
            // its name.
            Assert.False(TcuiDocumentInserter.TryAppendElement(Screen, new XElement("Text"), "Side", null, null, out newText, out error));
            Assert.Contains("\"Side\"", error);
            Assert.Null(newText);
            Assert.False(TcuiDocumentInserter.TryAppendElement("<Window><StackPanel /></Window>", new XElement("Text"), "", null, null, out newText, out error));
            Assert.StartsWith("No Grid or Canvas found", error);
            // Malformed XML gives an error instead of an exception and leaves newText null.
            Assert.False(TcuiDocumentInserter.TryAppendElement("<Window><Grid>", new XElement("Text"), null, null, null, out newText, out error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Null(newText);

            // Only named Grid and Canvas elements are listed, with the duplicate Main listed once.
            // Text that cannot be parsed gives an empty list.
            Assert.Equal(new[] { "Main", "Pad" }, TcuiDocumentInserter.EnumerateNamedContainers(Screen));
            Assert.Empty(TcuiDocumentInserter.EnumerateNamedContainers("<Window><Grid Name=\"A\">"));
        }

        [Fact]
        public void DeleterRemovesAChildAndRefusesTheRootAndDetachedElements()
        {
            XElement root = XElement.Parse(Screen);
            XElement label = root.Descendants("Text").Last();
            string error;
            Assert.False(TcuiDocumentDeleter.TryDeleteElement(null, label, out error));
            Assert.Equal("No document.", error);
            Assert.False(TcuiDocumentDeleter.TryDeleteElement(root, null, out error));
            Assert.Equal("No element.", error);
            Assert.False(TcuiDocumentDeleter.TryDeleteElement(root, root, out error));
            Assert.StartsWith("Cannot remove the .tcui screen root", error);
            // A new XElement that was never added to the tree counts as not found.
            Assert.False(TcuiDocumentDeleter.TryDeleteElement(root, new XElement("Text"), out error));
            Assert.StartsWith("The element was not found", error);

            // Label is the only child of the Pad canvas, so removing it leaves that canvas empty.
            Assert.True(TcuiDocumentDeleter.TryDeleteElement(root, label, out error));
            Assert.Null(error);
            Assert.Empty(root.Elements("Canvas").First().Elements());
        }

        [Fact]
        public void EveryInsertableEntryBuildsAFreshElementThatInserts()
        {
            // Each insertable entry must be found by its DisplayName as the same instance, build a
            // new element on every CreateElement call, and insert into Pad without error.
            foreach (var entry in TcuiToolboxCatalog.Insertable)
            {
                Assert.True(TcuiToolboxCatalog.TryGetInsertable(entry.DisplayName, out var found), entry.DisplayName);
                Assert.Same(entry, found);
                XElement element = entry.CreateElement();
                Assert.NotSame(element, entry.CreateElement());
                Insert(Screen, element, "Pad");
            }
            // Library-only entries report CanInsert false, and TryGetInsertable never returns
            // them.
            foreach (var entry in TcuiToolboxCatalog.LibraryOnly)
            {
                Assert.False(entry.CanInsert);
                Assert.False(TcuiToolboxCatalog.TryGetInsertable(entry.DisplayName, out _), entry.DisplayName);
            }
        }
    }
}
