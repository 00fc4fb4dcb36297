// Stand-in for EA's automation API: the rows that make up a model item, for deleting, copying and baselines.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text.Json;

namespace EA
{
    /// <summary>
    /// Keys per table, each in the order it was found (an owner before what it owns).
    /// </summary>
    internal sealed class RowSet
    {
        private readonly Dictionary<string, List<object>> keys = new Dictionary<string, List<object>>();

        public bool Add(string table, object key)
        {
            if (!keys.TryGetValue(table, out List<object> list))
            {
                keys[table] = list = new List<object>();
            }
            if (list.Contains(key))
            {
                return false;
            }
            list.Add(key);
            return true;
        }

        public IReadOnlyList<object> Keys(string table)
        {
            return keys.TryGetValue(table, out List<object> list) ? list : (IReadOnlyList<object>)Array.Empty<object>();
        }
    }

    internal static class ModelRows
    {
        /// <summary>
        /// The row and everything that belongs to it: owned and attached rows (Reference), a package's
        /// own t_object row, and the t_xref rows whose Client is one of the rows' ea_guid.
        /// </summary>
        public static RowSet Collect(SQLiteConnection connection, string table, long key)
        {
            var set = new RowSet();
            Collect(connection, set, TableInfo.Get(table), key);
            return set;
        }

        private static void Collect(SQLiteConnection connection, RowSet set, TableInfo table, object key)
        {
            if (!set.Add(table.Name, key))
            {
                return;
            }
            foreach (Reference reference in Reference.All.Where(r => r.Target == table.Name && r.Kind != ReferenceKind.Link))
            {
                TableInfo owned = TableInfo.Get(reference.Table);
                string sql = $"SELECT [{owned.Key}] AS K FROM {owned.Name} WHERE [{reference.Column}] = @p0";
                foreach (Dictionary<string, object> row in Sql.Query(connection, sql, key))
                {
                    Collect(connection, set, owned, row["K"]);
                }
            }
            if (table.Name == "t_package")
            {
                string sql = "SELECT Object_ID AS K FROM t_object WHERE Object_Type = 'Package' AND PDATA1 = @p0";
                foreach (Dictionary<string, object> row in Sql.Query(connection, sql, Sql.Text(key)))
                {
                    Collect(connection, set, TableInfo.Get("t_object"), row["K"]);
                }
            }
            if (table.HasGuid)
            {
                string sql = $"SELECT x.XrefID AS K FROM t_xref x JOIN {table.Name} t ON x.Client = t.ea_guid " +
                             $"WHERE t.ea_guid <> '' AND t.[{table.Key}] = @p0";
                foreach (Dictionary<string, object> row in Sql.Query(connection, sql, key))
                {
                    set.Add("t_xref", row["K"]);
                }
            }
        }

        public static void Delete(SQLiteConnection connection, RowSet set)
        {
            foreach (TableInfo table in TableInfo.All)
            {
                foreach (object key in set.Keys(table.Name))
                {
                    Sql.Execute(connection, $"DELETE FROM {table.Name} WHERE [{table.Key}] = @p0", key);
                }
            }
        }

        /// <summary>
        /// All values of the rows as text, tables in a fixed order and rows by key, so two snapshots of
        /// the same rows are the same string.
        /// </summary>
        public static string Snapshot(SQLiteConnection connection, RowSet set)
        {
            var tables = new Dictionary<string, List<Dictionary<string, string>>>();
            foreach (TableInfo table in TableInfo.All)
            {
                tables[table.Name] = set.Keys(table.Name).OrderBy(key => key)
                    .SelectMany(key => Sql.Query(connection, $"SELECT * FROM {table.Name} WHERE [{table.Key}] = @p0", key))
                    .Select(row => row.ToDictionary(pair => pair.Key, pair => pair.Value == null ? null : Sql.Text(pair.Value)))
                    .ToList();
            }
            return JsonSerializer.Serialize(tables);
        }

        /// <summary>
        /// Writes the snapshot's rows back under their own keys.
        /// </summary>
        public static void Restore(SQLiteConnection connection, string snapshot)
        {
            var tables = JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, string>>>>(snapshot);
            foreach (KeyValuePair<string, List<Dictionary<string, string>>> table in tables)
            {
                string name = TableInfo.Get(table.Key).Name;
                foreach (Dictionary<string, string> row in table.Value)
                {
                    List<string> columns = row.Keys.ToList();
                    string sql = $"INSERT OR REPLACE INTO {name} ({string.Join(", ", columns.Select(c => "[" + c + "]"))}) " +
                                 $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
                    Sql.Execute(connection, sql, columns.Select(c => (object)row[c]).ToArray());
                }
            }
        }

