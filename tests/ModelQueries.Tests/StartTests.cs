/*
 * Checks how a fresh AddIn answers requests at the top level: the root package of a new model, a
 * malformed request followed by good ones, switching the change log on and off, and a package made
 * by one command being found by the next. Errors arrive as strings prefixed with [error] rather
 * than as exceptions.
 */
using System.IO;
using Xunit;

namespace ModelQueries.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainAnswersTheRootPackageOfANewModel()
        {
            using var addIn = new AddIn();
            Assert.Equal("{\"root packages\":[{\"packageID\":1,\"name\":\"Model\",\"owning PackageID\":0,\"path\":\"/Model\"}]}",
                addIn.Send("Model.GetRootPackages"));
        }

        [Fact]
        public void MalformedRequestGivesTheParseErrorAndTheNextOneIsAnswered()
        {
            using var addIn = new AddIn();
            // The bad request does not stop the add-in; the unknown command and the valid one
            // after it are still answered.
            Assert.StartsWith("[error]Specified parameter is invalid", addIn.SendText("{not json"));
            Assert.StartsWith("[error]Specified tool is not implemented", addIn.Send("Nothing.Here"));
            Assert.Contains("root packages", addIn.Send("Model.GetRootPackages"));
        }

        [Fact]
        public void SendOptionTurnsTheChangeLogOnAndOff()
        {
            using var addIn = new AddIn();
            string log = Path.Combine(addIn.Folder, "changes.log");
            // Backslashes are doubled so that the path stays valid inside the JSON string;
            // switching logging on answers an empty string.
            Assert.Equal("", addIn.Send("EAReader.SendOption", $"{{\"modifiedInfoPath\":\"{log.Replace("\\", "\\\\")}\"}}"));
            int id = addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"P\",\"owningPackageID\":1}]}");
            // Each logged change ends with the kind of item, its id and the action.
            Assert.EndsWith($", Package, {id}, Create", File.ReadAllText(log).Trim());

            // SendOption without a path switches logging off, so creating Q adds no second line.
            addIn.Send("EAReader.SendOption");
            addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"Q\",\"owningPackageID\":1}]}");
            Assert.Single(File.ReadAllLines(log));
        }

        [Fact]
        public void PackageMadeByOneCommandIsFoundByTheNext()
        {
            using var addIn = new AddIn();
            Assert.StartsWith("[error]There is no matched item", addIn.Send("Model.FindPackagesByName", "{\"name\":\"Fresh\"}"));
            addIn.Create("Package.Create", "{\"packageInfo\":[{\"name\":\"Fresh\",\"owningPackageID\":1}]}");
            Assert.Equal("/Model/Fresh", (string)addIn.Json("Model.FindPackagesByName", "{\"name\":\"Fresh\"}")["packages"][0]["path"]);
        }
    }
}
