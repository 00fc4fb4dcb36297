/*
 * Runs the add-in's Element commands through JSON request strings, each test on a fresh AddIn with
 * a package P made under the root package. Element.Create both makes new elements and, when an
 * item carries elementID, updates an existing one, so the Element helper serves both purposes and
 * returns the id the reply gives. Replies either parse as JSON with results split into success and
 * failure, whose failures Errors flattens into name: error strings, or come back as raw text with
 * an [error] prefix. Tests set up diagrams, attributes, operations and files on disk where they
 * need them.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class ElementTests
    {
        /// <summary>
        /// A package under the root model package, as elements cannot be made in the root itself.
        /// </summary>
        private static int Package(AddIn addIn)
        {
            // Every call makes another package named P, so tests never share one.
            return addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
        }

        private static int Element(AddIn addIn, string info)
        {
            // info is a single item object; the returned id is the one the reply gives, whether
            // the item created an element or updated one.
            return addIn.Create("Element.Create", $"{{\"elementInfo\":[{info}]}}");
        }

        private static JsonNode Get(AddIn addIn, int elementId)
        {
            // Reads one element and returns its node rather than the list.
            return addIn.Json("Element.Get", $"{{\"elementIDs\":[{elementId}]}}")["elements"][0];
        }

        private static string[] Errors(JsonNode reply)
        {
            // Each failure becomes its name, a colon and its error, so an item without a name
            // yields a string that starts with a colon.
            return reply["results"]["failure"].AsArray().Select(f => (string)f["name"] + ": " + (string)f["error"]).ToArray();
        }

        [Fact]
        public void CreateMakesElementsInAPackageThatGetReadsBack()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            // A has no type and must default to Class. B's profile type is split into the base
            // type Activity plus the full name as its stereotype.
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"A\",\"owningPackageID\":{package},\"alias\":\"al\",\"description\":\"d\",\"stereotypes\":\"s1\",\"multiplicity\":\"0..1\",\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v\"}}]}},{{\"name\":\"B\",\"owningPackageID\":{package},\"type\":\"BPMN2.0::Activity\"}}]}}");
            int a = (int)reply["results"]["success"][0]["id"];
            int b = (int)reply["results"]["success"][1]["id"];
            // With no failures, the reply leaves out the failure list altogether.
            Assert.Null(reply["results"]["failure"]);

            JsonNode elements = addIn.Json("Element.Get", $"{{\"elementIDs\":[{a},{b}]}}")["elements"];
            JsonNode properties = elements[0]["properties"];
            Assert.Equal(("A", "Class", "al", "d", "s1", "0..1", package), ((string)properties["name"], (string)properties["type"], (string)properties["alias"], (string)properties["description"], (string)properties["stereotypes"], (string)properties["multiplicity"], (int)properties["owning packageID"]));
            Assert.Equal("v", (string)elements[0]["additional properties and Tagged values"]["t"]["value"]);
            Assert.Equal(("Activity", "BPMN2.0::Activity"), ((string)elements[1]["properties"]["type"], (string)elements[1]["properties"]["stereotypes"]));
        }

        [Fact]
        public void CreateRefusesBadOwnersAndUnknownElements()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package}}}");
            // Every item is bad: unknown package, root owner, unknown owning element, an element
            // made its own owner, no owner at all, and an update of a missing element.
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"X\",\"owningPackageID\":999}},{{\"name\":\"Root\",\"owningPackageID\":1}},{{\"name\":\"Y\",\"owningElementID\":999}},{{\"elementID\":{a},\"owningElementID\":{a}}},{{\"name\":\"Z\"}},{{\"elementID\":999,\"name\":\"W\"}}]}}");

            // With nothing made, the success list is absent.
            Assert.Null(reply["results"]["success"]);
            // The self-owned update has no name, hence the leading colon, and an item with no
            // owner is reported as an invalid package.
            Assert.Equal(new[]
            {
                "X: Invalid packageID is specified.",
                "Root: Elements and diagrams cannot be created directly under the Root packages. Create a package under the root package, then add elements and diagrams.",
                "Y: Invalid elementID is specified.",
                ": Invalid elementID is specified.",
                "Z: Invalid packageID is specified.",
                "W: Invalid elementID is specified.",
            }, Errors(reply));
            // P still owns only A, so no refused item left an element behind.
            Assert.Single(addIn.Json("Package.Get", $"{{\"packageIDs\":[{package}]}}")["packages"][0]["owned elements"].AsArray());
        }

        [Fact]
        public void UpdateChangesOnlyTheGivenKeysAndAnOwningElementTakesTheChild()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package},\"alias\":\"al\",\"description\":\"d\",\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v1\"}}]}}");
            int b = Element(addIn, $"{{\"name\":\"B\",\"owningPackageID\":{package}}}");
            // C is created with only an owning element; it lands in A and takes A's package.
            int child = Element(addIn, $"{{\"name\":\"C\",\"owningElementID\":{a}}}");

            // The update names classifier B and a new value for tag t but gives no alias or
            // description, so those must keep their values.
            Assert.Equal(a, Element(addIn, $"{{\"elementID\":{a},\"name\":\"A2\",\"classifierID\":{b},\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v2\"}}]}}"));
            JsonNode element = Get(addIn, a);
            Assert.Equal(("A2", "al", "d", "B"), ((string)element["properties"]["name"], (string)element["properties"]["alias"], (string)element["properties"]["description"], (string)element["properties"]["name of classifier"]));
            Assert.Equal("v2", (string)element["additional properties and Tagged values"]["t"]["value"]);
            // A's owned elements list holds only C.
            Assert.Equal(child, (int)element["owned elements"].AsArray().Single()["elementID"]);
            Assert.Equal(package, (int)Get(addIn, child)["properties"]["owning packageID"]);
        }

        [Fact]
        public void AUniqueTypeIsFoundAgainByNameRatherThanMadeTwice()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            // Two DataStores and two Activities, each pair sharing the same name and package.
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"Store\",\"owningPackageID\":{package},\"type\":\"BPMN2.0::DataStore\"}},{{\"name\":\"Store\",\"owningPackageID\":{package},\"type\":\"BPMN2.0::DataStore\"}},{{\"name\":\"Act\",\"owningPackageID\":{package},\"type\":\"BPMN2.0::Activity\"}},{{\"name\":\"Act\",\"owningPackageID\":{package},\"type\":\"BPMN2.0::Activity\"}}]}}");
            int[] ids = reply["results"]["success"].AsArray().Select(s => (int)s["id"]).ToArray();
            // Both DataStore items resolve to one element, while each Activity item makes a new
            // element.
            Assert.Equal(ids[0], ids[1]);
            Assert.NotEqual(ids[2], ids[3]);
        }

        [Fact]
        public void CallActionsKeepTheirKindAndOnlyTakeAMatchingClassifier()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int activity = Element(addIn, $"{{\"name\":\"Act\",\"owningPackageID\":{package},\"type\":\"Activity\"}}");
            int owner = Element(addIn, $"{{\"name\":\"Cls\",\"owningPackageID\":{package}}}");
            // Operation run on class Cls becomes the classifier of the call operation action.
            int operation = addIn.Create("Element.CreateOperation", $"{{\"elementID\":{owner},\"operationInfo\":[{{\"name\":\"run\"}}]}}");

            // bad names a plain class as its behavior, yet the item still succeeds.
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"coa\",\"owningPackageID\":{package},\"type\":\"CallOperationAction\",\"classifierID\":{operation}}},{{\"name\":\"cba\",\"owningPackageID\":{package},\"type\":\"CallBehaviorAction\",\"classifierID\":{activity}}},{{\"name\":\"bad\",\"owningPackageID\":{package},\"type\":\"CallBehaviorAction\",\"classifierID\":{owner}}}]}}");
            JsonArray success = reply["results"]["success"].AsArray();
            // Each success item carries its type, which must stay as sent even where the
            // classifier is refused.
            Assert.Equal(new[] { "CallOperationAction", "CallBehaviorAction", "CallBehaviorAction" }, success.Select(s => (string)s["type"]));

            JsonNode coa = Get(addIn, (int)success[0]["id"])["properties"];
            Assert.Equal(("CallOperationAction", "run"), ((string)coa["type"], (string)coa["name of classifier"]));
            Assert.Equal("Act", (string)Get(addIn, (int)success[1]["id"])["properties"]["name of classifier"]);
            // The refused classifier leaves elementID of classifier at 0.
            Assert.Equal(0, (int)Get(addIn, (int)success[2]["id"])["properties"]["elementID of classifier"]);
        }

        [Fact]
        public void ARequirementKeepsItsDescriptionAsTheTextTaggedValue()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            // For this requirement type, the description does not stay in the description
            // property.
            int requirement = Element(addIn, $"{{\"name\":\"R\",\"owningPackageID\":{package},\"type\":\"SysML1.5::Requirement\",\"description\":\"must do\"}}");
            JsonNode element = Get(addIn, requirement);
            Assert.Null(element["properties"]["description"]);
            Assert.Equal("must do", (string)element["additional properties and Tagged values"]["text"]["value"]);

            // When an update gives both, the text tagged value wins and the description is
            // ignored.
            Element(addIn, $"{{\"elementID\":{requirement},\"description\":\"ignored\",\"taggedValues\":[{{\"name\":\"text\",\"value\":\"own\"}}]}}");
            Assert.Equal("own", (string)Get(addIn, requirement)["additional properties and Tagged values"]["text"]["value"]);
        }

        [Fact]
        public void StyleGoesToTheDefaultAppearanceOrToTheGivenDiagram()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package}}}");
            int b = Element(addIn, $"{{\"name\":\"B\",\"owningPackageID\":{package}}}");
            int diagram = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"D\",\"owningPackageID\":{package},\"type\":\"Class\"}}]}}");
            // Only A is placed on D, which decides which diagram-scoped styles succeed.
            addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{diagram},\"elementPlacements\":[{{\"elementID\":{a},\"x\":10,\"y\":10,\"width\":100,\"height\":60}}]}}");

            // Four items: a default style for B, a diagram style for A on D, a diagram style for B
            // on D where B is not placed, and a style for A on the unknown diagram 999.
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"elementID\":{b},\"style\":{{\"borderColor\":{{\"red\":1,\"green\":2,\"blue\":3}},\"borderWidth\":2}}}},{{\"elementID\":{a},\"style\":{{\"diagramID\":{diagram},\"backgroundColor\":{{\"red\":0,\"green\":255,\"blue\":0}},\"textColor\":{{\"red\":0,\"green\":0,\"blue\":255}}}}}},{{\"elementID\":{b},\"style\":{{\"diagramID\":{diagram},\"borderWidth\":3}}}},{{\"elementID\":{a},\"style\":{{\"diagramID\":999,\"borderWidth\":3}}}}]}}");
            // Failures are named with a (style) suffix and keep request order.
            Assert.Equal(new[] { "B (style): Specified element is not in the diagram.", "A (style): Invalid diagramID is specified." }, Errors(reply));

            JsonNode defaults = Get(addIn, b)["properties"]["applied format"];
            // A style without diagramID lands on the element itself and is reported with scope
            // EntireModel.
            Assert.Equal((1, 2, 3, "EntireModel", 2), ((int)defaults["borderColor"]["red"], (int)defaults["borderColor"]["green"], (int)defaults["borderColor"]["blue"], (string)defaults["borderColor"]["scope"], (int)defaults["borderWidth"]["width"]));
            // Before D is open, A's diagram-only background colour is not reported.
            Assert.Null(Get(addIn, a)["properties"]["applied format"]["backgroundColor"]);

            // With D open, Get reports the diagram-scoped colours with scope CurrentDiagram.
            addIn.Send("Diagram.Open", $"{{\"diagramIDs\":[{diagram}]}}");
            JsonNode onDiagram = Get(addIn, a)["properties"]["applied format"];
            Assert.Equal((255, "CurrentDiagram", 255), ((int)onDiagram["backgroundColor"]["green"], (string)onDiagram["backgroundColor"]["scope"], (int)onDiagram["textColor"]["blue"]));
        }

        [Fact]
        public void LinkedDiagramIsSetClearedAndAnUnknownOneFails()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package}}}");
            int diagram = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"D\",\"owningPackageID\":{package},\"type\":\"Class\"}}]}}");

            Element(addIn, $"{{\"elementID\":{a},\"linkedDiagramID\":{diagram}}}");
            Assert.Equal(diagram, (int)Get(addIn, a)["linked diagram"]["diagramID"]);
            // An unknown diagram fails under the (linkedDiagram) suffix and leaves the earlier
            // link in place.
            Assert.Equal(new[] { "A (linkedDiagram): Invalid diagramID is specified." }, Errors(addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"elementID\":{a},\"linkedDiagramID\":999}}]}}")));
            Assert.Equal(diagram, (int)Get(addIn, a)["linked diagram"]["diagramID"]);
            // Zero clears the link, and Get then leaves out the linked diagram key.
            Element(addIn, $"{{\"elementID\":{a},\"linkedDiagramID\":0}}");
            Assert.Null(Get(addIn, a)["linked diagram"]);
        }

        [Fact]
        public void GetFailsWholeWhenOneIdIsBad()
        {
            using var addIn = new AddIn();
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{Package(addIn)}}}");
            // A single missing id turns the whole reply into one error string, unlike Diagram.Get,
            // which skips it.
            Assert.Equal("[error]Invalid elementID is specified.", addIn.Send("Element.Get", $"{{\"elementIDs\":[{a},999]}}"));
        }

        [Fact]
        public void CloneCopiesEachElementWithItsFeaturesAndReportsABadId()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package},\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v\"}}]}}");
            int b = Element(addIn, $"{{\"name\":\"B\",\"owningPackageID\":{package},\"type\":\"Interface\"}}");
            // Attribute x and tag t on A must both reach the clone.
            addIn.Send("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"name\":\"x\"}}]}}");

            JsonNode reply = addIn.Json("Element.Clone", $"{{\"elementIDs\":[{a},{b},999]}}");
            JsonArray success = reply["results"]["success"].AsArray();
            // Success names carry the source id in parentheses, while the clone itself keeps the
            // plain name.
            Assert.Equal(new[] { $"A (originalElementID = {a})", $"B (originalElementID = {b})" }, success.Select(s => (string)s["name"]));
            // 999 is reported under failure by id, while the good ids are still cloned.
            Assert.Equal(999, (int)reply["results"]["failure"][0]["id"]);

            JsonNode clone = Get(addIn, (int)success[0]["id"]);
            // The clone stays in the source element's package.
            Assert.Equal(("A", package, "x", "v"), ((string)clone["properties"]["name"], (int)clone["properties"]["owning packageID"], (string)clone["attributes"][0]["name"], (string)clone["additional properties and Tagged values"]["t"]["value"]));
            Assert.Equal("Interface", (string)Get(addIn, (int)success[1]["id"])["properties"]["type"]);
        }

        [Fact]
        public void LinkedDocumentsAreReadFromAndWrittenToIdNamedFiles()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package}}}");
            int b = Element(addIn, $"{{\"name\":\"B\",\"owningPackageID\":{package}}}");
            int c = Element(addIn, $"{{\"name\":\"C\",\"owningPackageID\":{package}}}");
            string input = Directory.CreateDirectory(Path.Combine(addIn.Folder, "in")).FullName;
            string output = Directory.CreateDirectory(Path.Combine(addIn.Folder, "out")).FullName;
            // Files are named by element id with an rtf extension; C gets no file.
            File.WriteAllText(Path.Combine(input, $"{a}.rtf"), "{\\rtf1 a}");
            File.WriteAllText(Path.Combine(input, $"{b}.rtf"), "{\\rtf1 b}");

            // Import reads the id-named files into A and B, and export writes them back under the
            // same names into out.
            Assert.Equal("", addIn.Send("Element.SetLinkedDocument", $"{{\"pathToImport\":\"{input}\",\"elementIDs\":[{a},{b}]}}"));
            Assert.Equal("", addIn.Send("Element.GetLinkedDocument", $"{{\"pathToExport\":\"{output}\",\"elementIDs\":[{a},{b}]}}"));
            Assert.Equal("{\\rtf1 a}", File.ReadAllText(Path.Combine(output, $"{a}.rtf")));
            Assert.Equal("{\\rtf1 b}", File.ReadAllText(Path.Combine(output, $"{b}.rtf")));

            // A still exports. C and 999 are each reported after the prefix, joined by a slash,
            // with C's reason saying it has no linked document.
            Assert.Equal($"[error]Invalid elementID is specified. elementID {c}: The element has no linked document. / elementID 999: invalid elementID",
                addIn.Send("Element.GetLinkedDocument", $"{{\"pathToExport\":\"{output}\",\"elementIDs\":[{a},{c},999]}}"));
            // Importing for C fails because the in folder holds no file for it.
            Assert.StartsWith($"[error]Invalid elementID is specified. elementID {c}: ", addIn.Send("Element.SetLinkedDocument", $"{{\"pathToImport\":\"{input}\",\"elementIDs\":[{c}]}}"));
            // A folder that does not exist, or no export path at all, both give the path error.
            Assert.Equal("[error]Specified path is invalid or does not exist.", addIn.Send("Element.SetLinkedDocument", $"{{\"pathToImport\":\"{Path.Combine(addIn.Folder, "none")}\",\"elementIDs\":[{a}]}}"));
            Assert.Equal("[error]Specified path is invalid or does not exist.", addIn.Send("Element.GetLinkedDocument", $"{{\"elementIDs\":[{a}]}}"));
        }

        [Fact]
        public void FindInDiagramListsDiagramsShowingTheElementOrSomethingTypedByIt()
        {
            using var addIn = new AddIn();
            int package = Package(addIn);
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{package}}}");
            int b = Element(addIn, $"{{\"name\":\"B\",\"owningPackageID\":{package}}}");
            // i is an Object and p is a Part, both typed by A; p is owned by B rather than by the
            // package.
            int instance = Element(addIn, $"{{\"name\":\"i\",\"owningPackageID\":{package},\"type\":\"Object\",\"classifierID\":{a}}}");
            int part = Element(addIn, $"{{\"name\":\"p\",\"owningElementID\":{b},\"type\":\"Part\",\"classifierID\":{a}}}");
            JsonNode diagrams = addIn.Json("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"D1\",\"owningPackageID\":{package},\"type\":\"Class\"}},{{\"name\":\"D2\",\"owningPackageID\":{package},\"type\":\"Class\"}},{{\"name\":\"D3\",\"owningPackageID\":{package},\"type\":\"Class\"}},{{\"name\":\"D4\",\"owningPackageID\":{package},\"type\":\"Class\"}}]}}")["results"]["success"];
            // Diagram i among D1 to D4 shows placed[i], so D4 shows only B.
            int[] placed = { a, instance, part, b };
            for (int i = 0; i < placed.Length; i++)
            {
                addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{(int)diagrams[i]["id"]},\"elementPlacements\":[{{\"elementID\":{placed[i]},\"x\":10,\"y\":10,\"width\":80,\"height\":50}}]}}");
            }

            JsonNode reply = addIn.Json("Element.FindInDiagram", $"{{\"elementID\":{a}}}");
            // D1 shows A, D2 its instance and D3 its part, while D4 is left out. The names are
            // sorted because the reply's order is not fixed by this test.
            Assert.Equal(new[] { "D1", "D2", "D3" }, reply["diagrams the element is used"].AsArray().Select(d => (string)d["name"]).OrderBy(n => n));
        }

        [Fact]
        public void ElementCommandsNeedingAnElementCheckItFirst()
        {
            using var addIn = new AddIn();
            int a = Element(addIn, $"{{\"name\":\"A\",\"owningPackageID\":{Package(addIn)}}}");
            // An unknown command on a missing element reports the bad id before the unknown
            // command.
            Assert.Equal("[error]Invalid elementID is specified.", addIn.Send("Element.Unknown", "{\"elementID\":999}"));
            Assert.StartsWith("[error]Specified tool is not implemented", addIn.Send("Element.Unknown", $"{{\"elementID\":{a}}}"));
        }
    }
}
