/*
 * Drives the Package commands through a fresh AddIn in each test. Package.Create both makes
 * packages and, when given a packageID, updates or moves one; Package.Get, Package.Clone and the
 * baseline pair read or change what was made. Packages hang under root package 1, whose path is
 * /Model, and the element and diagram commands add content so that Get can be checked for owned
 * items. Errors gathers the error strings from one part of a batch reply so that per-item failures
 * can be compared in order.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace ModelQueries.Tests
{
    public class PackageTests
    {
        private static string[] Errors(JsonNode reply, string part)
        {
            // Keeps the reply's order, so each failure lines up with the item that caused it.
            return reply["results"][part].AsArray().Select(entry => (string)entry["error"]).ToArray();
        }

        [Fact]
        public void CreateMakesPackagesThatGetReadsBack()
        {
            using var addIn = new AddIn();
            // A carries a description and two tagged values; B is a bare sibling, also under the
            // root.
            JsonNode created = addIn.Json("Package.Create", "{\"packageInfo\":[" +
                "{\"name\":\"A\",\"description\":\"about A\",\"owningPackageID\":1,\"taggedValues\":[{\"name\":\"t1\",\"value\":\"v1\"},{\"name\":\"t2\",\"value\":\"v2\"}]}," +
                "{\"name\":\"B\",\"owningPackageID\":1}]}");
            int a = (int)created["results"]["success"][0]["id"];
            int b = (int)created["results"]["success"][1]["id"];
            // Gives A content, so that Get has an owned element and an owned diagram to report.
            int element = addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"E\",\"type\":\"Class\",\"owningPackageID\":{a}}}]}}");
            addIn.Create("Diagram.Create", $"{{\"diagramInfo\":[{{\"name\":\"D\",\"type\":\"Logical\",\"owningPackageID\":{a}}}]}}");

            // Get answers packages in the order of the requested ids, so packages[0] is A and
            // packages[1] is B.
            JsonNode packages = addIn.Json("Package.Get", $"{{\"packageIDs\":[{a},{b}]}}")["packages"];
            Assert.Equal(2, packages.AsArray().Count);
            JsonNode first = packages[0];
            Assert.Equal("about A", (string)first["properties"]["description"]);
            Assert.Equal(1, (int)first["properties"]["owning PackageID"]);
            // Paths join the names from the root down: the root Model plus A gives /Model/A.
            Assert.Equal("/Model/A", (string)first["properties"]["path"]);
            Assert.Equal("D", (string)first["owned diagrams"][0]["name"]);
            Assert.Equal(element, (int)first["owned elements"][0]["elementID"]);
            // Tagged values are keyed by name, so t2 is reached directly rather than by index.
            Assert.Equal("v2", (string)first["tagged values"]["t2"]["value"]);
            Assert.Equal("/Model/B", (string)packages[1]["properties"]["path"]);
        }

        [Fact]
        public void CreateWithPackageIdUpdatesAndMovesThePackage()
        {
            using var addIn = new AddIn();
            int a = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"A\",\"owningPackageID\":1}]}");
            int b = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"B\",\"owningPackageID\":1,\"taggedValues\":[{\"name\":\"t\",\"value\":\"old\"}]}]}");

            // Naming an existing packageID makes this an update. The same id comes back, the name
            // becomes B2, the owner becomes A, and tagged value t is overwritten.
            Assert.Equal(b, addIn.Create("Package.Create", $"{{\"packageInfo\":[{{\"packageID\":{b},\"name\":\"B2\",\"owningPackageID\":{a},\"taggedValues\":[{{\"name\":\"t\",\"value\":\"new\"}}]}}]}}"));

            JsonNode moved = addIn.Json("Package.Get", $"{{\"packageIDs\":[{b}]}}")["packages"][0];
            // The path follows the move: /Model, then A, then B2.
            Assert.Equal("/Model/A/B2", (string)moved["properties"]["path"]);
            Assert.Equal("new", (string)moved["tagged values"]["t"]["value"]);
            // The move is also seen from the new owner, which lists B among its owned packages.
            Assert.Equal(b, (int)addIn.Json("Package.Get", $"{{\"packageIDs\":[{a}]}}")["packages"][0]["owned packages"][0]["packageID"]);
        }

        [Fact]
        public void CreateReportsEachBadItemAsAFailureAndGoesOn()
        {
            using var addIn = new AddIn();
            int a = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"A\",\"owningPackageID\":1}]}");

            // Five items: one with no owner, one with an unknown owner, A made its own owner, an
            // update of unknown package 99, and one valid package.
            JsonNode reply = addIn.Json("Package.Create", "{\"packageInfo\":[" +
                "{\"name\":\"NoOwner\"},{\"name\":\"UnknownOwner\",\"owningPackageID\":99}," +
                $"{{\"packageID\":{a},\"owningPackageID\":{a}}}," +
                "{\"packageID\":99,\"name\":\"Ghost\"},{\"name\":\"Good\",\"owningPackageID\":1}]}");

            // Only Good succeeds; the failures do not stop the items after them from being
            // processed.
            Assert.Equal("Good", (string)reply["results"]["success"].AsArray().Single()["name"]);
            // A missing or unknown owner and an unknown packageID all report an invalid packageID,
            // while making A its own owner is reported as invalid package information.
            Assert.Equal(new[] { "Invalid packageID is specified.", "Invalid packageID is specified.",
                "Package information contains invalid or wrong value(s).", "Invalid packageID is specified." }, Errors(reply, "failure"));
            // The rejected self-owning update leaves A where it was.
            Assert.Equal("/Model/A", (string)addIn.Json("Package.Get", $"{{\"packageIDs\":[{a}]}}")["packages"][0]["properties"]["path"]);
        }

        [Fact]
        public void GetFailsWholeCallOnOneUnknownId()
        {
            using var addIn = new AddIn();
            // Unlike Create, Get answers a single error for the whole call once any id is unknown,
            // even though package 1 exists.
            Assert.Equal("[error]Invalid packageID is specified.", addIn.Send("Package.Get", "{\"packageIDs\":[1,99]}"));
        }

        [Fact]
        public void CloneCopiesThePackageWithItsContentsUnderTheSameOwner()
        {
            using var addIn = new AddIn();
            int a = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"A\",\"owningPackageID\":1}]}");
            addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"E\",\"type\":\"Class\",\"owningPackageID\":{a}}}]}}");

            // The clone gets a new id but keeps A's name and owner.
            JsonNode clone = addIn.Json("Package.Clone", $"{{\"packageID\":{a}}}")["cloned package"];
            int cloneId = (int)clone["packageID"];
            Assert.NotEqual(a, cloneId);
            Assert.Equal("A", (string)clone["name"]);
            Assert.Equal(1, (int)clone["owning PackageID"]);
            // Contents are copied as well: the clone owns an element named E.
            Assert.Equal("E", (string)addIn.Json("Package.Get", $"{{\"packageIDs\":[{cloneId}]}}")["packages"][0]["owned elements"][0]["name"]);
        }

        [Fact]
        public void ApplyBaselineRestoresThePackageAsCreateBaselineSawIt()
        {
            using var addIn = new AddIn();
            int a = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"A\",\"owningPackageID\":1}]}");
            // The baseline is taken before the rename and the new element, so applying it has to
            // undo both.
            string baseline = (string)addIn.Json("Package.CreateBaseline", $"{{\"packageID\":{a}}}")["created baselineID"];
            Assert.StartsWith("{", baseline);
            addIn.Create("Package.Create", $"{{\"packageInfo\":[{{\"packageID\":{a},\"name\":\"Renamed\"}}]}}");
            addIn.Create("Element.Create", $"{{\"elementInfo\":[{{\"name\":\"E\",\"type\":\"Class\",\"owningPackageID\":{a}}}]}}");

            // The reply echoes the baseline id inside its message.
            Assert.Equal($"Baseline {baseline} is applied.", addIn.Send("Package.ApplyBaseline", $"{{\"packageID\":{a},\"baselineID\":\"{baseline}\"}}"));

            JsonNode package = addIn.Json("Package.Get", $"{{\"packageIDs\":[{a}]}}")["packages"][0];
            Assert.Equal("A", (string)package["properties"]["name"]);
            // The element added after the baseline is gone again.
            Assert.Empty(package["owned elements"].AsArray());
        }

        [Fact]
        public void BaselineCommandsRefuseBadInput()
        {
            using var addIn = new AddIn();
            int a = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"A\",\"owningPackageID\":1}]}");

            // CreateBaseline checks that the package exists.
            Assert.Equal("[error]Invalid packageID is specified.", addIn.Send("Package.CreateBaseline", "{\"packageID\":99}"));
            // Without a baselineID, ApplyBaseline is refused for missing data rather than for an
            // unknown baseline.
            Assert.Equal("[error]Required data (parameter) is missing", addIn.Send("Package.ApplyBaseline", $"{{\"packageID\":{a}}}"));
            // A baseline id that no CreateBaseline call in this test produced is refused.
            Assert.Equal("[error]Specified baseline ID is invalid or already applied.",
                addIn.Send("Package.ApplyBaseline", $"{{\"packageID\":{a},\"baselineID\":\"{{00000000-0000-0000-0000-000000000000}}\"}}"));
        }
    }
}
