/*
 * Tests the UI queries against diagrams and a tree selection that are changed through
 * Diagram.Open, Model.Delete, Element.SelectInTree and the repository's CloseDiagram. MakeDiagrams
 * builds one package with two diagrams. Opening both makes the second current, and closing or
 * deleting it falls back to the one opened before. Main.OpenDiagramIds is read directly to check
 * that a deleted diagram leaves the set of open diagrams.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class UiTests
    {
        /// <summary>
        /// Package P under the root with diagrams D1 and D2; answers the package and diagram ids.
        /// </summary>
        private static (int Package, int First, int Second) MakeDiagrams(AddIn addIn)
        {
            int package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            JsonNode diagrams = addIn.Json("Diagram.Create", "{\"diagramInfo\":[" +
                $"{{\"name\":\"D1\",\"type\":\"Logical\",\"owningPackageID\":{package}}},{{\"name\":\"D2\",\"type\":\"Logical\",\"owningPackageID\":{package}}}]}}")["results"]["success"];
            return (package, (int)diagrams[0]["id"], (int)diagrams[1]["id"]);
        }

        [Fact]
        public void CurrentDiagramIsTheLastOpenedThatIsStillOpen()
        {
            using var addIn = new AddIn();
            (_, int first, int second) = MakeDiagrams(addIn);
            // Before any diagram is opened, CurrentDiagram answers an error rather than an empty
            // result.
            Assert.Equal("[error]No diagram is opened in Enterprise Architect.", addIn.Send("UI.CurrentDiagram"));

            addIn.Send("Diagram.Open", $"{{\"diagramIDs\":[{first},{second}]}}");
            // Opening both in one call follows the id order, so D2, opened last, is current.
            Assert.Equal("D2", (string)addIn.Json("UI.CurrentDiagram")["properties"]["name"]);

            // Closing goes straight through the repository, and the current diagram falls back to
            // D1.
            addIn.Repository.CloseDiagram(second);
            Assert.Equal(first, (int)addIn.Json("UI.CurrentDiagram")["properties"]["diagramID"]);
        }

        [Fact]
        public void OpenedDiagramsFollowTheOpenAndCloseEvents()
        {
            using var addIn = new AddIn();
            (_, int first, int second) = MakeDiagrams(addIn);
            Assert.Empty(addIn.Json("UI.OpenedDiagrams")["properties"].AsArray());

            addIn.Send("Diagram.Open", $"{{\"diagramIDs\":[{first},{second}]}}");
            // OpenedDiagrams lists the diagrams in the order they were opened.
            Assert.Equal(new[] { first, second },
                addIn.Json("UI.OpenedDiagrams")["properties"].AsArray().Select(diagram => (int)diagram["diagramID"]).ToArray());

            // Deleting an open diagram closes it, and the one opened before it is current again.
            addIn.Send("Model.Delete", $"{{\"itemInfo\":[{{\"type\":\"Diagram\",\"id\":{second}}}]}}");
            // The deleted id must also be gone from the open set itself, not just from the
            // replies.
            Assert.False(Main.OpenDiagramIds.Contains(second));
            Assert.Equal(first, (int)addIn.Json("UI.CurrentDiagram")["properties"]["diagramID"]);

            addIn.Repository.CloseDiagram(first);
            Assert.Empty(addIn.Json("UI.OpenedDiagrams")["properties"].AsArray());
        }

        [Fact]
        public void GetCurrentAnswersTheElementSelectedInTheTree()
        {
            using var addIn = new AddIn();
            (int package, _, _) = MakeDiagrams(addIn);
            // With nothing selected, the reply holds an empty selected array rather than an error,
            // unlike CurrentDiagram.
            Assert.Equal("{\"selected\":[]}", addIn.Send("UI.GetCurrent"));

            int element = addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"E\",\"type\":\"Class\",\"owningPackageID\":{package}}}]}}");
            addIn.Send("Element.SelectInTree", $"{{\"elementID\":{element}}}");

            // SelectInTree leaves exactly one selected item, described by name, type and id.
            JsonNode selected = addIn.Json("UI.GetCurrent")["selected"].AsArray().Single();
            Assert.Equal("E", (string)selected["name"]);
            Assert.Equal("Element", (string)selected["type"]);
            Assert.Equal(element, (int)selected["id"]);
        }
    }
}
