/*
 * Holds model elements loaded from t_object and searches them by name, meta type and stereotype.
 * The constructor appends a WHERE clause to a fixed column list and keeps only rows whose
 * ModelElement passes IsValid. Find first narrows candidates in SQL, widening a meta type to the
 * Object_Type values it is stored under. It then filters those candidates in memory on exact meta
 * type and parsed stereotypes, because the SQL conditions can admit more elements than requested.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using EA;

namespace ModelQueries
{
    internal class ElementCollection : Collection<ModelElement>
    {
        private const string BaseQuery =
            "SELECT Name AS NM, Object_Type AS TP, NType as SU, " +
            "o.Object_ID AS OID, ea_guid AS GID, Classifier AS CLID, " +
            "ParentID AS PID, PDATA1 AS P1, Package_ID AS PC, Classifier_guid AS CGID " +
            "FROM t_object o";

        public ElementCollection(string whereClause = "")
        {
            // An empty clause gives an empty collection, which Find uses to start its filtered
            // result.
            if (whereClause == "") return;

            SqlQueryResult query = new SqlQueryResult(BaseQuery + " " + whereClause);
            foreach (StringPairList row in query.EnumerateRows())
            {
                AddIfValid(new ModelElement(row));
            }
        }

        #region ==============================================================

        public bool HasItems() => Count > 0;

        /// <summary>
        /// Null and invalid elements are dropped silently, so Count reflects only elements that
        /// pass IsValid.
        /// </summary>
        public void AddIfValid(ModelElement element)
        {
            if (element == null) return;
            if (!element.IsValid()) return;
            Add(element);
        }

        #endregion

        #region ==============================================================

        // Maps an element's meta type to the t_object.Object_Type values it is stored under.
        private static readonly Dictionary<string, string[]> MetaTypeAliases =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "N-ary Association", new[] { "Association" } },
                { "User Feature", new[] { "Feature" } },
                { "Object", new[] { "Object", "Sequence" } },
                { "Diagram Frame", new[] { "UMLDiagram" } },
                { "Fork/Join", new[] { "Synchronization" } },
                { "Decision", new[] { "DecisionNode" } },
                { "Merge", new[] { "MergeNode" } },
                { "DiagramGate", new[] { "MessageEndpoint" } },
                { "CallBehaviorAction", new[] { "Action" } },
                { "CallOperationAction", new[] { "Action" } },
                { "InitialState", new[] { "StateNode" } },
                { "FinalState", new[] { "StateNode" } },
                { "HistoryState", new[] { "StateNode" } },
                { "SynchronizeState", new[] { "StateNode" } },
                { "Junction", new[] { "StateNode" } },
                { "Choice", new[] { "StateNode" } },
                { "Terminate", new[] { "StateNode" } },
                { "EntryPoint", new[] { "StateNode" } },
                { "ExitPoint", new[] { "StateNode" } },
                { "DeepHistoryState", new[] { "StateNode" } },
                { "ActivityInitial", new[] { "StateNode" } },
                { "ActivityFinal", new[] { "StateNode" } },
                { "ActivityFlowFinal", new[] { "StateNode" } },
                { "Hyperlink", new[] { "Text" } },
                { "Legend", new[] { "Text" } },
                { "NavigationCell", new[] { "Text" } },
            };

        public static ElementCollection Find(string name, bool exact)
            => Find(name, exact, null, null);

        public static ElementCollection Find(string name, bool exact, string metaType, string stereotype)
        {
            // Packages are always excluded, and each further condition is joined with AND.
            List<string> conditions = new List<string>
            {
                "NOT Object_Type = 'Package'"
            };
            // The second argument is the inverse of exact, so a non-exact search builds a
            // different LIKE pattern from an exact one.
            if (!string.IsNullOrEmpty(name))
                conditions.Add("Name " + SqlQueryResult.ToSqlLikePattern(name, !exact));

            string typeName = StripNamespace(metaType);
            // Example: "UML::Decision" becomes "Decision", giving Object_Type LIKE DecisionNode or
            // Decision, or Stereotype LIKE Decision. Distinct removes the repeat when an alias
            // equals the type name, as with "Object".
            if (typeName != "")
            {
                IEnumerable<string> objectTypes = MetaTypeAliases.TryGetValue(typeName, out string[] aliases)
                    ? aliases.Append(typeName)
                    : new[] { typeName };
                List<string> typeConditions = objectTypes.Distinct()
                    .Select(x => "o.Object_Type " + SqlQueryResult.ToSqlLikePattern(x, false))
                    .ToList();
                typeConditions.Add("o.Stereotype " + SqlQueryResult.ToSqlLikePattern(typeName, false));
                conditions.Add("(" + string.Join(" OR ", typeConditions) + ")");
            }
            string stereotypeName = StripNamespace(stereotype);
            // An element matches on its Stereotype column or on a t_xref Stereotypes row whose
            // description holds "Name=<stereotype>;".
            if (stereotypeName != "")
            {
                conditions.Add("(o.Stereotype " + SqlQueryResult.ToSqlLikePattern(stereotypeName, false) +
                    " OR EXISTS (SELECT 1 FROM t_xref x WHERE x.Client = o.ea_guid AND x.Name = 'Stereotypes' AND " +
                    "x.Description " + SqlQueryResult.ToSqlLikePattern("Name=" + stereotypeName + ";", true) + "))");
            }

            ElementCollection candidates = new ElementCollection("WHERE " + string.Join(" AND ", conditions));
            // Without a type or stereotype filter, the SQL result is already final.
            if (typeName == "" && stereotypeName == "")
                return candidates;

            ElementCollection result = new ElementCollection("");
            foreach (ModelElement candidate in candidates)
            {
                // The SQL type test also admits elements whose stereotype equals the type name, so
                // the meta type is checked exactly here, ignoring case.
                if (typeName != "" && !string.Equals(candidate.MetaType, typeName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The unstripped stereotype is passed so that a qualified request can be compared
                // in full.
                if (stereotypeName != "" && !HasStereotype(candidate, stereotype))
                    continue;
                result.AddIfValid(candidate);
            }
            return result;
        }

        /// <summary>Returns the trimmed text after the last "::" separator, the trimmed
        /// text itself when there is no separator, or "" for blank input.</summary>
        private static string StripNamespace(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            string trimmed = value.Trim();
            int index = trimmed.LastIndexOf("::", StringComparison.Ordinal);
            return index < 0 ? trimmed : trimmed.Substring(index + "::".Length);
        }

        private static bool HasStereotype(ModelElement element, string stereotype)
        {
            if (element.Stereotypes == null)
                return false;
            // If the wanted name contains "::", entries must match it in full. Otherwise both
            // sides are compared after StripNamespace, so an entry "Profile::Block" matches a
            // request for "block".
            string wanted = EaReader.SwitchSysmlVersion(stereotype.Trim(), true);
            bool qualified = wanted.Contains("::");
            foreach (string entry in element.Stereotypes.Split(','))
            {
                string current = entry.Trim();
                if (string.Equals(qualified ? current : StripNamespace(current),
                        qualified ? wanted : StripNamespace(wanted),
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        #endregion

    }

}
