/*
 * Exercises Element.CreateOperation and reads the results back through Element.Get, with each test
 * building its own model in a fresh AddIn. Classes supplies two class ids under a new package,
 * Operations pulls one element's operations array, and Parameters flattens an operation's
 * parameters into text that can be compared. The tests cover creating operations with parameters
 * and tagged values, reporting each bad item separately, updating an existing operation by
 * operationID, and how explicit order values shift the other operations.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class OperationTests
    {
        /// <summary>
        /// Two classes, A and B, in a package under the root model package.
        /// </summary>
        private static (int a, int b) Classes(AddIn addIn)
        {
            // Owning package 1 is the root model package; Create answers the id of the new package
            // P, which then owns both classes.
            int package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"A\",\"owningPackageID\":{package}}},{{\"name\":\"B\",\"owningPackageID\":{package}}}]}}");
            // The ids are taken by position, so this relies on success entries keeping the request
            // order: index 0 is A and index 1 is B.
            return ((int)reply["results"]["success"][0]["id"], (int)reply["results"]["success"][1]["id"]);
        }

        private static JsonArray Operations(AddIn addIn, int elementId)
        {
            // Only one element id is requested, so its operations sit under elements[0].
            return addIn.Json("Element.Get", $"{{\"elementIDs\":[{elementId}]}}")["elements"][0]["operations"].AsArray();
        }

        private static string Parameters(JsonNode operation)
        {
            // Each parameter becomes order:name:type:typeElementID:description, and a missing key
            // turns into an empty field; for example, a parameter typed only by name gives
            // 0:p1:int::pd.
            return string.Join(", ", operation["parameters"].AsArray().Select(p => $"{(int)p["order"]}:{(string)p["name"]}:{(string)p["type"]}:{(int?)p["elementID of type"]}:{(string)p["description"]}"));
        }

        [Fact]
        public void CreateOperationAddsOperationsWithParametersThatGetReadsBack()
        {
            using var addIn = new AddIn();
            var (a, b) = Classes(addIn);
            // run sets a plain return type, two parameters (one typed by name, one by class B's
            // id) and a tagged value; stop's return type is given only as B's element id.
            JsonNode reply = addIn.Json("Element.CreateOperation", $"{{\"elementID\":{a},\"operationInfo\":[{{\"name\":\"run\",\"returnType\":\"int\",\"alias\":\"al\",\"description\":\"d\",\"stereotype\":\"s\",\"scope\":\"Protected\",\"parameters\":[{{\"name\":\"p1\",\"type\":\"int\",\"description\":\"pd\"}},{{\"name\":\"p2\",\"typeElementID\":{b}}}],\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v\"}}]}},{{\"name\":\"stop\",\"returnTypeElementID\":{b}}}]}}");
            Assert.Equal(new[] { "run", "stop" }, reply["results"]["success"].AsArray().Select(s => (string)s["name"]));
            // When every item succeeds, the reply has no failure key at all, not an empty array.
            Assert.Null(reply["results"]["failure"]);

            JsonArray operations = Operations(addIn, a);
            JsonNode run = operations[0];
            Assert.Equal(("run", "int", "al", "d", "s", "Protected", "v"), ((string)run["name"], (string)run["return value type"], (string)run["alias"], (string)run["description"], (string)run["stereotype"], (string)run["scope"], (string)run["taggedValues"]["t"]["value"]));
            // Parameters get orders 0 and 1 in request order, and p2 reads back the type name B
            // from its typeElementID even though the request gave no type string.
            Assert.Equal($"0:p1:int::pd, 1:p2:B:{b}:", Parameters(run));
            // A return type given by element id reads back both as the class name and as that id.
            Assert.Equal(("stop", "B", b), ((string)operations[1]["name"], (string)operations[1]["return value type"], (int)operations[1]["elementID of return value type"]));
        }

        [Fact]
        public void EachBadOperationOrParameterFailsOnItsOwn()
        {
            using var addIn = new AddIn();
            var (a, _) = Classes(addIn);
            // Four operations: one with neither name nor operationID, one with an unknown
            // operationID, one with an unknown return type element, and ok, whose parameter p
            // names an unknown type element and whose parameter q asks for order 3 while ok has no
            // parameters yet.
            JsonNode reply = addIn.Json("Element.CreateOperation", $"{{\"elementID\":{a},\"operationInfo\":[{{\"returnType\":\"int\"}},{{\"operationID\":999,\"name\":\"u\"}},{{\"name\":\"w\",\"returnTypeElementID\":999}},{{\"name\":\"ok\",\"parameters\":[{{\"name\":\"p\",\"typeElementID\":999}},{{\"order\":3,\"name\":\"q\"}}]}}]}}");
            // Each bad operation or parameter yields its own failure, in request order; the
            // nameless operation without an operationID is reported with the operationID message.
            Assert.Equal(new[] { "Invalid operationID is specified.", "Invalid operationID is specified.", "Invalid elementID is specified.", "Invalid elementID is specified.", "Specified parameter is invalid or parameter is not passed." }, reply["results"]["failure"].AsArray().Select(f => (string)f["error"]));
            JsonNode ok = Operations(addIn, a).Single();
            // ok is still created even though both of its parameters failed, so it is left with
            // none.
            Assert.Equal(("ok", ""), ((string)ok["name"], Parameters(ok)));
        }

        [Fact]
        public void UpdateChangesGivenKeysAndParametersByTheirOrder()
        {
            using var addIn = new AddIn();
            var (a, b) = Classes(addIn);
            int run = addIn.Create("Element.CreateOperation", $"{{\"elementID\":{a},\"operationInfo\":[{{\"name\":\"run\",\"returnTypeElementID\":{b},\"alias\":\"al\",\"parameters\":[{{\"name\":\"p1\",\"type\":\"int\",\"description\":\"pd\"}},{{\"name\":\"p2\",\"typeElementID\":{b}}}]}}]}}");

            // Resending with operationID updates run and answers the same id. returnTypeElementID
            // 0 drops the class link so that returnType bool takes over. A parameter given an
            // order is changed in place at that position, and one without an order is appended.
            Assert.Equal(run, addIn.Create("Element.CreateOperation", $"{{\"elementID\":{a},\"operationInfo\":[{{\"operationID\":{run},\"returnTypeElementID\":0,\"returnType\":\"bool\",\"parameters\":[{{\"order\":0,\"name\":\"q1\"}},{{\"order\":1,\"typeElementID\":0,\"type\":\"string\"}},{{\"name\":\"p3\"}}]}}]}}"));
            JsonNode operation = Operations(addIn, a).Single();
            // Keys the update leaves out, such as name and alias, keep their earlier values.
            Assert.Equal(("run", "bool", null, "al"), ((string)operation["name"], (string)operation["return value type"], (int?)operation["elementID of return value type"], (string)operation["alias"]));
            // Worked through: order 0 takes the name q1 but keeps int and pd, order 1 loses B's id
            // and becomes string while keeping p2, and p3 is appended at order 2 with an empty
            // type and description.
            Assert.Equal("0:q1:int::pd, 1:p2:string::, 2:p3:::", Parameters(operation));
        }

        [Fact]
        public void AnExplicitOrderInsertsAndPositionsAreRewrittenAfterwards()
        {
            using var addIn = new AddIn();
            var (a, _) = Classes(addIn);
            JsonNode created = addIn.Json("Element.CreateOperation", $"{{\"elementID\":{a},\"operationInfo\":[{{\"name\":\"x\"}},{{\"name\":\"y\"}},{{\"name\":\"z\"}}]}}");
            int z = (int)created["results"]["success"][2]["id"];

            // w is inserted at order 0, which pushes x, y and z down; z is then moved to order 1.
            addIn.Send("Element.CreateOperation", $"{{\"elementID\":{a},\"operationInfo\":[{{\"name\":\"w\",\"order\":0}},{{\"operationID\":{z},\"order\":1}}]}}");
            // Orders are renumbered from 0 afterwards: x, y, z at 0, 1, 2 end as w 0, z 1, x 2, y
            // 3.
            Assert.Equal(new[] { "w:0", "z:1", "x:2", "y:3" }, Operations(addIn, a).Select(o => $"{(string)o["name"]}:{(int)o["order"]}"));
        }
    }
}
