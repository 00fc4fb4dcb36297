// Stand-in for EA's automation API: SQL helpers, the table row behind each model object, and RowObject, the base of those objects.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;

namespace EA
{
    /// <summary>
    /// Values always go in as parameters named @p0, @p1, ... in argument order.
    /// </summary>
    internal static class Sql
    {
        public static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] args)
        {
            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.Add(new SQLiteParameter("@p" + i, args[i] ?? DBNull.Value));
            }
            return command;
        }

        public static int Execute(SQLiteConnection connection, string sql, params object[] args)
        {
            using (SQLiteCommand command = Command(connection, sql, args))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(SQLiteConnection connection, string sql, params object[] args)
        {
            using (SQLiteCommand command = Command(connection, sql, args))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Rows as column-to-value maps (case-insensitive names, NULL as null), in the order selected.
        /// </summary>
        public static List<Dictionary<string, object>> Query(SQLiteConnection connection, string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using (SQLiteCommand command = Command(connection, sql, args))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static string Text(object value)
        {
            return (value == null || value is DBNull) ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int Int(object value, int fallback = 0)
        {
            return int.TryParse(Text(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : fallback;
        }

        public static DateTime Date(object value)
        {
            return DateTime.TryParse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : default;
        }

        public static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A 38-character "{...}" GUID in upper-case hex.
        /// </summary>
        public static string NewGuid()
        {
            return "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        }
    }

    /// <summary>
    /// Implemented by every object that stands for one table row, so a collection can delete it.
    /// </summary>
    internal interface IStored
    {
        Row Row { get; }
    }

    /// <summary>
    /// A model object kept in one table row: Update stores the row, GetLastError tells why the last
    /// write failed.
    /// </summary>
    public abstract class RowObject : IStored
    {
        private protected readonly Row row;

        private protected RowObject(Row row)
        {
            this.row = row;
        }

        Row IStored.Row => row;

        public virtual bool Update()
        {
            return row.Save();
        }

        public string GetLastError()
        {
            return row.Error;
        }
    }

    /// <summary>
    /// The values a row had when it was loaded, plus the columns set since. Save inserts a new row, or
    /// updates only the columns that were set, so writes made by others meanwhile survive.
    /// </summary>
    internal sealed class Row
    {
        private readonly Dictionary<string, object> values;
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Row(Repository repository, string table, Dictionary<string, object> values = null)
        {
            Repository = repository;
            Table = TableInfo.Get(table);
            this.values = values ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public Repository Repository { get; }

        public TableInfo Table { get; }

        public string Error { get; set; } = "";

        /// <summary>
        /// 0 until the row has been inserted.
        /// </summary>
        public int Id => Int(Table.Key);

        public object Get(string column)
        {
            return (changes.TryGetValue(column, out object value) || values.TryGetValue(column, out value)) ? value : null;
        }

        public string Text(string column) => Sql.Text(Get(column));

        public int Int(string column, int fallback = 0) => Sql.Int(Get(column), fallback);

        public bool Changed(string column) => changes.ContainsKey(column);

        public void Set(string column, object value)
        {
            changes[column] = value ?? "";
        }

        /// <summary>
        /// Writes the row and then runs afterWrite on the same connection, all in one transaction. On
        /// failure nothing is kept and Error holds the reason.
        /// </summary>
        public bool Save(Action<SQLiteConnection> afterWrite = null)
        {
            bool isNew = Id == 0;
            try
            {
                using (SQLiteConnection connection = Repository.Connect())
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    if (isNew)
                    {
                        Insert(connection);
                    }
                    else
                    {
                        Modify(connection);
                    }
                    afterWrite?.Invoke(connection);
                    transaction.Commit();
                }
                foreach (KeyValuePair<string, object> change in changes)
                {
                    values[change.Key] = change.Value;
                }
                changes.Clear();
                Error = "";
                return true;
            }
            catch (Exception e)
            {
                if (isNew)
                {
                    values.Remove(Table.Key);
                }
                Error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletes the row together with the rows that belong to it.
        /// </summary>
        public void Delete()
        {
            Repository.DeleteRows(Table.Name, Id);
        }

        private void Insert(SQLiteConnection connection)
        {
            string now = Sql.Now();
            if (Table.HasGuid && Text("ea_guid") == "")
            {
                changes["ea_guid"] = Sql.NewGuid();
            }
            if (Table.HasDates)
            {
                changes["CreatedDate"] = now;
                changes["ModifiedDate"] = now;
            }
            List<string> columns = changes.Keys.ToList();
            string sql = (columns.Count == 0)
                ? $"INSERT INTO {Table.Name} DEFAULT VALUES"
                : $"INSERT INTO {Table.Name} ({string.Join(", ", columns.Select(c => "[" + c + "]"))}) " +
                  $"VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
            Sql.Execute(connection, sql, columns.Select(c => changes[c]).ToArray());
            values[Table.Key] = connection.LastInsertRowId;
        }

        private void Modify(SQLiteConnection connection)
        {
            if (changes.Count == 0)
            {
                return;
            }
            if (Table.HasDates)
            {
                changes["ModifiedDate"] = Sql.Now();
            }
            List<string> columns = changes.Keys.ToList();
            string sql = $"UPDATE {Table.Name} SET {string.Join(", ", columns.Select((c, i) => $"[{c}] = @p{i}"))} " +
                         $"WHERE [{Table.Key}] = @p{columns.Count}";
            object[] args = columns.Select(c => changes[c]).Append(Id).ToArray();
            if (Sql.Execute(connection, sql, args) == 0)
            {
                throw new InvalidOperationException($"The {Table.Name} row {Id} no longer exists.");
            }
        }
    }
}
