/*
 * Holds attribute models gathered either from a SQL query on t_attribute or from a live EA
 * attribute collection. The SQL constructor fills the list with one AttributeModel per row and
 * leaves EaAttributes null, so GetMaxPosition and FindById then return -1 or null. The EA
 * constructor stores and refreshes the EA collection but adds nothing to the list. The position
 * methods read and write Pos on the EA attributes, and ResetPositions also copies the new
 * positions onto matching models in the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ModelQueries
{
    internal class AttributeCollection : Collection<AttributeModel>
    {
        private const string AttributeTableSQL =
            "SELECT [ID] AS AID, Name AS NM, Type AS TP, Scope AS SC" +
            ", Stereotype AS ST, Notes AS NT, [Default] AS VA, Classifier AS CID" +
            ", Pos AS PO, LowerBound AS LB, UpperBound AS UB, Style AS ALI" +
            " FROM t_attribute";
        /// <summary>
        /// Set only by the EA constructor and null after the SQL constructor.
        /// </summary>
        private readonly EA.Collection? EaAttributes;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributeCollection"/> class.
        /// </summary>
        /// <param name="sWhere">SQL where clause to retrieve the attributes with.</param>
        public AttributeCollection(string sWhere)
        {
            // sWhere is joined after a single space, so it must carry its own WHERE keyword, or be
            // empty to load every attribute.
            SqlQueryResult sqlQuery = new SqlQueryResult(AttributeTableSQL + ' ' + sWhere);
            IEnumerator<StringPairList> enumerator = sqlQuery.GetRows();
            try
            {
                while (enumerator.MoveNext())
                {
                    StringPairList row = enumerator.Current;
                    Add(new AttributeModel(row));
                }
            }
            finally
            {
                // Runs even if an AttributeModel constructor throws, so the query enumerator is
                // still disposed.
                if (enumerator != null)
                {
                    ((IDisposable)enumerator).Dispose();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributeCollection"/> class.
        /// </summary>
        /// <param name="oAttributes">EA collection of EA attributes.</param>
        public AttributeCollection(EA.Collection oAttributes)
        {
            EaAttributes = oAttributes;
            // Refreshed so that later reads of Pos and AttributeID see the current repository
            // state.
            EaAttributes.Refresh();
        }

        /// <summary>
        /// Method <c>GetMaxPosition</c> returns the highest position of the attributes in this collection.
        /// </summary>
        /// <returns>Highest position, or -1 if there is none.</returns>
        internal int GetMaxPosition()
        {
            if (EaAttributes == null)
            {
                return -1;
            }

            // Starting at -1 makes an empty collection return -1; with positions 0, 3 and 1 the
            // result is 3.
            int iCount = -1;
            foreach (EA.Attribute item in EaAttributes)
            {
                if (item.Pos > iCount)
                {
                    iCount = item.Pos;
                }
            }

            return iCount;
        }

        /// <summary>
        /// Method <c>BuildPositionMap</c> returns the attribute ids placed at their positions.
        /// </summary>
        /// <returns>Attribute ids by position.</returns>
        internal MessageOrder BuildPositionMap()
        {
            // Each attribute ID is placed at its own Pos, in the EA collection's enumeration
            // order.
            MessageOrder sRet = new(string.Empty);

            foreach (EA.Attribute item in EaAttributes)
            {
                sRet.InsertAt(item.Pos, item.AttributeID);
            }

            return sRet;
        }

        internal AttributeModel AddAttribute(string sName, string sType)
        {
            // New attributes get private scope, no type element (id 0), and an empty stereotype
            // and description.
            AttributeModel attr = new AttributeModel(EaAttributes.AddNew(sName, sType), isNew: true);
            attr.Scope = "Private";
            attr.TypeElementId = 0;
            attr.Stereotype = string.Empty;
            attr.Description = string.Empty;
            return attr;
        }

        internal void Reload()
        {
            EaAttributes.Refresh();
        }

        internal AttributeModel? FindById(int? iID)
        {
            if (EaAttributes == null || !iID.HasValue)
            {
                return null;
            }

            // Linear search by ID; each match yields a new AttributeModel, not an item already in
            // this list.
            foreach (EA.Attribute attr in EaAttributes)
            {
                if (attr.AttributeID == iID)
                {
                    return new AttributeModel(attr, false);
                }
            }

            return null;
        }

        /// <summary>
        /// The index of each ID in sInitPos becomes that attribute's new Pos; for IDs 42 then 17,
        /// attribute 42 gets 0 and 17 gets 1.
        /// </summary>
        internal void ResetPositions(MessageOrder sInitPos)
        {
            int iIdx = -1;
            foreach (int iAttrID in sInitPos)
            {
                iIdx++;
                foreach (EA.Attribute attr in EaAttributes)
                {
                    if (attr.AttributeID == iAttrID)
                    {
                        // An attribute already at its index is left alone, with no Update call and
                        // no list sync.
                        if (attr.Pos == iIdx)
                        {
                            break;
                        }

                        attr.Pos = iIdx;
                        // A failed Update is only logged; the list model's Order is still set to
                        // the new index.
                        if (!attr.Update())
                        {
                            Logger.WriteError("Attributes.ResetPos", attr.GetLastError());
                        }

                        foreach (AttributeModel attAttr in this)
                        {
                            if (attAttr.AttributeId == attr.AttributeID)
                            {
                                attAttr.Order = iIdx;
                                break;
                            }
                        }

                        // Stop scanning once the ID has been matched and handled, then move to the
                        // next ID.
                        break;
                    }
                }
            }
        }
    }
}
