using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ModelQueries;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ModelQueries.Tests
{
    /// <summary>
    /// A new model file opened with the stand-in and driven through Main as EA drives the add-in.
    /// </summary>
    public sealed class AddIn : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("modelqueries").FullName;
        public readonly EA.Repository Repository = new EA.Repository();
        private readonly Main main = new Main();

        public AddIn()
        {
            Repository.OpenFile(Path.Combine(Folder, "model.qea"));
            main.EA_Connect(Repository);
            main.EA_FileOpen(Repository);
            Repository.DiagramOpened += id => main.EA_OnPostOpenDiagram(Repository, id);
            Repository.DiagramClosed += id => main.EA_OnPostCloseDiagram(Repository, id);
        }

        /// <summary>
        /// Sends one request and returns the reply text.
        /// </summary>
        public string Send(string command, string data = "{}")
        {
            return SendText($"{{\"command\":\"{command}\",\"data\":{data}}}");
        }

        /// <summary>
        /// Sends one line of request text as it is.
        /// </summary>
        public string SendText(string text)
        {
            return main.Execute(text);
        }

        /// <summary>
        /// Sends one request whose reply must be JSON.
        /// </summary>
        public JsonNode Json(string command, string data = "{}")
        {
            return JsonNode.Parse(Send(command, data));
        }

        /// <summary>
        /// Sends one create request and returns the id of its single success.
        /// </summary>
        public int Create(string command, string data)
        {
            JsonNode reply = Json(command, data);
            return (int)reply["results"]["success"][0]["id"];
        }

        public void Dispose()
        {
            foreach (int id in Main.OpenDiagramIds.ToList())
            {
                Repository.CloseDiagram(id);
            }
            Directory.Delete(Folder, true);
        }
    }
}
