namespace ModelQueries
{
    /// <summary>
    /// The add-in class that EA loads and calls: it sets the add-in up on connecting, builds the
    /// reader for each opened model, keeps the ids of the open diagrams and answers JSON requests.
    /// </summary>
    public class Main
    {
        private EaReader reader;

        /// <summary>
        /// Ids of the diagrams open in EA; its text goes into an SQL IN (...) list.
        /// </summary>
        internal static IdSet OpenDiagramIds { get; } = new IdSet("", ',');

        public string EA_Connect(EA.Repository repository)
        {
            Logger.Initialize();
            UniqueTypeRegistry.LoadUniqueTypes();
            return "";
        }

        public void EA_FileOpen(EA.Repository repository)
        {
            reader = new EaReader(repository);
        }

        public void EA_OnPostOpenDiagram(EA.Repository repository, int diagramId)
        {
            OpenDiagramIds.Add(diagramId);
        }

        public void EA_OnPostCloseDiagram(EA.Repository repository, int diagramId)
        {
            OpenDiagramIds.Remove(diagramId);
        }

        /// <summary>
        /// Takes one JSON request and returns the reader's reply.
        /// </summary>
        public string Execute(string request)
        {
            return reader.Execute(request);
        }
    }
}
