/*
 * Gathers named properties into a dictionary keyed by name. They are loaded from a tag collection,
 * from the rows of a property table for one element id, or from an element's custom properties.
 */
using System;
using System.Collections.Generic;

namespace ModelQueries
{
    internal class Properties : Dictionary<string, object>
    {
        public Properties(EA.Collection collection)
        {
            // A null collection yields an empty set.
            if (collection == null)
                return;

            foreach (dynamic item in collection)
            {
                try
                {
                    AddProperty(Property.GetPropertyFromTag(item));
                }
                catch (Exception ex)
                {
                    // A tag that fails to convert is logged with its name and value and then
                    // skipped.
                    Logger.WriteError("Properties(col)", ex);
                    Logger.WriteError("Properties(col)", item.Name);
                    Logger.WriteError("Properties(col)", item.Value);
                }
            }
        }

        public Properties(string tableName, int elementId)
        {
            string sql = string.Format(
                "SELECT [Property] AS NM, [VALUE] AS VL, [NOTES] AS NT FROM {0} WHERE ElementID = {1}",
                tableName, elementId);

            SqlQueryResult query = new SqlQueryResult(sql);
            if (!query.HasRows()) return;

            foreach (StringPairList row in query.EnumerateRows())
            {
                AddProperty(new Property(
                    row.GetText("NM", ""),
                    row.GetText("VL", ""),
                    row.GetValue("NT", "")));
            }
        }

        public void LoadCustomProperties(EA.Element element)
        {
            foreach (EA.CustomProperty prop in element.CustomProperties)
            {
                // Names starting with an underscore and empty values are skipped. "-1" and "1"
                // become "true", and "0" becomes "false".
                if (prop.Name.StartsWith("_") || prop.Value == "") continue;
                string value = prop.Value;
                if (value == "-1" || value == "1") value = "true";
                else if (value == "0") value = "false";
                // Custom properties never override a property that is already loaded.
                if (!ContainsKey(prop.Name))
                {
                    Property property = new Property(prop.Name, value, "");
                    Add(prop.Name, property);
                }
            }
        }

        private void AddProperty(Property p)
        {
            // Later entries win: an empty property removes an existing entry of the same name, a
            // non-empty one replaces it, and an empty new one is not added.
            if (ContainsKey(p.Name))
            {
                if (p.IsEmpty())
                    Remove(p.Name);
                else
                    this[p.Name] = p;
            }
            else if (!p.IsEmpty())
            {
                Add(p.Name, p);
            }
        }
    }
}