        /// <summary>
        /// Copies the set under new keys and GUIDs and returns the copy's key of the root row. A row is
        /// copied when one of its owners was copied (a connector needs both ends, a t_xref row its
        /// Client); references to copied rows are pointed at the copies, other references are kept.
        /// </summary>
        public static long Copy(SQLiteConnection connection, RowSet set, string rootTable, long rootKey)
        {
            var maps = TableInfo.All.ToDictionary(table => table.Name, table => new Dictionary<object, object>());
            var guids = new Dictionary<string, string>();
            var copies = new List<(TableInfo Table, object Key, Dictionary<string, object> Old)>();
            foreach (TableInfo table in TableInfo.All)
            {
                foreach (object key in set.Keys(table.Name))
                {
                    Dictionary<string, object> old = Sql.Query(connection, $"SELECT * FROM {table.Name} WHERE [{table.Key}] = @p0", key).Single();
                    bool isRoot = table.Name == rootTable && key.Equals(rootKey);
                    if (!isRoot && !IsCopied(table.Name, old, maps))
                    {
                        continue;
                    }
                    var row = new Dictionary<string, object>(old, StringComparer.OrdinalIgnoreCase);
                    foreach (Reference reference in Reference.All.Where(r => r.Table == table.Name && r.Kind != ReferenceKind.Link))
                    {
                        if (TryMap(maps, reference.Target, row[reference.Column], out object mapped))
                        {
                            row[reference.Column] = mapped;
                        }
                    }
                    if (IsPackageElement(table.Name, old) && TryMap(maps, "t_package", Sql.Int(old["PDATA1"]), out object package))
                    {
                        row["PDATA1"] = Sql.Text(package);
                    }
                    if (table.HasGuid)
                    {
                        row["ea_guid"] = NewGuid(guids, Sql.Text(old["ea_guid"]));
                    }
                    if (table.Name == "t_xref")
                    {
                        if (!guids.TryGetValue(Sql.Text(old["Client"]), out string client))
                        {
                            continue;
                        }
                        row["Client"] = client;
                        row["XrefID"] = Sql.NewGuid();
                    }
                    else
                    {
                        row.Remove(table.Key);
                    }
                    List<string> columns = row.Keys.ToList();
                    Sql.Execute(connection,
                        $"INSERT INTO {table.Name} ({string.Join(", ", columns.Select(c => "[" + c + "]"))}) " +
                        $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})",
                        columns.Select(c => row[c]).ToArray());
                    object copyKey = (table.Name == "t_xref") ? row["XrefID"] : connection.LastInsertRowId;
                    maps[table.Name][key] = copyKey;
                    copies.Add((table, copyKey, old));
                }
            }
            // Plain references may point forward (a classifier copied later), so they are mapped last.
            foreach (Reference reference in Reference.All.Where(r => r.Kind == ReferenceKind.Link))
            {
                foreach ((TableInfo table, object key, Dictionary<string, object> old) in copies.Where(c => c.Table.Name == reference.Table))
                {
                    if (TryMap(maps, reference.Target, old[reference.Column], out object mapped))
                    {
                        Sql.Execute(connection, $"UPDATE {table.Name} SET [{reference.Column}] = @p0 WHERE [{table.Key}] = @p1", mapped, key);
                    }
                }
            }
            return (long)maps[rootTable][rootKey];
        }

        private static bool IsCopied(string table, Dictionary<string, object> row, Dictionary<string, Dictionary<object, object>> maps)
        {
            if (table == "t_xref")
            {
                return true;
            }
            if (IsPackageElement(table, row))
            {
                return TryMap(maps, "t_package", Sql.Int(row["PDATA1"]), out _);
            }
            IEnumerable<bool> owners = Reference.All.Where(r => r.Table == table && r.Kind == ReferenceKind.Owner)
                .Select(r => TryMap(maps, r.Target, row[r.Column], out _));
            return (table == "t_connector") ? owners.All(copied => copied) : owners.Any(copied => copied);
        }

        private static bool IsPackageElement(string table, Dictionary<string, object> row)
        {
            return table == "t_object" && Sql.Text(row["Object_Type"]) == "Package";
        }

        private static bool TryMap(Dictionary<string, Dictionary<object, object>> maps, string table, object oldKey, out object newKey)
        {
            newKey = null;
            return oldKey != null && maps[table].TryGetValue(oldKey is int number ? (long)number : oldKey, out newKey);
        }

        /// <summary>
        /// Rows that shared a GUID (a package and its t_object row) share the new one too.
        /// </summary>
        private static string NewGuid(Dictionary<string, string> guids, string oldGuid)
        {
            if (oldGuid == "")
            {
                return Sql.NewGuid();
            }
            if (!guids.TryGetValue(oldGuid, out string guid))
            {
                guids[oldGuid] = guid = Sql.NewGuid();
            }
            return guid;
        }
    }
}
