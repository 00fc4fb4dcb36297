/*
 * Exercises the Message.Create command of an AddIn on sequence and communication diagrams and
 * reads the results back through Diagram.Get. Each test starts a fresh AddIn and a Model fixture,
 * sends JSON requests built by string interpolation, and checks either the reply's results.success
 * and results.failure lists or the diagram's message listing. Ids turns a reply list into ids,
 * Create wraps message items into one request, and Messages picks whichever message list the
 * diagram reply carries, so the same assertions work for both diagram kinds.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Package P with objects X, Y and Z, an association X-Y, and a diagram of the given type
        /// showing the three objects.
        /// </summary>
        private sealed class Model
        {
            /// <summary>
            /// Filled once by the constructor; tests use them as message sources and targets and as
            /// the diagram to send to.
            /// </summary>
            public int Package, X, Y, Z, Association, Diagram;

            /// <summary>
            /// Requests run in dependency order: the package id feeds the objects' owningPackageID,
            /// the object ids feed the association ends and placements, and the diagram id feeds
            /// the placement request.
            /// </summary>
            public Model(AddIn addIn, string diagramType)
            {
                Package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
                // One Element.Create call makes all three objects, and its success list is read in
                // request order, so objects[0] is X, objects[1] is Y and objects[2] is Z.
                int[] objects = Ids(addIn.Json("Element.Create", "{\"elementInfo\":[" + string.Join(",",
                    new[] { "X", "Y", "Z" }.Select(n => $"{{\"name\":\"{n}\",\"type\":\"Object\",\"owningPackageID\":{Package}}}")) + "]}"));
                (X, Y, Z) = (objects[0], objects[1], objects[2]);
                // Only X and Y are linked, so Z has no association; the communication test depends
                // on this to make its X-to-Z message fail.
                Association = addIn.Create("Connector.Create",
                    $"{{\"connectorInfo\":[{{\"type\":\"Association\",\"sourceEnd\":{{\"relatedElementID\":{X}}},\"targetEnd\":{{\"relatedElementID\":{Y}}}}}]}}");
                // diagramType picks the kind under test, such as Sequence, Communication or Class.
                Diagram = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"D\",\"type\":\"{diagramType}\",\"owningPackageID\":{Package}}}]}}");
                // Left edges are 50 + 250 * i, so X sits at 50, Y at 300 and Z at 550, each 80
                // wide and 400 high.
                addIn.Send("Diagram.PlaceElement", $"{{\"diagramID\":{Diagram},\"elementPlacements\":[" + string.Join(",",
                    objects.Select((id, i) => $"{{\"elementID\":{id},\"x\":{50 + 250 * i},\"y\":50,\"width\":80,\"height\":400}}")) + "]}");
            }
        }

        /// <summary>
        /// Indexes results[list] and casts each item's id to int; if a level is missing the indexer
        /// yields null and the call throws rather than returning an empty array.
        /// </summary>
        private static int[] Ids(JsonNode reply, string list = "success")
        {
            return reply["results"][list].AsArray().Select(item => (int)item["id"]).ToArray();
        }

        /// <summary>
        /// All items are joined with commas into one messageInfo array, so they go to the same
        /// diagram in a single request.
        /// </summary>
        private static JsonNode Create(AddIn addIn, int diagramId, params string[] items)
        {
            return addIn.Json("Message.Create", $"{{\"diagramID\":{diagramId},\"messageInfo\":[{string.Join(",", items)}]}}");
        }

        /// <summary>
        /// The messages Diagram.Get lists: a sequence diagram's top-level ones, else the communication ones.
        /// </summary>
        private static JsonNode[] Messages(AddIn addIn, int diagramId)
        {
            JsonNode diagram = addIn.Json("Diagram.Get", $"{{\"diagramIDs\":[{diagramId}]}}")["diagrams"][0];
            // ?. gives null when there is no sequence messages key, and ?? then falls back to
            // communication messages; if neither exists AsArray throws.
            return (diagram["sequence messages"]?["messages and fragments"] ?? diagram["communication messages"]).AsArray().ToArray();
        }

        /// <summary>
        /// Sends a detailed call, a return message from Y to X, and an asynchronous message tied to
        /// an operation of Y, all in one request.
        /// </summary>
        [Fact]
        public void CreateOnASequenceDiagramShowsTheMessagesInOrderWithTheirDetails()
        {
            using var addIn = new AddIn();
            var model = new Model(addIn, "Sequence");
            int operation = addIn.Create("Element.CreateOperation",
                $"{{\"elementID\":{model.Y},\"operationInfo\":[{{\"name\":\"save\",\"returnType\":\"int\",\"parameters\":[{{\"name\":\"x\",\"type\":\"string\"}}]}}]}}");
            int[] ids = Ids(Create(addIn, model.Diagram,
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"ask\",\"arguments\":\"a, b\",\"returnValue\":\"bool\",\"description\":\"first\"}}",
                $"{{\"sourceElementID\":{model.Y},\"targetElementID\":{model.X},\"name\":\"answer\",\"isReturnMessage\":true}}",
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"ignored\",\"operationID\":{operation},\"isAsynchronousMessage\":true}}"));

            JsonNode[] messages = Messages(addIn, model.Diagram);
            Assert.Equal(ids, messages.Select(m => (int)m["connectorID"]));
            // Orders follow the item order of the request: 1, 2, 3.
            Assert.Equal([1, 2, 3], messages.Select(m => (int)m["order in diagram"]));
            // ToJsonString compares the whole text, so key order and the false defaults for the
            // absent isReturnMessage and isAsynchronousMessage are checked too.
            Assert.Equal($"{{\"connectorID\":{ids[0]},\"name\":\"ask\",\"arguments\":\"a, b\",\"return value\":\"bool\",\"description\":\"first\",\"order in diagram\":1," +
                $"\"sender elementID\":{model.X},\"receiver elementID\":{model.Y},\"isReturnMessage\":false,\"isAsynchronousMessage\":false}}", messages[0].ToJsonString());
            Assert.True((bool)messages[1]["isReturnMessage"]);
            Assert.Equal(model.X, (int)messages[1]["receiver elementID"]);
            // The third message's name, arguments and return value come from the operation (save,
            // x, int), not from its own name ignored.
            Assert.Equal(("save", "x", "int", operation, true),
                ((string)messages[2]["name"], (string)messages[2]["arguments"], (string)messages[2]["return value"], (int)messages[2]["related operationID"], (bool)messages[2]["isAsynchronousMessage"]));
        }

        /// <summary>
        /// Sends two messages between X and Y and one between X and Z, which has no association.
        /// </summary>
        [Fact]
        public void CreateOnACommunicationDiagramPutsMessagesOnTheAssociationOnly()
        {
            using var addIn = new AddIn();
            var model = new Model(addIn, "Communication");
            JsonNode reply = Create(addIn, model.Diagram,
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"go\",\"arguments\":\"n\"}}",
                $"{{\"sourceElementID\":{model.Y},\"targetElementID\":{model.X},\"name\":\"done\",\"offsetFromLink\":70}}",
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Z},\"name\":\"lost\"}}");

            // Substring(0, 31) checks only the prefix of the error text; the failing item is the
            // X-to-Z one.
            Assert.Equal("No Association connector exists", ((string)reply["results"]["failure"][0]["error"]).Substring(0, 31));
            JsonNode[] messages = Messages(addIn, model.Diagram);
            Assert.Equal(Ids(reply), messages.Select(m => (int)m["connectorID"]));
            // go gives no offsetFromLink and is expected at 30, while done keeps its 70. The
            // failed item takes no order slot, so the orders are 1 and 2.
            Assert.Equal([("go", 1, model.X, model.Y, 30), ("done", 2, model.Y, model.X, 70)], messages.Select(m =>
                ((string)m["name"], (int)m["order in diagram"], (int)m["sender elementID"], (int)m["receiver elementID"], (int)m["offsetFromLink"])));
            // Both messages are tied to the one X-Y association the Model made.
            Assert.All(messages, m => Assert.Equal(model.Association, (int)m["linked association connectorID"]));
        }

        [Fact]
        public void OrderInsertsOrMovesAMessageAndTheRestAreRenumbered()
        {
            using var addIn = new AddIn();
            var model = new Model(addIn, "Sequence");
            // Builds an X-to-Y item; order is pasted in raw after the name, so it has to start
            // with a comma.
            string New(string name, string order = "") => $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"{name}\"{order}}}";
            int[] first = Ids(Create(addIn, model.Diagram, New("a"), New("b"), New("c")));
            // Inserting head at order 1 moves a, b and c down to orders 2, 3 and 4.
            int inserted = Ids(Create(addIn, model.Diagram, New("head", ",\"order\":1")))[0];
            // An item with connectorID and no endpoints moves that message: c goes from order 4 to
            // 2, which pushes a and b to 3 and 4.
            Create(addIn, model.Diagram, $"{{\"connectorID\":{first[2]},\"order\":2}}");

            JsonNode[] messages = Messages(addIn, model.Diagram);
            // Expected result: head, c, a, b.
            Assert.Equal([inserted, first[2], first[0], first[1]], messages.Select(m => (int)m["connectorID"]));
            Assert.Equal([1, 2, 3, 4], messages.Select(m => (int)m["order in diagram"]));
        }

        [Fact]
        public void CreateRefusesABadDiagramAsAWhole()
        {
            using var addIn = new AddIn();
            var model = new Model(addIn, "Class");
            // A missing diagramID and an unknown one give the same whole-request error string from
            // Send, with no per-item results.
            Assert.Equal("[error]Invalid diagramID is specified.", addIn.Send("Message.Create", "{\"messageInfo\":[]}"));
            Assert.Equal("[error]Invalid diagramID is specified.", addIn.Send("Message.Create", "{\"diagramID\":999,\"messageInfo\":[]}"));
            // A valid diagram of an unsupported kind (Class here) is refused as a whole before any
            // item is handled.
            Assert.Equal("[error]The target diagram type is not supported.",
                addIn.Send("Message.Create", $"{{\"diagramID\":{model.Diagram},\"messageInfo\":[{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y}}}]}}"));
        }

        [Fact]
        public void CreateReportsEachBadItemAndKeepsTheGoodOne()
        {
            using var addIn = new AddIn();
            var model = new Model(addIn, "Sequence");
            // A second diagram of the communication kind, holding one message, so the test can see
            // that a connector from a different diagram is refused.
            int communication = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"C\",\"type\":\"Communication\",\"owningPackageID\":{model.Package}}}]}}");
            int other = Ids(Create(addIn, communication, $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"c\"}}"))[0];

            JsonNode reply = Create(addIn, model.Diagram,
                $"{{\"sourceElementID\":999,\"targetElementID\":{model.Y},\"name\":\"badSource\"}}",
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":999,\"name\":\"badTarget\"}}",
                "{\"connectorID\":999,\"name\":\"unknown\"}",
                $"{{\"connectorID\":{other},\"name\":\"otherKind\"}}",
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"badOperation\",\"operationID\":999}}",
                $"{{\"sourceElementID\":{model.X},\"targetElementID\":{model.Y},\"name\":\"good\"}}");

            Assert.Equal(["good"], reply["results"]["success"].AsArray().Select(s => (string)s["name"]));
            // One failure is listed per bad item, in request order; a bad source and a bad target
            // give different texts, and a connector from the communication diagram counts as a
            // wrong value.
            Assert.Equal(["Invalid elementID is specified.", "There is no element with ID 999.", "Invalid connectorID is specified.",
                "Connector information contains invalid or wrong value(s).", "Invalid operationID is specified."],
                reply["results"]["failure"].AsArray().Select(f => (string)f["error"]));
            // Only good reaches the sequence diagram, and it takes order 1 because none of the
            // failed items used a slot.
            JsonNode only = Assert.Single(Messages(addIn, model.Diagram));
            Assert.Equal(("good", 1), ((string)only["name"], (int)only["order in diagram"]));
            // The communication diagram still holds just its own message c.
            Assert.Equal("c", (string)Messages(addIn, communication).Single()["name"]);
        }
    }
}
