/*
 * Holds one operand's name, its extent and the items it has claimed. PlaceItems scans the whole
 * item set, and each item that is not yet placed and whose frame lies strictly inside the extent
 * is marked as placed and added to this operand. Because of that flag, an item belongs to at most
 * one operand across all fragments.
 */
using System.Collections;
using System.Collections.Generic;

using EA;

using ModelQueries;

namespace Sequencing
{
    class InteractionOperand : IEnumerable<DiagramItem>
    {
        private readonly string name;

        public string Name { get { return name; } }

        public Bounds Extent { get { return extent; } }

        private readonly Bounds extent = new Bounds();

        private readonly EntryCollection entries = new EntryCollection();

        public InteractionOperand(string name)
        {
            this.name = name;
        }

        public void PlaceItems(DiagramItemSet items)
        {
            using (var enumerator = items.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    DiagramItem item = enumerator.Current;
                    if (!item.IsPlaced && Extent.Contains(item.Frame))
                    {
                        // The item is marked before it is stored, so later operands scanning the
                        // same set skip it.
                        item.IsPlaced = true;
                        // The same negated-top key as in the item set is used here, but it goes
                        // into an EntryCollection rather than the descending collection.
                        entries.AddAtFreeIndex(-item.Frame.Top, item);
                    }
                }
            }
        }

        public IEnumerator<DiagramItem> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
