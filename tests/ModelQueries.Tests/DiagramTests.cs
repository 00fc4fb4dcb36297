/*
 * Runs the add-in's Diagram commands end to end. Each test makes a fresh AddIn, builds a small
 * model with Package, Element, Connector and Diagram commands sent as JSON strings, and checks the
 * reply or reads the model back with Diagram.Get. A reply either parses as JSON, whose results
 * split into success and failure lists, or comes back as raw text: empty on success and prefixed
 * with [error] otherwise. ClassModel and SequenceModel build the shared models, and Ids, Get and
 * ConnectorIds pull ids and diagram nodes out of replies. Two tests write diagram style and
 * fragment partitions straight into the repository's SQLite tables.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class DiagramTests
    {
        /// <summary>
        /// Package P with classes A and B, their association and class diagram CD showing both.
        /// </summary>
        private sealed class ClassModel
        {
            /// <summary>
            /// Ids of the model's objects, set by the constructor as each one is created; tests use
            /// them to build requests and to compare replies.
            /// </summary>
            public int Package, A, B, Association, Diagram;

            public ClassModel(AddIn addIn)
            {
                // Owner 1 is the root package, which takes packages but not elements or diagrams,
                // so everything else goes under P.
                Package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
                // Both classes come from one Element.Create call, and the success list keeps
                // request order, so the first id is A and the second is B.
                int[] classes = Ids(addIn.Json("Element.Create",
                    $"{{\"elementInfo\":[{{\"name\":\"A\",\"type\":\"Class\",\"owningPackageID\":{Package}}},{{\"name\":\"B\",\"type\":\"Class\",\"owningPackageID\":{Package}}}]}}"));
                (A, B) = (classes[0], classes[1]);
                Association = addIn.Create("Connector.Create",
                    $"{{\"connectorInfo\":[{{\"name\":\"ab\",\"type\":\"Association\",\"sourceEnd\":{{\"relatedElementID\":{A}}},\"targetEnd\":{{\"relatedElementID\":{B}}}}}]}}");
                Diagram = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"CD\",\"type\":\"Class\",\"owningPackageID\":{Package}}}]}}");
                // A is 100 by 60 and B is 120 by 80, giving areas of 6000 and 9600, which the
                // placement-order test relies on.
                addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{Diagram},\"elementPlacements\":[" +
                    $"{{\"elementID\":{A},\"x\":10,\"y\":20,\"width\":100,\"height\":60}},{{\"elementID\":{B},\"x\":300,\"y\":20,\"width\":120,\"height\":80}}]}}");
            }
        }

        /// <summary>
        /// Reads the id of each item in the named results list, which is success by default or
        /// failure for refused items; it throws if that list is absent from the reply.
        /// </summary>
        private static int[] Ids(JsonNode reply, string list = "success")
        {
            return reply["results"][list].AsArray().Select(item => (int)item["id"]).ToArray();
        }

        private static JsonNode Get(AddIn addIn, int diagramId)
        {
            // Asks for one diagram and returns its first entry, so callers get the diagram node
            // itself rather than the wrapping list.
            return addIn.Json("Diagram.Get", $"{{\"diagramIDs\":[{diagramId}]}}")["diagrams"][0];
        }

        private static int[] ConnectorIds(JsonNode diagram)
        {
            // Gives connector ids in the order the diagram node lists them; an empty array means
            // no connector is shown.
            return diagram["connectors"].AsArray().Select(c => (int)c["connectorID"]).ToArray();
        }

        [Fact]
        public void CreateMakesDiagramsUnderAPackageAndAnElementAndUpdatesOne()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // Seq is owned by the package and Inner by class A, so both owner kinds are covered in
            // one request.
            int[] ids = Ids(addIn.Json("Diagram.Create", "{\"diagramInfo\":[" +
                $"{{\"name\":\"Seq\",\"type\":\"Sequence\",\"description\":\"d\",\"owningPackageID\":{model.Package}}}," +
                $"{{\"name\":\"Inner\",\"type\":\"Communication\",\"owningElementID\":{model.A}}}]}}"));
            // Passing diagramID makes the same command update Seq; only the name is given, so the
            // type and description must survive.
            addIn.Send("Diagram.Create", $"{{\"diagramInfo\":[{{\"diagramID\":{ids[0]},\"name\":\"Seq2\"}}]}}");

            JsonNode[] read = addIn.Json("Diagram.Get", $"{{\"diagramIDs\":[{ids[0]},{ids[1]}]}}")["diagrams"].AsArray().Select(d => d["properties"]).ToArray();
            Assert.Equal(("Seq2", "Sequence", "d", model.Package), ((string)read[0]["name"], (string)read[0]["type"], (string)read[0]["description"], (int)read[0]["owning PackageID"]));
            // A package-owned diagram reports no owning element key at all, rather than a zero.
            Assert.Null(read[0]["owning ElementID"]);
            // Inner is owned by A but still reports A's package P as its owning package.
            Assert.Equal(("Communication", model.Package, model.A), ((string)read[1]["type"], (int)read[1]["owning PackageID"], (int)read[1]["owning ElementID"]));
        }

        [Fact]
        public void CreateReportsEachBadItemAndKeepsTheGoodOne()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // One good item and five bad ones, each bad in a different way: root owner, unknown
            // package, unknown type, unknown owning element, and an update of an unknown diagram.
            JsonNode reply = addIn.Json("Diagram.Create", "{\"diagramInfo\":[" +
                $"{{\"name\":\"Good\",\"type\":\"Class\",\"owningPackageID\":{model.Package}}}," +
                "{\"name\":\"Root\",\"type\":\"Class\",\"owningPackageID\":1}," +
                "{\"name\":\"NoPackage\",\"type\":\"Class\",\"owningPackageID\":999}," +
                $"{{\"name\":\"Odd\",\"type\":\"Nonsense\",\"owningPackageID\":{model.Package}}}," +
                "{\"name\":\"NoElement\",\"type\":\"Class\",\"owningElementID\":999}," +
                "{\"diagramID\":999,\"name\":\"Gone\"}]}");

            Assert.Equal(["Good"], reply["results"]["success"].AsArray().Select(s => (string)s["name"]));
            // Failures keep request order, so errors[0] belongs to Root and errors[4] belongs to
            // Gone.
            string[] errors = reply["results"]["failure"].AsArray().Select(f => (string)f["error"]).ToArray();
            Assert.StartsWith("Elements and diagrams cannot be created directly under the Root packages", errors[0]);
            Assert.Equal("Invalid packageID is specified.", errors[1]);
            Assert.StartsWith("Invalid (unsupported) type is specified.", errors[2]);
            Assert.Equal("Invalid elementID is specified.", errors[3]);
            Assert.Equal("Invalid diagramID is specified.", errors[4]);
            // The good diagram takes the id right after CD, the last diagram the model made.
            Assert.Equal([model.Diagram + 1], Ids(reply));
        }

        [Fact]
        public void GetShowsPropertiesPositionsAndVisibleConnectorsAndOnlyReportsIdsWhenNoneIsFound()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // 999 was never created; the reply leaves it out of diagrams instead of failing the
            // whole call.
            JsonNode diagrams = addIn.Json("Diagram.Get", $"{{\"diagramIDs\":[{model.Diagram},999]}}")["diagrams"];

            JsonNode diagram = Assert.Single(diagrams.AsArray());
            Assert.Equal("CD", (string)diagram["properties"]["name"]);
            JsonNode b = diagram["elements"].AsArray().Single(e => (int)e["elementID"] == model.B);
            // The position object echoes B's placement from ClassModel in x, y, width, height
            // order.
            Assert.Equal("{\"x\":300,\"y\":20,\"width\":120,\"height\":80}", b["position in the current diagram"].ToJsonString());
            Assert.Equal([model.Association], ConnectorIds(diagram));
            // A connector with no bending points set is reported with the Custom routing style.
            Assert.Equal("Custom", (string)diagram["connectors"][0]["path and style in diagram"]["routingStyle"]);
            // With the diagram's DLKO=1 option a connector to an element off the diagram stays out.
            int c = addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"C\",\"type\":\"Class\",\"owningPackageID\":{model.Package}}}]}}");
            addIn.Send("Connector.Create", $"{{\"connectorInfo\":[{{\"type\":\"Association\",\"sourceEnd\":{{\"relatedElementID\":{model.A}}},\"targetEnd\":{{\"relatedElementID\":{c}}}}}]}}");
            // The repository connection string serves as the SQLite data source, so the test can
            // write StyleEx straight into t_diagram.
            using (var connection = new SQLiteConnection("Data Source=" + addIn.Repository.ConnectionString))
            {
                connection.Open();
                using var update = new SQLiteCommand("UPDATE t_diagram SET StyleEx = 'DLKO=1;' WHERE Diagram_ID = @id", connection);
                update.Parameters.AddWithValue("@id", model.Diagram);
                update.ExecuteNonQuery();
            }
            Assert.Equal([model.Association], ConnectorIds(Get(addIn, model.Diagram)));

            // When every requested id is missing, the reply becomes a plain results object with
            // the ids listed under failure.
            JsonNode missing = addIn.Json("Diagram.Get", "{\"diagramIDs\":[999]}");
            Assert.Equal([999], Ids(missing, "failure"));
            // Commands that take a single diagramID answer a missing diagram with a raw error
            // string.
            Assert.Equal("[error]Invalid diagramID is specified.", addIn.Send("Diagram.SelectElement", "{\"diagramID\":999,\"elementID\":1}"));
        }

        /// <summary>
        /// Sequence diagram SD with messages m1 to m{count} between two lifelines (message n at y
        /// -(100 + 40 n)) and the named fragments at y with height, each 10 inside the one before.
        /// </summary>
        private static (int Diagram, int[] Fragments, int[] Messages) SequenceModel(AddIn addIn, int count, params (string Name, int Y, int Height)[] fragments)
        {
            // Each call makes its own package P, so this model stands apart from ClassModel.
            int package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            // Ids come back in request order: e[0] and e[1] are lifelines L1 and L2, and e[2]
            // onward are the fragments in the order they were given.
            int[] e = Ids(addIn.Json("Element.Create", "{\"elementInfo\":[" + string.Join(",",
                new[] { ("L1", "Sequence"), ("L2", "Sequence") }.Concat(fragments.Select(f => (f.Name, "InteractionFragment")))
                .Select(x => $"{{\"name\":\"{x.Item1}\",\"type\":\"{x.Item2}\",\"owningPackageID\":{package}}}")) + "]}"));
            int diagram = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"SD\",\"type\":\"Sequence\",\"owningPackageID\":{package}}}]}}");
            addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{diagram},\"elementPlacements\":[" +
                $"{{\"elementID\":{e[0]},\"x\":50,\"y\":50,\"width\":80,\"height\":400}},{{\"elementID\":{e[1]},\"x\":300,\"y\":50,\"width\":80,\"height\":400}}]}}");
            // Messages m1 to m{count} all run from L1 to L2; per the summary, message n sits at y
            // -(100 + 40 n), so m1 is at -140 and m4 is at -260.
            int[] m = Ids(addIn.Json("Message.Create", $"{{\"diagramID\":{diagram},\"messageInfo\":[" + string.Join(",",
                Enumerable.Range(1, count).Select(n => $"{{\"sourceElementID\":{e[0]},\"targetElementID\":{e[1]},\"name\":\"m{n}\"}}")) + "]}"));
            // Fragment i gets x 20 + 10 i and width 400 - 20 i. For example, i = 1 gives x 30 and
            // width 380, which is ten in from the first fragment on each side. Fragments are
            // placed only after the messages exist.
            addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{diagram},\"elementPlacements\":[" + string.Join(",", fragments.Select((f, i) =>
                $"{{\"elementID\":{e[2 + i]},\"x\":{20 + 10 * i},\"y\":{f.Y},\"width\":{400 - 20 * i},\"height\":{f.Height}}}")) + "]}");
            // Returns the fragment ids without the two lifelines, in the order of the fragments
            // argument.
            return (diagram, e.Skip(2).ToArray(), m);
        }

        [Fact]
        public void GetListsSequenceMessagesAndCombinedFragmentsInDiagramOrder()
        {
            using var addIn = new AddIn();
            // The outer fragment frames m2 to m4, the inner one only m3.
            (int diagram, int[] f, int[] m) = SequenceModel(addIn, 4, ("Outer", 160, 140), ("Inner", 200, 40));

            // Outer at 160 with height 140 spans -160 to -300, taking m2 (-180), m3 (-220) and m4
            // (-260). Inner at 200 with height 40 spans -200 to -240, taking only m3.
            JsonNode read = Get(addIn, diagram);
            // A sequence diagram fills only the sequence messages key.
            Assert.Null(read["communication messages"]);
            JsonNode top = read["sequence messages"]["messages and fragments"];
            // The top level holds m1, which lies above Outer, and Outer itself.
            Assert.Equal(2, top.AsArray().Count);
            // order in diagram counts from 1.
            Assert.Equal((m[0], 1), ((int)top[0]["connectorID"], (int)top[0]["order in diagram"]));
            // A fragment with no partitions is reported with kind alt and, as the next line
            // expects, a single operand.
            Assert.Equal(("alt", "Outer", f[0]), ((string)top[1]["kind"], (string)top[1]["name"], (int)top[1]["elementID"]));
            JsonNode outer = Assert.Single(top[1]["operands"].AsArray())["messages and fragments"];
            // Entries are either messages, keyed by connectorID, or fragments, keyed by elementID;
            // Inner sits between m2 and m4 by its position.
            Assert.Equal([m[1], f[1], m[3]], outer.AsArray().Select(x => (int)(x["connectorID"] ?? x["elementID"])));
            JsonNode inner = Assert.Single(outer[1]["operands"].AsArray())["messages and fragments"];
            Assert.Equal([m[2]], inner.AsArray().Select(x => (int)x["connectorID"]));
        }

        [Fact]
        public void GetPutsMessagesInTheOperandBandTheyLieInAndTheLastBandRunsToTheFrameBottom()
        {
            using var addIn = new AddIn();
            // F spans -120..-240 and the messages lie at -140, -180 and -220.
            (int diagram, int[] f, int[] m) = SequenceModel(addIn, 3, ("F", 120, 120));
            // Partitions for fragment F are inserted straight into t_objectpartitions, in band
            // order from the top.
            using var connection = new SQLiteConnection("Data Source=" + addIn.Repository.ConnectionString);
            connection.Open();
            foreach ((string name, int size) in new[] { ("[x>0]", 40), ("[else]", 20) })
            {
                using var insert = new SQLiteCommand("INSERT INTO t_objectpartitions (Object_ID, Name, Size) VALUES (@id, @name, @size)", connection);
                insert.Parameters.AddRange([new("@id", f[0]), new("@name", name), new("@size", size)]);
                insert.ExecuteNonQuery();
            }

            // F spans -120 to -240. [x>0] (size 40) covers -120 to -160 and takes m1 at -140.
            // [else] (size 20) would end at -180, but as the last band it runs to -240 and takes
            // m2 and m3.
            JsonNode fragment = Assert.Single(Get(addIn, diagram)["sequence messages"]["messages and fragments"].AsArray());
            // Each operand is reduced to its name and a comma-joined list of message ids, so all
            // operands are compared at once.
            Assert.Equal([("[x>0]", $"{m[0]}"), ("[else]", $"{m[1]},{m[2]}")], fragment["operands"].AsArray().Select(operand =>
                ((string)operand["name"], string.Join(",", operand["messages and fragments"].AsArray().Select(x => (int)x["connectorID"])))));
        }

        [Fact]
        public void OpenAndReloadAnswerEachIdAndOpenLeavesTheDiagramOpen()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // Both commands share the request shape and the success and failure split.
            foreach (string command in new[] { "Diagram.Open", "Diagram.Reload" })
            {
                JsonNode reply = addIn.Json(command, $"{{\"diagramIDs\":[{model.Diagram},999]}}");
                Assert.Equal([model.Diagram], Ids(reply));
                Assert.Equal([999], Ids(reply, "failure"));
            }
            // After Open, CD is listed as the first opened diagram.
            Assert.Equal(model.Diagram, (int)addIn.Json("UI.OpenedDiagrams")["properties"][0]["diagramID"]);
        }

        [Fact]
        public void GetImageGivesAPngAndClosesOnlyADiagramItOpened()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // Other is never opened explicitly, so GetImage has to open it in order to render it.
            int other = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"Other\",\"type\":\"Class\",\"owningPackageID\":{model.Package}}}]}}");
            addIn.Send("Diagram.Open", $"{{\"diagramIDs\":[{model.Diagram}]}}");

            foreach (int id in new[] { model.Diagram, other })
            {
                // A successful reply is the text [image] followed by Base64 data.
                string reply = addIn.Send("Diagram.GetImage", $"{{\"diagramID\":{id}}}");
                Assert.StartsWith("[image]", reply);
                // Substring(7) drops the seven-character [image] prefix; the first four decoded
                // bytes must be the start of the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(reply.Substring(7)).Take(4));
            }
            // Only CD remains open: Other was closed again after its image, while CD, which was
            // opened beforehand, stays open.
            Assert.Equal([model.Diagram], addIn.Json("UI.OpenedDiagrams")["properties"].AsArray().Select(d => (int)d["diagramID"]));
        }

        [Fact]
        public void PlaceElementMovesOrAddsElementsAndOrdersObjectsBySize()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            int c = addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"C\",\"type\":\"Class\",\"owningPackageID\":{model.Package}}}]}}");
            // A gives only x and keeps its stored y, width and height; C is new to the diagram;
            // the third item has no height.
            JsonNode reply = addIn.Json("Diagram.PlaceElement", $"{{\"diagramID\":{model.Diagram},\"elementPlacements\":[" +
                $"{{\"elementID\":{model.A},\"x\":15}}," +
                $"{{\"elementID\":{c},\"x\":500,\"y\":40,\"width\":20,\"height\":20}}," +
                $"{{\"elementID\":{c + 1},\"x\":1,\"y\":1,\"width\":1}}]}}");

            // Only the first two items succeed, and the incomplete one lands in failure.
            Assert.Equal([model.A, c], Ids(reply));
            Assert.Equal("[error]Required data (parameter) is missing", (string)reply["results"]["failure"][0]["error"]);
            JsonNode[] elements = Get(addIn, model.Diagram)["elements"].AsArray().ToArray();
            Assert.Equal("{\"x\":15,\"y\":20,\"width\":100,\"height\":60}", elements.Single(x => (int)x["elementID"] == model.A)["position in the current diagram"].ToJsonString());
            Assert.Equal("{\"x\":500,\"y\":40,\"width\":20,\"height\":20}", elements.Single(x => (int)x["elementID"] == c)["position in the current diagram"].ToJsonString());
            // Smallest first: C (400), A (6000), B (9600).
            Assert.Equal([c, model.A, model.B],
                addIn.Repository.GetDiagramByID(model.Diagram).DiagramObjects.Cast<EA.DiagramObject>().Select(o => o.ElementID));
        }

        [Fact]
        public void SelectElementAnswersWhetherTheElementIsShown()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // An empty reply means the element is shown. P exists but is not on CD, and leaving
            // out elementID gives the missing-parameter error.
            Assert.Equal("", addIn.Send("Diagram.SelectElement", $"{{\"diagramID\":{model.Diagram},\"elementID\":{model.A}}}"));
            Assert.Equal("[error]Specified element is not in the diagram.", addIn.Send("Diagram.SelectElement", $"{{\"diagramID\":{model.Diagram},\"elementID\":{model.Package}}}"));
            Assert.Equal("[error]Required data (parameter) is missing", addIn.Send("Diagram.SelectElement", $"{{\"diagramID\":{model.Diagram}}}"));
        }

        [Fact]
        public void RemoveElementTakesElementsOffTheDiagramOnly()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // P exists but is not on CD, so it is refused while B is taken off.
            JsonNode reply = addIn.Json("Diagram.RemoveElement", $"{{\"diagramID\":{model.Diagram},\"elementIDs\":[{model.B},{model.Package}]}}");

            Assert.Equal([model.B], Ids(reply));
            Assert.Equal([model.Package], Ids(reply, "failure"));
            JsonNode diagram = Get(addIn, model.Diagram);
            Assert.Equal([model.A], diagram["elements"].AsArray().Select(x => (int)x["elementID"]));
            // With B gone, the association from A to B is no longer listed among the diagram's
            // connectors.
            Assert.Empty(ConnectorIds(diagram));
            // Removal leaves B in the model, still readable by name.
            Assert.Equal("B", (string)addIn.Json("Element.Get", $"{{\"elementIDs\":[{model.B}]}}")["elements"][0]["properties"]["name"]);
        }

        [Fact]
        public void SetBendingPointsStoresStyleAndPathAndIsRefusedOnSequenceDiagrams()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // Three items: a valid one with a style and two points, an unknown connector, and an
            // empty object.
            JsonNode reply = addIn.Json("Diagram.SetBendingPoints", $"{{\"diagramID\":{model.Diagram},\"layoutInfo\":[" +
                $"{{\"connectorID\":{model.Association},\"routingStyle\":\"OrthogonalSquare\",\"path\":[{{\"x\":200,\"y\":50}},{{\"x\":250,\"y\":60}}]}}," +
                "{\"connectorID\":999},{}]}");

            Assert.Equal([model.Association], Ids(reply));
            // The empty item has no connectorID and is reported with id 0.
            Assert.Equal([999, 0], Ids(reply, "failure"));
            // The stored style and path come back in the same shape they were sent.
            Assert.Equal("{\"routingStyle\":\"OrthogonalSquare\",\"path\":[{\"x\":200,\"y\":50},{\"x\":250,\"y\":60}]}",
                Get(addIn, model.Diagram)["connectors"][0]["path and style in diagram"].ToJsonString());

            int sequence = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"SD\",\"type\":\"Sequence\",\"owningPackageID\":{model.Package}}}]}}");
            // Sequence diagrams refuse both layout commands outright, even when the lists are
            // empty.
            Assert.Equal("[error]The target diagram type is not supported.", addIn.Send("Diagram.SetBendingPoints", $"{{\"diagramID\":{sequence},\"layoutInfo\":[]}}"));
            Assert.Equal("[error]The target diagram type is not supported.", addIn.Send("Diagram.ChangeConnectorsVisibility", $"{{\"diagramID\":{sequence},\"showHide\":true,\"connectorIDs\":[]}}"));
        }

        [Fact]
        public void ChangeConnectorsVisibilityHidesOnFalseAndShowsOnTrue()
        {
            using var addIn = new AddIn();
            var model = new ClassModel(addIn);
            // Wraps the data in a request for CD, so each call only varies showHide and
            // connectorIDs.
            string Change(string data) => addIn.Send("Diagram.ChangeConnectorsVisibility", $"{{\"diagramID\":{model.Diagram},{data}}}");

            // The error names only 999, yet the association in the same list is still hidden, as
            // the next assertion shows.
            Assert.Equal("[error]Invalid connectorID is specified. connectorID 999: not found in the diagram",
                Change($"\"showHide\":false,\"connectorIDs\":[{model.Association},999]"));
            Assert.Empty(ConnectorIds(Get(addIn, model.Diagram)));
            Assert.Equal("", Change($"\"showHide\":true,\"connectorIDs\":[{model.Association}]"));
            Assert.Equal([model.Association], ConnectorIds(Get(addIn, model.Diagram)));
            // Leaving out showHide is a missing-parameter error rather than falling back to a
            // default.
            Assert.Equal("[error]Required data (parameter) is missing", Change($"\"connectorIDs\":[{model.Association}]"));
        }
    }
}
