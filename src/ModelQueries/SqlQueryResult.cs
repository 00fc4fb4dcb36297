/*
 * Runs SQL against the active repository and keeps the reply as an XML tree of
 * EADATA/Dataset_0/Data, with one Row element per result row and one child element per column. The
 * string constructor goes through the repository's SQLQuery call, first rewriting wildcards and
 * concatenation outside quotes unless the repository is Jet. The parameterised constructor reads
 * the SQLite file directly and builds the same tree, so HasRows, GetRows, LookupValue and the
 * other readers work on either. Errors inside a constructor are caught, set HasError and are
 * logged. The static helpers build LIKE clauses and escape quotes, and ExecuteSql runs statements
 * that change data.
 */
using System.Data.SQLite;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace ModelQueries
{
    internal class SqlQueryResult
    {
        /// <summary>
        /// The Data element holding the rows, or null when no query ran or the reply had no Data
        /// section.
        /// </summary>
        private readonly XmlNode _data;

        public int ChildCount
        {
            get {return (_data == null) ? 0 : _data.ChildNodes.Count;}
        }

        private bool _sqlError;

        public bool HasError
        {
            get {return _sqlError;}
            private set { _sqlError = value;}
        }
        public SqlQueryResult(string sql)
        {
            // Only the empty string is skipped here; HasError stays false and the result has no
            // rows.
            if (sql == "")
            {
                return;
            }
            try
            {
                // On Jet the SQL is sent unchanged; on any other DBMS TranWildCard rewrites *, ?
                // and & outside quoted literals.
                if (!IsJetRepository()) { sql = TranWildCard(sql); }

                var xml = EaReader.ActiveRepository.SQLQuery(sql);
                // An empty reply counts as an error, whereas a reply without a Data element is a
                // normal result with no rows.
                if (string.IsNullOrEmpty(xml))
                {
                    HasError = true;
                    Logger.WriteLog("SQLQuery.Error", "Empty result");
                    Logger.WriteLog("SQLQuery.SQL", sql);
                }
                else
                {
                    if (xml.Contains("<Data>"))
                    {
                        var doc = new XmlDocument {
                            PreserveWhitespace = true
                        };

                        doc.LoadXml(xml);

                        // If any of the three levels is missing, an indexer yields null and the
                        // next access throws, which the catch turns into HasError.
                        _data = doc["EADATA"]["Dataset_0"]["Data"];
                    }
                }
            }
            catch(System.Exception e)
            {
                HasError = true;

                Logger.WriteLog("SQLQuery.Error", e);
                Logger.WriteLog("SQLQuery.SQL", sql);
            }
        }

        /// <summary>
        /// Runs a SELECT whose values are bound as parameters @p0, @p1, ... on the repository's
        /// SQLite file, the one ExecuteSql writes through, and holds its rows as an SQLQuery reply.
        /// </summary>
        public SqlQueryResult(string sql, params object[] values)
        {
            try
            {
                var doc = new XmlDocument();
                // The skeleton is built first, so an empty or failed query still leaves _data
                // non-null, and a failure partway keeps the rows already read.
                _data = doc.AppendChild(doc.CreateElement("EADATA")).AppendChild(doc.CreateElement("Dataset_0")).AppendChild(doc.CreateElement("Data"));
                // Unlike ExecuteSql, no repository type, version or file extension is checked
                // before the connection string is used as the SQLite data source.
                using var conn = new SQLiteConnection("Data Source=" + EaReader.ActiveRepository.ConnectionString + ";Version=3;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                // Value i is bound as @p plus i, so placeholders are @p0, @p1 in argument order;
                // this path applies no wildcard rewriting to the SQL.
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    XmlNode row = _data.AppendChild(doc.CreateElement("Row"));
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Each column becomes an element named by its column name or alias, so
                        // that name must be a valid XML name or CreateElement throws and ends in
                        // HasError; a NULL value becomes an empty string via DBNull.
                        row.AppendChild(doc.CreateElement(reader.GetName(i))).InnerText = System.Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (System.Exception e)
            {
                HasError = true;
                Logger.WriteLog("SQLQuery.Error", e);
                Logger.WriteLog("SQLQuery.SQL", sql);
            }
        }

        public bool HasRows()
        {
            if (_data == null)
            {
                return false;
            }

            if (_data.ChildNodes.Count == 0)
            {
                return false;
            }

            // The concatenated text of all rows must be non-empty, so rows whose every column is
            // empty or NULL count as no rows.
            return _data.InnerText != "";
        }

        public IdSet GetIntValues()
        {
            var buf = new IdSet("", ';');

            if (!HasRows())
            {
                return buf;
            }

            // Each row's InnerText joins all its columns, which fits one-column results; a row
            // with columns 12 and 3 reads as 123, and text that isn't an integer is skipped.
            foreach (XmlNode n in _data)
            {
                if (int.TryParse(n.InnerText, out var parentId))
                {
                    buf.Add(parentId);
                }
            }

            return buf;
        }

        public DelimitedSet GetStringValues()
        {
            var buf = new DelimitedSet("", ',');

            if (!HasRows())
            {
                return buf;
            }

            foreach (XmlNode n in _data)
            {
                buf.AddItems(n.InnerText);
            }

            return buf;
        }

        public StringPairList GetFirstRow()
        {
            if (!HasRows())
            {
                return null;
            }

            // The loop returns on its first pass, so only the first Row is read; keys are
            // upper-cased column names.
            foreach (XmlNode node in _data.ChildNodes)
            {
                var buf = new StringPairList();

                foreach (XmlNode no in node.ChildNodes)
                {
                    buf.Add(no.Name.ToUpper(), no.InnerText);
                }

                return buf;
            }

            return null;
        }

        /// <summary>
        /// Iterator: nothing runs until the first MoveNext, and each row is a fresh StringPairList
        /// keyed by upper-cased column name, so a column Object_ID is keyed OBJECT_ID.
        /// </summary>
        public IEnumerator<StringPairList> GetRows()
        {
            if (!HasRows())
            {
                yield break;
            }
            foreach (XmlNode node in _data.ChildNodes)
            {
                var ord = new StringPairList();
                foreach (XmlNode row in node.ChildNodes)
                {
                    ord.Add(row.Name.ToUpper(), row.InnerText);
                }
                yield return ord;
            }
        }

        /// <summary>
        /// The rows of GetRows in a form that foreach takes.
        /// </summary>
        public IEnumerable<StringPairList> EnumerateRows()
        {
            // The using disposes the iterator even when the caller's foreach stops early.
            using var rows = GetRows();
            while (rows.MoveNext())
            {
                yield return rows.Current;
            }
        }

        public string LookupValue(string parent, string where, string item)
        {
            if (!HasRows())
            {
                return "";
            }

            // The XPath is absolute and matches names case-sensitively, unlike GetRows'
            // upper-cased keys; parent Object_ID, where 12 and item Name give
            // /EADATA/Dataset_0/Data/Row/Name[../Object_ID='12'], the Name of the first row whose
            // Object_ID is 12.
            var node = _data.SelectSingleNode("/EADATA/Dataset_0/Data/Row/" + item
                                              + "[../" + parent + @"='" + where + @"']");

            return node == null ? "" : node.InnerText;
        }

        public override string ToString()
        {
            // First column of the first row, or an empty string, which suits single-value queries
            // such as a COUNT.
            return _data?["Row"]?.FirstChild?.InnerText ?? "";
        }

        /// <summary>
        /// レポジトリのDBMSが、Jetかを判定
        /// </summary>
        /// <returns>Jetの場合、true</returns>
        public static bool IsJetRepository()
        {
            return EaReader.ActiveRepository.RepositoryType() == "JET";
        }

        /// <summary>
        /// SQL文でのシングル クォードを2つのに置換する
        /// </summary>
        /// <param name="sql"></param>
        /// <returns>置換後の文字列</returns>
        public static string EscapeSqlQuotes(string sql)
        {
            // Null becomes an empty string; O'Neil becomes O''Neil.
            return (sql ?? "").Replace("'", "''");
        }

        /// <summary>
        /// LIKE演算子で使用可能なパターンを作成する
        /// </summary>
        /// <param name="key">対象文字列</param>
        /// <param name="isContain">True: 部分一致(for Contain) / False: 先頭一致(for Equal)</param>
        /// <returns>パターン, Jetの時はSQLにパターンマッチの指定を加える</returns>
        public static string ToSqlLikePattern(string key, bool isContain)
        {
            string pattern;
            string suffix = "";
            string wild;
            
            // Jet matches a wildcard character literally when it is enclosed in brackets, so no
            // ESCAPE clause is added.
            if (IsJetRepository())
            {
                var sb = new StringBuilder();
                var s = key ?? "";
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '[' || c == '*' || c == '?' || c == '#')
                    {
                        sb.Append('[').Append(c).Append(']'); // リテラルとして扱えるよう括弧で囲む
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                pattern = sb.ToString();
                wild = "*";
            }
            else
            {
                var isSqlSvr = EaReader.ActiveRepository.RepositoryType() == "SQLSVR";
                var sb = new StringBuilder();
                var s = key ?? "";
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    // Other DBMSs escape with ! as declared by the ESCAPE suffix; [ is escaped
                    // only on SQL Server, where it opens a character class.
                    if (c == '!' || c == '%' || c == '_' || (isSqlSvr && c == '['))
                    {
                        sb.Append('!');
                    }
                    sb.Append(c);
                }
                pattern = sb.ToString();
                wild = "%";
                suffix = @" ESCAPE '!'";
            }

            // Example (non-Jet, isContain true): key 50%_a becomes 50!%!_a, then %50!%!_a%,
            // returning LIKE '%50!%!_a%' ESCAPE '!'; on Jet, a*b gives LIKE '*a[*]b*'.
            if (isContain)
            {
                pattern = wild + pattern + wild;
            }

            // Quotes are doubled after the wildcards are added, and the pattern stays inside
            // quotes, so TranWildCard leaves it untouched.
            return "LIKE '" + EscapeSqlQuotes(pattern) + "'" + suffix;
        }

        /// <summary>
        /// Wildcardを、SQLに沿って変換する(引用符外)
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private static string TranWildCard(string sql)
        {
            // 単純な '→'' 置換ではなく、引用符内/外の状態を追跡しながら文字単位で処理する。
            // Wildcard ('&','*','?') の置換は引用符外に限る。
            // Wildcard の解釈は呼び出し側の責任（LIKE/GLOB/=等、文脈に応じた指定を行うこと）。
            var result = new StringBuilder(sql.Length);
            // An unpaired quote leaves everything after it treated as quoted, so no later wildcard
            // is rewritten; sql must not be null.
            bool inQuote = false;
            foreach (char c in sql)
            {
                if (c == '\'')
                {
                    // 引用符内の '' はエスケープなので、暗黙的にクオート状態が切り替わる。
                    inQuote = !inQuote;
                    result.Append(c);
                }
                else if (inQuote)
                {
                    result.Append(c); // 引用符内はそのまま
                }
                else
                {
                    switch (c)
                    {
                        case '*': result.Append('%'); break;
                        case '?': result.Append('_'); break;
                        // Example: Name & 'a*' becomes Name || 'a*', with the * inside the literal
                        // kept.
                        case '&': result.Append("||"); break;
                        default: result.Append(c); break;
                    }
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// INSERT, UPDATE, DELETEのSQLを実行する
        /// </summary>
        /// <param name="sql"></param>
        /// <returns>成否</returns>
        public static bool ExecuteSql(string sql)
        {
            // SQLite の場合は System.Data.SQLite を直接使用するため、EA API(EaReader.ActiveRepository.Execute)を経由しない。
            if (EaReader.ActiveRepository.LibraryVersion > 1720)
            {
                string connStr = EaReader.ActiveRepository.ConnectionString;
                // Only library versions above 1720 with a .qea or .qeax connection string take
                // this path; a failure here returns false without falling back to Execute.
                if (connStr.EndsWith(".qea", System.StringComparison.OrdinalIgnoreCase) ||
                    connStr.EndsWith(".qeax", System.StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using (var conn = new SQLiteConnection("Data Source=" + connStr + ";Version=3;"))
                        {
                            conn.Open();
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = sql;
                                cmd.ExecuteNonQuery();
                                return true;
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.WriteLog("Execute.Error(SQLite)", e);
                        Logger.WriteLog("Execute.SQL", sql);
                        return false;
                    }
                }
            }
            if (EaReader.ActiveRepository.RepositoryType() != "SL3")
            {
                // Only these exact texts, with single spaces around =, are rewritten, and only on
                // the Execute path for repository types other than SL3.
                sql = sql.Replace("PDATA1 = ''", "PDATA1 = NULL");
                sql = sql.Replace("PDATA2 = ''", "PDATA2 = NULL");
                sql = sql.Replace("PDATA3 = ''", "PDATA3 = NULL");
                sql = sql.Replace("PDATA4 = ''", "PDATA4 = NULL");
                sql = sql.Replace("PDATA5 = ''", "PDATA5 = NULL");
            }

            try
            {
                EaReader.ActiveRepository.Execute(sql);
            }
            catch (System.Exception e)
            {
                Logger.WriteLog("Execute.Error", e);
                Logger.WriteLog("Execute.SQL", sql);
                return false;
            }

            return true;
        }
    }
}
