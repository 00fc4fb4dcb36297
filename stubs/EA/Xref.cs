// Stand-in for EA's automation API: stereotypes and custom properties, kept in t_xref rows whose Client is the owner's ea_guid.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EA
{
    internal static class Xref
    {
        /// <summary>
        /// Base type of a profile-qualified type such as "SysML1.4::Block", by the name after "::".
        /// </summary>
        private static readonly Dictionary<string, string> BaseTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Requirement", "Requirement" },
            { "Block", "Class" },
            { "InterfaceBlock", "Class" },
            { "Activity", "Activity" },
            { "StartEvent", "Event" },
            { "IntermediateEvent", "Event" },
            { "EndEvent", "Event" },
            { "DataObject", "Artifact" },
            { "DataStore", "Artifact" },
            { "DeriveReqt", "Abstraction" },
            { "Satisfy", "Abstraction" },
            { "SequenceFlow", "ControlFlow" },
            { "MessageFlow", "InformationFlow" },
        };

        private static readonly Regex PropertyPattern = new Regex(
            "@PROP=@NAME=(.*?)@ENDNAME;@TYPE=(.*?)@ENDTYPE;@VALU=(.*?)@ENDVALU;@PRMT=(.*?)@ENDPRMT;@ENDPROP;");

        public static string BaseType(string qualifiedType, string fallback)
        {
            return BaseTypes.TryGetValue(ShortName(qualifiedType), out string baseType) ? baseType : fallback;
        }

        /// <summary>
        /// "SysML1.4::Block" gives "Block"; a name without "::" is returned as it is.
        /// </summary>
        public static string ShortName(string name)
        {
            int index = name.LastIndexOf("::", StringComparison.Ordinal);
            return (index < 0) ? name : name.Substring(index + 2);
        }

        public static string FirstShortName(string stereotypes)
        {
            return ShortName(stereotypes.Split(',')[0].Trim());
        }

        /// <summary>
        /// The stereotypes as a comma-separated list of full names; fallback when there is no
        /// "Stereotypes" row.
        /// </summary>
        public static string ReadStereotypes(Repository repository, string guid, string fallback)
        {
            string description = Sql.Text(repository.Scalar(
                "SELECT Description FROM t_xref WHERE Name = 'Stereotypes' AND Client = @p0", guid));
            if (description == "")
            {
                return fallback;
            }
            var names = new List<string>();
            string name = "";
            string fullName = "";
            foreach (string entry in description.Split(';'))
            {
                if (entry.StartsWith("Name=", StringComparison.Ordinal))
                {
                    name = entry.Substring("Name=".Length);
                }
                else if (entry.StartsWith("FQName=", StringComparison.Ordinal))
                {
                    fullName = entry.Substring("FQName=".Length);
                }
                else if (entry == "@ENDSTEREO")
                {
                    names.Add(fullName != "" ? fullName : name);
                    name = fullName = "";
                }
            }
            return string.Join(",", names);
        }

        /// <summary>
        /// Replaces the "Stereotypes" row: "@STEREO;Name=Block;FQName=SysML1.4::Block;@ENDSTEREO;" per
        /// stereotype; no row for an empty list.
        /// </summary>
        public static void WriteStereotypes(SQLiteConnection connection, string guid, string kind, string stereotypes)
        {
            Sql.Execute(connection, "DELETE FROM t_xref WHERE Name = 'Stereotypes' AND Client = @p0", guid);
            var description = new StringBuilder();
            foreach (string stereotype in stereotypes.Split(',').Select(s => s.Trim()).Where(s => s != ""))
            {
                description.Append("@STEREO;Name=").Append(ShortName(stereotype)).Append(';');
                if (stereotype.Contains("::"))
                {
                    description.Append("FQName=").Append(stereotype).Append(';');
                }
                description.Append("@ENDSTEREO;");
            }
            if (description.Length > 0)
            {
                Insert(connection, "Stereotypes", kind, description.ToString(), guid);
            }
        }

        public static List<CustomProperty> ReadCustomProperties(Repository repository, string guid)
        {
            string description = Sql.Text(repository.Scalar(
                "SELECT Description FROM t_xref WHERE Name = 'CustomProperties' AND Client = @p0", guid));
            return PropertyPattern.Matches(description)
                .Select(m => new CustomProperty(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value))
                .ToList();
        }

        /// <summary>
        /// Replaces the "CustomProperties" row with the given properties.
        /// </summary>
        public static void WriteCustomProperties(SQLiteConnection connection, string guid, IEnumerable<CustomProperty> properties)
        {
            Sql.Execute(connection, "DELETE FROM t_xref WHERE Name = 'CustomProperties' AND Client = @p0", guid);
            string description = string.Concat(properties.Select(p =>
                $"@PROP=@NAME={p.Name}@ENDNAME;@TYPE={p.Kind}@ENDTYPE;@VALU={p.Value}@ENDVALU;@PRMT={p.Prompt}@ENDPRMT;@ENDPROP;"));
            Insert(connection, "CustomProperties", "element property", description, guid);
        }

        private static void Insert(SQLiteConnection connection, string name, string kind, string description, string client)
        {
            Sql.Execute(connection,
                "INSERT INTO t_xref (XrefID, Name, Type, Visibility, Partition, Description, Client) " +
                "VALUES (@p0, @p1, @p2, 'Public', '0', @p3, @p4)",
                Sql.NewGuid(), name, kind, description, client);
        }
    }
}
