/*
 * Maps a model object type name and a numeric ID to that object's ea_guid by querying the matching
 * repository table, returning "" for any input it cannot resolve.
 */
namespace ModelQueries
{
    internal class GuidLookup
    {
        public static string LookupGuid(string type, string id)
        {
            if (type == null || id == null) return "";

            string table, key;
            switch (type)
            {
                case "Element":
                    table = "t_object";
                    key = "Object_ID";
                    break;
                case "Package":
                    table = "t_package";
                    key = "Package_ID";
                    break;
                case "Connector":
                    table = "t_connector";
                    key = "Connector_ID";
                    break;
                case "Attribute":
                    table = "t_attribute";
                    // The brackets quote the column name in the SQL text.
                    key = "[ID]";
                    break;
                case "Operation":
                    table = "t_operation";
                    key = "OperationID";
                    break;
                default:
                    return "";
            }

            // Only the parsed integer, not the raw id string, is concatenated into the query
            // below.
            if (!int.TryParse(id, out var numericId)) return "";

            SqlQueryResult s = new("SELECT ea_guid AS GID FROM " + table + " WHERE " + key + " = " + numericId + ";");
            if (!s.HasRows()) return "";

            // The GUID is whatever the query result renders as text.
            return s.ToString();
        }
    }
}
