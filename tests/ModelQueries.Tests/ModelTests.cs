/*
 * Exercises the Model.FindElementsByName, FindPackagesByName, FindByGuid and Delete commands of an
 * AddIn. Each test builds a small model through Package.Create, Element.Create and related
 * commands, then checks replies either as JsonNode trees from Json or as raw error strings from
 * Send. Ids pulls one integer key out of each entry of a list, and MakeModel returns [package,
 * Engine, EngineControl, Wheel], which the tests unpack by position. The find tests expect matches
 * in creation order, and the delete tests check the per-item success and failure lists and then
 * read the model back through the Get commands.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Takes the list node itself and a key name, because find replies carry elementID or
        /// packageID and delete replies carry id.
        /// </summary>
        private static int[] Ids(JsonNode list, string key)
        {
            return list.AsArray().Select(entry => (int)entry[key]).ToArray();
        }

        /// <summary>
        /// Package P under the root, holding Engine (Class, stereotype block), EngineControl
        /// (Component) and Wheel (Class); answers the ids of P and the three elements.
        /// </summary>
        private static int[] MakeModel(AddIn addIn)
        {
            // owningPackageID 1 is the root; the delete test expects it to be named Model and
            // refuses to delete it.
            int package = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            // Takes results.success, whose entries are read in request order: Engine,
            // EngineControl, Wheel.
            JsonNode elements = addIn.Json("Element.Create", "{\"elementInfo\":[" +
                $"{{\"name\":\"Engine\",\"type\":\"Class\",\"stereotypes\":\"block\",\"owningPackageID\":{package}}}," +
                $"{{\"name\":\"EngineControl\",\"type\":\"Component\",\"owningPackageID\":{package}}}," +
                $"{{\"name\":\"Wheel\",\"type\":\"Class\",\"owningPackageID\":{package}}}]}}")["results"]["success"];
            // Puts the package id first, so index 0 is P and indexes 1 to 3 are the elements.
            return new[] { package }.Concat(Ids(elements, "id")).ToArray();
        }

        [Fact]
        public void FindElementsByNameMatchesNameTypeAndStereotype()
        {
            using var addIn = new AddIn();
            int[] ids = MakeModel(addIn);
            int engine = ids[1], control = ids[2], wheel = ids[3];

            // Exact match is the default: Engine does not match EngineControl.
            Assert.Equal(new[] { engine }, Ids(addIn.Json("Model.FindElementsByName", "{\"name\":\"Engine\"}")["elements"], "elementID"));
            // With exactMatch false, Engine also matches EngineControl.
            Assert.Equal(new[] { engine, control }, Ids(addIn.Json("Model.FindElementsByName", "{\"name\":\"Engine\",\"exactMatch\":false}")["elements"], "elementID"));
            // A type alone is enough as a criterion and picks both classes.
            Assert.Equal(new[] { engine, wheel }, Ids(addIn.Json("Model.FindElementsByName", "{\"type\":\"Class\"}")["elements"], "elementID"));
            Assert.Equal(new[] { engine }, Ids(addIn.Json("Model.FindElementsByName", "{\"stereotype\":\"block\"}")["elements"], "elementID"));
            // Criteria combine: partial Eng matches Engine and EngineControl, and type Component
            // leaves only EngineControl.
            Assert.Equal(new[] { control }, Ids(addIn.Json("Model.FindElementsByName", "{\"name\":\"Eng\",\"type\":\"Component\",\"exactMatch\":false}")["elements"], "elementID"));
        }

        [Fact]
        public void FindElementsByNameNeedsACriterionAndAMatch()
        {
            using var addIn = new AddIn();
            MakeModel(addIn);
            // A name of blanks and an empty type both count as no criterion.
            Assert.Equal("[error]Required data (parameter) is missing", addIn.Send("Model.FindElementsByName", "{\"name\":\"  \",\"type\":\"\"}"));
            // Eng matches no whole name, so the reply is an error string, not an empty list.
            Assert.Equal("[error]There is no matched item in the model.", addIn.Send("Model.FindElementsByName", "{\"name\":\"Eng\"}"));
        }

        [Fact]
        public void FindPackagesByNameMatchesWholeOrPartOfTheName()
        {
            using var addIn = new AddIn();
            int a = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"A\",\"owningPackageID\":1}]}");
            // AB is nested in A, so a partial search on A finds both.
            int ab = addIn.Create("Package.Create", $"{{\"packageInfo\":[{{\"name\":\"AB\",\"owningPackageID\":{a}}}]}}");

            Assert.Equal(new[] { a }, Ids(addIn.Json("Model.FindPackagesByName", "{\"name\":\"A\"}")["packages"], "packageID"));
            JsonNode partial = addIn.Json("Model.FindPackagesByName", "{\"name\":\"A\",\"exactMatch\":false}")["packages"];
            Assert.Equal(new[] { a, ab }, Ids(partial, "packageID"));
            // The path starts at the root name Model and follows the nesting.
            Assert.Equal("/Model/A/AB", (string)partial[1]["path"]);
            // exactMatch by itself is not a criterion.
            Assert.Equal("[error]Required data (parameter) is missing", addIn.Send("Model.FindPackagesByName", "{\"exactMatch\":false}"));
        }

        [Fact]
        public void FindByGuidNamesEachItemAndFailsOnOneUnknownGuid()
        {
            using var addIn = new AddIn();
            int[] ids = MakeModel(addIn);
            // GUIDs are read straight from the Repository, since no command here returns them.
            string packageGuid = addIn.Repository.GetPackageByID(ids[0]).PackageGUID;
            string elementGuid = addIn.Repository.GetElementByID(ids[1]).ElementGUID;

            // The reply is an object keyed by each requested GUID.
            JsonNode found = addIn.Json("Model.FindByGuid", $"{{\"guid\":[\"{packageGuid}\",\"{elementGuid}\"]}}");
            Assert.Equal("Package", (string)found[packageGuid]["type"]);
            Assert.Equal(ids[0], (int)found[packageGuid]["id"]);
            Assert.Equal("Engine", (string)found[elementGuid]["name"]);
            Assert.Equal("Element", (string)found[elementGuid]["type"]);
            // When any listed GUID finds no item, the whole request fails with one error string,
            // even though the first GUID matched.
            Assert.Equal("[error]There is no matched item in the model.",
                addIn.Send("Model.FindByGuid", $"{{\"guid\":[\"{elementGuid}\",\"{{00000000-0000-0000-0000-000000000000}}\"]}}"));
        }

        [Fact]
        public void DeleteRemovesEachKindOfItem()
        {
            using var addIn = new AddIn();
            int[] ids = MakeModel(addIn);
            int package = ids[0], engine = ids[1], control = ids[2], wheel = ids[3];
            // Sets up one tagged value each on a package, an attribute, an operation and a
            // connector, so that every tagged-value type can be deleted.
            int sub = addIn.Create("Package.Create", $"{{\"packageInfo\":[{{\"name\":\"Sub\",\"owningPackageID\":{package},\"taggedValues\":[{{\"name\":\"pt\",\"value\":\"1\"}}]}}]}}");
            int diagram = addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"D\",\"type\":\"Logical\",\"owningPackageID\":{package}}}]}}");
            int attribute = addIn.Create("Element.CreateAttribute", $"{{\"elementID\":{engine},\"attributeInfo\":[{{\"name\":\"a\",\"type\":\"int\",\"taggedValues\":[{{\"name\":\"at\",\"value\":\"1\"}}]}}]}}");
            int operation = addIn.Create("Element.CreateOperation", $"{{\"elementID\":{engine},\"operationInfo\":[{{\"name\":\"op\",\"parameters\":[{{\"name\":\"x\",\"type\":\"int\"}}],\"taggedValues\":[{{\"name\":\"ot\",\"value\":\"1\"}}]}}]}}");
            int connector = addIn.Create("Connector.Create", $"{{\"connectorInfo\":[{{\"name\":\"c\",\"type\":\"Association\",\"sourceEnd\":{{\"relatedElementID\":{engine}}},\"targetEnd\":{{\"relatedElementID\":{control}}},\"taggedValues\":[{{\"name\":\"ct\",\"value\":\"1\"}}]}}]}}");
            // Element.Create with an existing elementID adds the et tag to Engine instead of
            // making a new element.
            addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"elementID\":{engine},\"taggedValues\":[{{\"name\":\"et\",\"value\":\"1\"}}]}}]}}");

            // Tagged values are found by owner id and tag name; Parameter uses the operation id
            // and the parameter name x.
            JsonNode tags = addIn.Json("Model.Delete", "{\"itemInfo\":[" +
                $"{{\"type\":\"PackageTaggedValue\",\"id\":{sub},\"name\":\"pt\"}},{{\"type\":\"ElementTaggedValue\",\"id\":{engine},\"name\":\"et\"}}," +
                $"{{\"type\":\"ConnectorTaggedValue\",\"id\":{connector},\"name\":\"ct\"}},{{\"type\":\"AttributeTaggedValue\",\"id\":{attribute},\"name\":\"at\"}}," +
                $"{{\"type\":\"OperationTaggedValue\",\"id\":{operation},\"name\":\"ot\"}},{{\"type\":\"Parameter\",\"id\":{operation},\"name\":\"x\"}}]}}");
            Assert.Equal(6, tags["results"]["success"].AsArray().Count);
            // With no failures the failure key is absent, not an empty array.
            Assert.Null(tags["results"]["failure"]);
            JsonNode element = addIn.Json("Element.Get", $"{{\"elementIDs\":[{engine}]}}")["elements"][0];
            // The attribute, operation, connector and package reads check that each tag and the
            // parameter are gone.
            Assert.Empty(element["additional properties and Tagged values"].AsObject());
            Assert.Empty(element["attributes"][0]["taggedValues"].AsObject());
            Assert.Empty(element["operations"][0]["taggedValues"].AsObject());
            Assert.Empty(element["operations"][0]["parameters"].AsArray());
            Assert.Empty(addIn.Json("Connector.Get", $"{{\"connectorIDs\":[{connector}]}}")["connectors"][0]["tagged values"].AsObject());
            Assert.Empty(addIn.Json("Package.Get", $"{{\"packageIDs\":[{sub}]}}")["packages"][0]["tagged values"].AsObject());

            JsonNode items = addIn.Json("Model.Delete", "{\"itemInfo\":[" +
                $"{{\"type\":\"Attribute\",\"id\":{attribute}}},{{\"type\":\"Operation\",\"id\":{operation}}},{{\"type\":\"Connector\",\"id\":{connector}}}," +
                $"{{\"type\":\"Diagram\",\"id\":{diagram}}},{{\"type\":\"Element\",\"id\":{wheel},\"name\":\"Wheel\"}},{{\"type\":\"Package\",\"id\":{sub}}}]}}");
            // Success entries come back in request order with their types.
            Assert.Equal(new[] { "Attribute", "Operation", "Connector", "Diagram", "Element", "Package" },
                items["results"]["success"].AsArray().Select(entry => (string)entry["type"]).ToArray());
            // The Element entry repeats the name that was given.
            Assert.Equal("Wheel", (string)items["results"]["success"][4]["name"]);
            element = addIn.Json("Element.Get", $"{{\"elementIDs\":[{engine}]}}")["elements"][0];
            Assert.Empty(element["attributes"].AsArray());
            Assert.Empty(element["operations"].AsArray());
            Assert.Empty(element["connectors"].AsArray());
            JsonNode owner = addIn.Json("Package.Get", $"{{\"packageIDs\":[{package}]}}")["packages"][0];
            Assert.Empty(owner["owned diagrams"].AsArray());
            Assert.Empty(owner["owned packages"].AsArray());
            // Only Wheel is removed; Engine and EngineControl stay, in their original order.
            Assert.Equal(new[] { engine, control }, Ids(owner["owned elements"], "elementID"));
        }

        [Fact]
        public void DeleteFailsPerItemOnTheRootAnUnknownIdNameOrType()
        {
            using var addIn = new AddIn();
            int[] ids = MakeModel(addIn);
            int engine = ids[1];

            // Mixes four bad items (the root, an unknown element id, an unknown tag name, an
            // unknown type) with one valid deletion of Engine.
            JsonNode reply = addIn.Json("Model.Delete", "{\"itemInfo\":[" +
                "{\"type\":\"Package\",\"id\":1},{\"type\":\"Element\",\"id\":99}," +
                $"{{\"type\":\"ElementTaggedValue\",\"id\":{engine},\"name\":\"none\"}},{{\"type\":\"Thing\",\"id\":{engine}}}," +
                $"{{\"type\":\"Element\",\"id\":{engine},\"name\":\"Engine\"}}]}}");

            // The bad items do not stop the valid one; only Engine succeeds.
            Assert.Equal(engine, (int)reply["results"]["success"].AsArray().Single()["id"]);
            Assert.Equal(new[] { "The root package cannot be deleted.", "Invalid elementID is specified.",
                "Specified name is invalid or does not exist.", "Invalid (unsupported) type is specified." },
                reply["results"]["failure"].AsArray().Select(entry => (string)entry["error"]).ToArray());
            // The root package is still there under its name Model.
            Assert.Equal("Model", (string)addIn.Json("Package.Get", "{\"packageIDs\":[1]}")["packages"][0]["properties"]["name"]);
        }
    }
}
