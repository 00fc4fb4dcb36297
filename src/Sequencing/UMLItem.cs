/*
 * Keeps diagram items ordered by an integer sequence, moving an item whose sequence is taken to
 * the nearest free one. DescendingEntryCollection stores negated sequences, so its values come out
 * in descending sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sequencing
{
    internal class EntryCollection : System.Collections.Generic.IEnumerable<DiagramItem>
	{
        private readonly System.Collections.Generic.SortedList<int, DiagramItem> _list = new System.Collections.Generic.SortedList<int, DiagramItem>();

		public void AddAtFreeIndex(int seq, DiagramItem node)
		{
			// With keys 3 and 4 taken, adding at 3 stores the item under 5.
			while (true)
			{
				if (!(!_list.ContainsKey(seq)))
				{
					seq++;
					continue;
				}
				_list.Add(seq, node);
				return;
			}
		}

        public System.Collections.Generic.IEnumerator<DiagramItem> GetEnumerator()
		{
			return _list.Values.GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

    internal class DescendingEntryCollection
    {
        private readonly SortedList<int, DiagramItem> _list = new SortedList<int, DiagramItem>();

        public void AddAtFreeNegativeIndex(int seq, DiagramItem node)
        {
            while (true)
            {
                // Collisions step seq down: with seq 3 taken (key -3), the item goes to seq 2, key
                // -2.
                if (!(!_list.ContainsKey((-seq))))
                {
                    seq--;
                    continue;
                }
                _list.Add((-seq), node);
                return;
            }
        }

        public IEnumerable<KeyValuePair<int, DiagramItem>> EnumerateReversed()
		{
			// Linq Reverse over the pairs, keys still negated: seq 5 and 3 come out as -3 then -5.
			return _list.Reverse();
		}

        public IEnumerator<DiagramItem> GetEntries()
        {
            return _list.Values.GetEnumerator();
        }
    }
}
