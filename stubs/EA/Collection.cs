// Stand-in for EA's automation API: Collection, the list behind every Packages, Elements, TaggedValues, ... property.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EA
{
    /// <summary>
    /// Loads its items on first use and again on Refresh. Items come back as dynamic so callers can
    /// assign them straight to the model types.
    /// </summary>
    public class Collection : IEnumerable
    {
        private readonly Func<IEnumerable<object>> load;
        private readonly Func<string, string, object> addNew;
        private List<object> items;

        internal Collection(Func<IEnumerable<object>> load, Func<string, string, object> addNew = null)
        {
            this.load = load;
            this.addNew = addNew;
        }

        public short Count => (short)Items.Count;

        internal List<object> Items => items ??= load().ToList();

        public dynamic GetAt(short index)
        {
            return Items[index];
        }

        /// <summary>
        /// A new object bound to the collection's owner; it is stored by its own Update and shows up in
        /// the collection after Refresh.
        /// </summary>
        public dynamic AddNew(string name, string type)
        {
            if (addNew == null)
            {
                throw new InvalidOperationException("Items cannot be added to this collection.");
            }
            return addNew(name ?? "", type ?? "");
        }

        /// <summary>
        /// Deletes the item's row and the rows that belong to it.
        /// </summary>
        public void DeleteAt(short index, bool refresh)
        {
            if (!(Items[index] is IStored stored))
            {
                throw new InvalidOperationException("Items cannot be deleted from this collection.");
            }
            stored.Row.Delete();
            Items.RemoveAt(index);
            if (refresh)
            {
                Refresh();
            }
        }

        public void Refresh()
        {
            items = load().ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }
}
