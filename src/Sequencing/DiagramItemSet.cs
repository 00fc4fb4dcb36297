/*
 * Loads a diagram by its ID and wraps each interaction-fragment object and each sequence connector
 * on it. These items are stored keyed by their negated top, and then every fragment lays out its
 * operands. Enumerating the set yields the items from that collection, which includes both
 * fragments and messages, so an operand can claim a nested fragment just as it claims a message.
 */
using EA;
using System.Collections.Generic;

namespace Sequencing
{
    class DiagramItemSet : IEnumerable<DiagramItem>
    {
        private readonly Diagram diagram;
        private readonly DescendingEntryCollection entries = new DescendingEntryCollection();

        public DiagramItemSet(int diagramId)
        {
            diagram = ModelQueries.RepositoryLookup.FindDiagram(diagramId);
            Load();
        }

        private void Load()
        {
            // When no diagram is found, the set stays empty and no fragments are laid out.
            if (diagram == null)
            {
                return;
            }
            foreach (DiagramObject diagramObject in diagram.DiagramObjects)
            {
                Element element = ModelQueries.RepositoryLookup.FindElement(diagramObject.ElementID);
                // Diagram objects whose element lookup fails are skipped.
                if (element != null)
                {
                    if (element.Type == "InteractionFragment")
                    {
                        CombinedFragment fragment = new CombinedFragment(element, diagramObject);
                        // Negating the top makes the key grow as the item sits lower: a top of
                        // -100 gives 100 and a top of -300 gives 300.
                        entries.AddAtFreeNegativeIndex(-fragment.Frame.Top, fragment);
                    }
                }
            }
            foreach (DiagramLink link in diagram.DiagramLinks)
            {
                Connector connector = ModelQueries.RepositoryLookup.FindConnector(link.ConnectorID);
                if (connector != null && connector.Type == "Sequence")
                {
                    ConnectorSnapshot message = new ConnectorSnapshot(connector);
                    entries.AddAtFreeNegativeIndex(-message.Frame.Top, message);
                }
            }
            // Layout runs only after both loops, so every fragment and message already exists in
            // the set before any operand claims items.
            LayoutFragments();
        }

        private void LayoutFragments()
        {
            // The first fragment laid out claims all messages in its operands, so fragments are
            // laid out bottom first: a nested fragment, whose top is below its holder's, claims its
            // own messages before the holder claims it.
            foreach (DiagramItem item in this)
            {
                CombinedFragment fragment = item as CombinedFragment;
                if (fragment != null)
                {
                    fragment.LayoutOperands(this);
                }
            }
        }

        public IEnumerator<DiagramItem> GetEnumerator()
        {
            return entries.GetEntries();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
