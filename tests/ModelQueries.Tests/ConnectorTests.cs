/*
 * Each test opens a new model through AddIn and adds classes A, B and C to a new package, then
 * sends Connector.Create and reads the results back with Connector.Get or Element.Get.
 * Connector.Create also updates: an item with a connectorID changes that connector. It reports
 * success or failure for each item, while Connector.Get fails the whole call when any id is
 * unknown. The tests cover the fields that are read back, the ways a direction can be written,
 * partial updates, where a line style is stored, and per-item failures.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// A package under the root with classes A, B and C; returns their ids.
        /// </summary>
        private static int[] Classes(AddIn addIn)
        {
            // Package 1 is taken as the root model package, and the new package owns all three
            // classes.
            int package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            JsonNode reply = addIn.Json("Element.Create", "{\"elementInfo\":[" + string.Join(",",
                new[] { "A", "B", "C" }.Select(n => $"{{\"name\":\"{n}\",\"type\":\"Class\",\"owningPackageID\":{package}}}")) + "]}");
            // Ids are in request order: c[0] is A, c[1] is B and c[2] is C.
            return reply["results"]["success"].AsArray().Select(s => (int)s["id"]).ToArray();
        }

        private static string Ends(int source, int target)
        {
            // Builds only the two end objects, for requests that need nothing from the ends except
            // the related elements.
            return $"\"sourceEnd\":{{\"relatedElementID\":{source}}},\"targetEnd\":{{\"relatedElementID\":{target}}}";
        }

        private static JsonNode Get(AddIn addIn, int id)
        {
            // Asks for a single id and returns that connector.
            return addIn.Json("Connector.Get", $"{{\"connectorIDs\":[{id}]}}")["connectors"][0];
        }

        [Fact]
        public void CreatedConnectorsAreShownByConnectorGetAndElementGet()
        {
            using var addIn = new AddIn();
            int[] c = Classes(addIn);
            JsonNode reply = addIn.Json("Connector.Create", "{\"connectorInfo\":[" +
                $"{{\"type\":\"Association\",\"name\":\"ab\",\"description\":\"d\",\"stereotypes\":\"s1\",\"routingStyle\":\"OrthogonalSquare\"," +
                $"\"sourceEnd\":{{\"relatedElementID\":{c[0]},\"name\":\"ra\",\"multiplicity\":\"1\",\"scope\":\"Private\"}}," +
                $"\"targetEnd\":{{\"relatedElementID\":{c[1]},\"name\":\"rb\",\"multiplicity\":\"0..*\",\"scope\":\"Protected\"}}," +
                "\"taggedValues\":[{\"name\":\"k\",\"value\":\"v\"}]}," +
                $"{{\"type\":\"Dependency\",\"name\":\"bc\",{Ends(c[1], c[2])}}}]}}");
            // When every item succeeds, the reply has no failure entry to read.
            Assert.Null(reply["results"]["failure"]);
            int[] ids = reply["results"]["success"].AsArray().Select(s => (int)s["id"]).ToArray();

            JsonNode connectors = addIn.Json("Connector.Get", $"{{\"connectorIDs\":[{ids[0]},{ids[1]}]}}")["connectors"];
            JsonNode ab = connectors[0]["properties"];
            Assert.Equal(("ab", "Association", "s1", "d"), ((string)ab["name"], (string)ab["type"], (string)ab["stereotypes"], (string)ab["description"]));
            // The end is compared as JSON text, so its key names (including the casing of
            // ElementId) and their order name, ElementId, multiplicity, scope must match exactly.
            Assert.Equal("{\"name\":\"ra\",\"ElementId\":" + c[0] + ",\"multiplicity\":\"1\",\"scope\":\"Private\"}", ab["properties of source"].ToJsonString());
            Assert.Equal("{\"name\":\"rb\",\"ElementId\":" + c[1] + ",\"multiplicity\":\"0..*\",\"scope\":\"Protected\"}", ab["properties of target"].ToJsonString());
            Assert.Equal(("A", "B"), ((string)ab["element name of source"], (string)ab["element name of target"]));
            Assert.Equal("v", (string)connectors[0]["tagged values"]["k"]["value"]);
            // routingStyle is not returned as a property; OrthogonalSquare reads back as the
            // tagged value _lineStyle "orthogonalS", next to the user tag k.
            Assert.Equal("orthogonalS", (string)connectors[0]["tagged values"]["_lineStyle"]["value"]);
            Assert.Equal("Dependency", (string)connectors[1]["properties"]["type"]);

            // Element.Get on A also lists the connector, and its target end and direction must
            // match what Connector.Get gives.
            JsonNode fromElement = addIn.Json("Element.Get", $"{{\"elementIDs\":[{c[0]}]}}")["elements"][0]["connectors"][0];
            Assert.Equal(ab["properties of target"].ToJsonString(), fromElement["properties of target"].ToJsonString());
            Assert.Equal((string)ab["direction"], (string)fromElement["direction"]);
        }

        [Fact]
        public void GetFailsWholeCallOnOneUnknownId()
        {
            using var addIn = new AddIn();
            int[] c = Classes(addIn);
            int id = addIn.Create("Connector.Create", $"{{\"connectorInfo\":[{{\"type\":\"Association\",{Ends(c[0], c[1])}}}]}}");
            // id + 50 belongs to no connector in this new model. The reply is then error text
            // starting with "[error]" rather than JSON, so Send is used instead of Json.
            Assert.StartsWith("[error]Invalid connectorID", addIn.Send("Connector.Get", $"{{\"connectorIDs\":[{id},{id + 50}]}}"));
        }

        [Fact]
        public void DirectionIsReadAsKeywordLabelOrCodeAndSomeTypesFixIt()
        {
            using var addIn = new AddIn();
            int[] c = Classes(addIn);
            // Creates one connector from A to B with the given type and direction text, and
            // returns the direction that Connector.Get reports.
            string Direction(string type, string direction)
            {
                int id = addIn.Create("Connector.Create", $"{{\"connectorInfo\":[{{\"type\":\"{type}\",\"direction\":\"{direction}\",{Ends(c[0], c[1])}}}]}}");
                return (string)Get(addIn, id)["properties"]["direction"];
            }
            // A direction is accepted as the reported keyword, as the arrow label "Destination ->
            // Source" or as a code: "3" gives both direction, and text that matches none of these
            // gives unspecified.
            Assert.Equal("from source to target", Direction("Association", "from source to target"));
            Assert.Equal("from target to source", Direction("Association", "Destination -> Source"));
            Assert.Equal("both direction", Direction("Association", "3"));
            Assert.Equal("unspecified", Direction("Association", "sideways"));
            // A dependency always points from source to target, a containment the other way.
            Assert.Equal("from source to target", Direction("Dependency", "2"));
            // In the next test, code 2 on a composition gives from target to source, so the
            // dependency result above comes from its type and not from the code given.
            Assert.Equal("from target to source", Direction("Containment", "1"));
        }

        [Fact]
        public void UpdateChangesOnlyGivenFieldsAndKeepsCompositionEndsInSourcePerspective()
        {
            using var addIn = new AddIn();
            int[] c = Classes(addIn);
            // A is the source with multiplicity 1 and B is the target with multiplicity *; both
            // are checked before the update changes anything.
            int id = addIn.Create("Connector.Create", "{\"connectorInfo\":[{\"type\":\"Composition\",\"name\":\"whole\",\"direction\":\"from source to target\"," +
                $"\"sourceEnd\":{{\"relatedElementID\":{c[0]},\"multiplicity\":\"1\"}},\"targetEnd\":{{\"relatedElementID\":{c[1]},\"multiplicity\":\"*\"}}}}]}}");
            JsonNode created = Get(addIn, id)["properties"];
            Assert.Equal(("Composition", "from source to target", "1", "*"), ((string)created["type"], (string)created["direction"],
                (string)created["properties of source"]["multiplicity"], (string)created["properties of target"]["multiplicity"]));

            // The update gives no type or name, only a source end name, and moves the target end
            // to C. The checks below show that the name and the source multiplicity are kept and
            // that A stays the source: changing the direction to code 2 does not swap the ends.
            JsonNode reply = addIn.Json("Connector.Create", $"{{\"connectorInfo\":[{{\"connectorID\":{id},\"direction\":\"2\",\"sourceEnd\":{{\"name\":\"owner\"}},\"targetEnd\":{{\"relatedElementID\":{c[2]}}}}}]}}");
            Assert.Equal(id, (int)reply["results"]["success"][0]["id"]);
            JsonNode updated = Get(addIn, id)["properties"];
            Assert.Equal(("whole", "from target to source", "owner", "1"), ((string)updated["name"], (string)updated["direction"],
                (string)updated["properties of source"]["name"], (string)updated["properties of source"]["multiplicity"]));
            Assert.Equal((c[0], c[2]), ((int)updated["properties of source"]["ElementId"], (int)updated["properties of target"]["ElementId"]));
        }

        [Fact]
        public void StyleGoesOnTheDiagramThatShowsTheConnectorOrOnTheConnectorItself()
        {
            using var addIn = new AddIn();
            int[] c = Classes(addIn);
            // Package 2 is taken to be P, the first package created after the root in this new
            // model; A and B are then placed on the new diagram, but C is not.
            int diagram = addIn.Create("Diagram.Create", "{\"diagramInfo\":[{\"name\":\"D\",\"type\":\"Class\",\"owningPackageID\":2}]}");
            addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{diagram},\"elementPlacements\":[" +
                $"{{\"elementID\":{c[0]},\"x\":10,\"y\":10,\"width\":80,\"height\":50}},{{\"elementID\":{c[1]},\"x\":200,\"y\":10,\"width\":80,\"height\":50}}]}}");
            // shown links A and B, both on the diagram, and carries a diagram style. plain has a
            // style without a diagramID. hidden links B and C, and C is not on the diagram named
            // in its style.
            JsonNode reply = addIn.Json("Connector.Create", "{\"connectorInfo\":[" +
                $"{{\"type\":\"Association\",\"name\":\"shown\",{Ends(c[0], c[1])},\"style\":{{\"diagramID\":{diagram},\"lineColor\":{{\"red\":255,\"green\":0,\"blue\":0}},\"width\":3}}}}," +
                $"{{\"type\":\"Association\",\"name\":\"plain\",{Ends(c[1], c[2])},\"style\":{{\"lineColor\":{{\"red\":0,\"green\":128,\"blue\":0}}}}}}," +
                $"{{\"type\":\"Association\",\"name\":\"hidden\",{Ends(c[1], c[2])},\"style\":{{\"diagramID\":{diagram},\"width\":2}}}}]}}");
            JsonNode success = reply["results"]["success"];
            // All three connectors count as successes.
            Assert.Equal(3, success.AsArray().Count);
            // hidden is still created, but its style cannot go on a diagram that does not show it,
            // so it adds a separate failure named "hidden (style)".
            Assert.Equal("hidden (style)", (string)reply["results"]["failure"].AsArray().Single()["name"]);

            // A style without a diagramID is stored on the connector itself and reads back with
            // scope EntireModel.
            Assert.Equal("{\"lineColor\":{\"red\":0,\"green\":128,\"blue\":0,\"scope\":\"EntireModel\"}}", Get(addIn, (int)success[1]["id"])["properties"]["style"].ToJsonString());
            // The diagram is opened before the shown connector's style is read. The style then
            // reads back with scope CurrentDiagram, and width is an object holding width and
            // scope.
            addIn.Send("Diagram.Open", $"{{\"diagramIDs\":[{diagram}]}}");
            JsonNode style = Get(addIn, (int)success[0]["id"])["properties"]["style"];
            Assert.Equal((255, 3, "CurrentDiagram"), ((int)style["lineColor"]["red"], (int)style["width"]["width"], (string)style["width"]["scope"]));
        }

        [Fact]
        public void EachBadItemFailsOnItsOwnAndCreatesNothing()
        {
            using var addIn = new AddIn();
            int[] c = Classes(addIn);
            // Each of the first five items has one fault: unknown connectorID 99, unknown source
            // 77, unknown target 77, the unsupported type Message, and no type at all. Only the
            // last item is valid.
            JsonNode reply = addIn.Json("Connector.Create", "{\"connectorInfo\":[" +
                "{\"connectorID\":99,\"name\":\"gone\"}," +
                $"{{\"type\":\"Association\",\"name\":\"badSource\",{Ends(77, c[1])}}}," +
                $"{{\"type\":\"Association\",\"name\":\"badTarget\",{Ends(c[0], 77)}}}," +
                $"{{\"type\":\"Message\",\"name\":\"msg\",{Ends(c[0], c[1])}}}," +
                $"{{\"name\":\"untyped\",{Ends(c[0], c[1])}}}," +
                $"{{\"type\":\"Association\",\"name\":\"good\",{Ends(c[0], c[1])}}}]}}");
            int good = (int)reply["results"]["success"].AsArray().Single()["id"];
            string[] errors = reply["results"]["failure"].AsArray().Select(f => (string)f["error"]).ToArray();
            // The five errors come back in item order, one for each bad item.
            Assert.Equal(5, errors.Length);
            Assert.StartsWith("Invalid connectorID", errors[0]);
            Assert.StartsWith("Invalid elementID", errors[1]);
            // For the bad target, only the presence of id 77 in the message is checked.
            Assert.Contains("77", errors[2]);
            Assert.StartsWith("Invalid (unsupported) type", errors[3]);
            Assert.StartsWith("Failed to create", errors[4]);
            // A has exactly one connector, and several failed items had A as an end, so none of
            // them left a connector row behind.
            Assert.Single(addIn.Json("Element.Get", $"{{\"elementIDs\":[{c[0]}]}}")["elements"][0]["connectors"].AsArray());
            Assert.Equal("good", (string)Get(addIn, good)["properties"]["name"]);
        }
    }
}
