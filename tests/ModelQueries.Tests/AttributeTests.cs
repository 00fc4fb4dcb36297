/*
 * Each test opens a new model through AddIn, adds two classes with Package.Create and
 * Element.Create, then sends Element.CreateAttribute and reads the result back through
 * Element.Get. The same command both adds and updates: an item with an attributeID changes that
 * attribute, and an item without one adds a new attribute. The tests cover the fields that are
 * read back, failures reported per item, positions after an explicit order, and updates that touch
 * only the keys given.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class AttributeTests
    {
        /// <summary>
        /// Two classes, A and B, in a package under the root model package.
        /// </summary>
        private static (int a, int b) Classes(AddIn addIn)
        {
            // Package 1 is taken as the root model package of the new file, and the new package's
            // id becomes the owner of both classes.
            int package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            JsonNode reply = addIn.Json("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"A\",\"owningPackageID\":{package}}},{{\"name\":\"B\",\"owningPackageID\":{package}}}]}}");
            // Successes come back in request order, so entry 0 is A and entry 1 is B.
            return ((int)reply["results"]["success"][0]["id"], (int)reply["results"]["success"][1]["id"]);
        }

        private static JsonArray Attributes(AddIn addIn, int elementId)
        {
            // The tests index this array by position, so they rely on Element.Get listing
            // attributes by their order.
            return addIn.Json("Element.Get", $"{{\"elementIDs\":[{elementId}]}}")["elements"][0]["attributes"].AsArray();
        }

        [Fact]
        public void CreateAttributeAddsAttributesThatGetReadsBack()
        {
            using var addIn = new AddIn();
            var (a, b) = Classes(addIn);
            // The second item gives typeElementID but no type; the check below expects type "B",
            // so the type name is taken from the referenced class.
            JsonNode reply = addIn.Json("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"name\":\"x\",\"type\":\"string\",\"alias\":\"al\",\"description\":\"d\",\"stereotype\":\"s\",\"scope\":\"Public\",\"initialValue\":\"5\",\"multiplicity\":\"0..*\",\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v\"}}]}},{{\"name\":\"y\",\"typeElementID\":{b}}}]}}");
            Assert.Equal(new[] { "x", "y" }, reply["results"]["success"].AsArray().Select(s => (string)s["name"]));

            JsonArray attributes = Attributes(addIn, a);
            JsonNode x = attributes[0];
            Assert.Equal(("x", "string", "al", "d", "s", "Public", "5", "0..*", "v"), ((string)x["name"], (string)x["type"], (string)x["alias"], (string)x["description"], (string)x["stereotype"], (string)x["scope"], (string)x["initialValue"], (string)x["multiplicity"], (string)x["taggedValues"]["t"]["value"]));
            // y was sent second, so its order is 1 after x at 0.
            Assert.Equal(("y", "B", b, 1), ((string)attributes[1]["name"], (string)attributes[1]["type"], (int)attributes[1]["typeElementID"], (int)attributes[1]["order"]));
        }

        [Fact]
        public void EachBadAttributeFailsOnItsOwn()
        {
            using var addIn = new AddIn();
            var (a, _) = Classes(addIn);
            // Four items: one without a name, one with an unknown attributeID, one with an unknown
            // typeElementID and one valid. The nameless item fails with the same attributeID
            // message as the unknown id, and a bad type element is reported as an elementID error.
            // Only "ok" is saved, so a failed item leaves no row and does not stop the items after
            // it.
            JsonNode reply = addIn.Json("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"type\":\"int\"}},{{\"attributeID\":999,\"name\":\"u\"}},{{\"name\":\"w\",\"typeElementID\":999}},{{\"name\":\"ok\"}}]}}");
            Assert.Equal(new[] { "Invalid attributeID is specified.", "Invalid attributeID is specified.", "Invalid elementID is specified." }, reply["results"]["failure"].AsArray().Select(f => (string)f["error"]));
            Assert.Equal("ok", (string)Attributes(addIn, a).Single()["name"]);
        }

        [Fact]
        public void AnExplicitOrderInsertsAndPositionsAreRewrittenAfterwards()
        {
            using var addIn = new AddIn();
            var (a, _) = Classes(addIn);
            JsonNode created = addIn.Json("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"name\":\"x\"}},{{\"name\":\"y\"}},{{\"name\":\"z\"}}]}}");
            int z = (int)created["results"]["success"][2]["id"];

            // w is new and asks for order 0, and existing z is moved to order 1. The expected list
            // w:0, z:1, x:2, y:3 shows the attributes without an explicit order keeping their
            // relative order and being renumbered after the placed ones.
            addIn.Send("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"name\":\"w\",\"order\":0}},{{\"attributeID\":{z},\"order\":1}}]}}");
            JsonArray attributes = Attributes(addIn, a);
            Assert.Equal(new[] { "w:0", "z:1", "x:2", "y:3" }, attributes.Select(x => $"{(string)x["name"]}:{(int)x["order"]}"));
        }

        [Fact]
        public void UpdateChangesOnlyTheGivenKeysAndTypeElementZeroDropsTheTypeLink()
        {
            using var addIn = new AddIn();
            var (a, b) = Classes(addIn);
            int x = addIn.Create("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"name\":\"x\",\"typeElementID\":{b},\"alias\":\"al\",\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v1\"}}]}}]}}");

            // An update reports the attribute's own id as its success. typeElementID 0 removes the
            // type link, so typeElementID is absent below and type is the given "bool". The alias,
            // which the update leaves out, stays "al", and the tag named t has its value replaced
            // (v1 becomes v2) instead of a second t being added.
            Assert.Equal(x, addIn.Create("Element.CreateAttribute", $"{{\"elementID\":{a},\"attributeInfo\":[{{\"attributeID\":{x},\"name\":\"x2\",\"typeElementID\":0,\"type\":\"bool\",\"taggedValues\":[{{\"name\":\"t\",\"value\":\"v2\"}}]}}]}}"));
            JsonNode attribute = Attributes(addIn, a).Single();
            Assert.Equal(("x2", "bool", null, "al", "v2"), ((string)attribute["name"], (string)attribute["type"], (int?)attribute["typeElementID"], (string)attribute["alias"], (string)attribute["taggedValues"]["t"]["value"]));
        }
    }
}
