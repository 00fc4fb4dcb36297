// Stand-in for EA's automation API: Repository, the open model file plus the host's open diagrams and selection.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace EA
{
    /// <summary>
    /// The model is one SQLite file. No connection or transaction is held between calls, and every
    /// lookup reads the rows afresh, so writes made through other connections are always seen.
    /// </summary>
    public class Repository
    {
        private readonly List<int> openDiagrams = new List<int>();
        private string path;
        private Project project;

        /// <summary>
        /// Raised with the diagram id when OpenDiagram opens a diagram.
        /// </summary>
        public event Action<int> DiagramOpened;

        /// <summary>
        /// Raised with the diagram id when CloseDiagram closes an open diagram.
        /// </summary>
        public event Action<int> DiagramClosed;

        /// <summary>
        /// The model file's path.
        /// </summary>
        public string ConnectionString => path ?? "";

        public int LibraryVersion => 1721;

        /// <summary>
        /// What ShowInProjectView last selected; null until then.
        /// </summary>
        public Selection CurrentSelection { get; private set; }

        /// <summary>
        /// The file change counter in the SQLite file header, which SQLite increments on every write
        /// transaction, whichever connection makes it.
        /// </summary>
        public string LastUpdate
        {
            get
            {
                if (path == null)
                {
                    return "";
                }
                var header = new byte[28];
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    file.ReadExactly(header);
                }
                return BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(24)).ToString(CultureInfo.InvariantCulture);
            }
        }

        public string RepositoryType()
        {
            return "SL3";
        }

        /// <summary>
        /// Opens the model file; a file that does not exist yet gets the tables and one root model package.
        /// </summary>
        public bool OpenFile(string filename)
        {
            bool isNew = !File.Exists(filename);
            path = filename;
            openDiagrams.Clear();
            CurrentSelection = null;
            try
            {
                using (SQLiteConnection connection = Connect())
                {
                    Sql.Execute(connection, Schema.Create);
                }
                return !isNew || new Package(this, 0, "Model").Update();
            }
            catch (SQLiteException)
            {
                path = null;
                return false;
            }
        }

        /// <summary>
        /// Runs the statement and answers its rows as EADATA XML: one element per selected column, named
        /// as the statement names it, NULL as an empty element.
        /// </summary>
        public string SQLQuery(string sql)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\"?><EADATA><Dataset_0><Data>");
            using (SQLiteConnection connection = Connect())
            using (SQLiteCommand command = Sql.Command(connection, sql, Array.Empty<object>()))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    xml.Append("<Row>");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = XmlConvert.EncodeLocalName(reader.GetName(i));
                        string value = reader.IsDBNull(i) ? "" : SecurityElement.Escape(Sql.Text(reader.GetValue(i)));
                        xml.Append('<').Append(name).Append('>').Append(value).Append("</").Append(name).Append('>');
                    }
                    xml.Append("</Row>");
                }
            }
            return xml.Append("</Data></Dataset_0></EADATA>").ToString();
        }

        /// <summary>
        /// Runs the statement; a failure throws.
        /// </summary>
        public void Execute(string sql)
        {
            using (SQLiteConnection connection = Connect())
            {
                Sql.Execute(connection, sql);
            }
        }

        public Package GetPackageByID(int packageId)
        {
            return FindPackage(packageId) ?? throw NotFound("package", packageId);
        }

        public Element GetElementByID(int elementId)
        {
            return FindElement(elementId) ?? throw NotFound("element", elementId);
        }

        public Diagram GetDiagramByID(int diagramId)
        {
            return FindDiagram(diagramId) ?? throw NotFound("diagram", diagramId);
        }

        public Diagram GetDiagramByGuid(string guid)
        {
            return LoadOne("t_diagram", "ea_guid = @p0", row => new Diagram(row), guid) ?? throw NotFound("diagram", guid);
        }

        public Connector GetConnectorByID(int connectorId)
        {
            return LoadOne("t_connector", "Connector_ID = @p0", row => new Connector(row), connectorId) ?? throw NotFound("connector", connectorId);
        }

        public Attribute GetAttributeByID(int attributeId)
        {
            return LoadOne("t_attribute", "ID = @p0", row => new Attribute(row), attributeId) ?? throw NotFound("attribute", attributeId);
        }

        public Method GetMethodByID(int methodId)
        {
            return LoadOne("t_operation", "OperationID = @p0", row => new Method(row), methodId) ?? throw NotFound("method", methodId);
        }

        public Method GetMethodByGuid(string guid)
        {
            return LoadOne("t_operation", "ea_guid = @p0", row => new Method(row), guid) ?? throw NotFound("method", guid);
        }

        /// <summary>
        /// The diagram opened last that is still open, or null when none is.
        /// </summary>
        public Diagram GetCurrentDiagram()
        {
            return (openDiagrams.Count == 0) ? null : FindDiagram(openDiagrams[openDiagrams.Count - 1]);
        }

        public bool OpenDiagram(int diagramId)
        {
            if (FindDiagram(diagramId) == null)
            {
                return false;
            }
            openDiagrams.Remove(diagramId);
            openDiagrams.Add(diagramId);
            DiagramOpened?.Invoke(diagramId);
            return true;
        }

        public bool CloseDiagram(int diagramId)
        {
            if (!openDiagrams.Remove(diagramId))
            {
                return false;
            }
            DiagramClosed?.Invoke(diagramId);
            return true;
        }

        /// <summary>
        /// Every change is already written when it is made, so there is nothing left to save; answers
        /// whether the diagram is open.
        /// </summary>
        public bool SaveDiagram(int diagramId)
        {
            return openDiagrams.Contains(diagramId);
        }

        /// <summary>
        /// Diagrams are read afresh on every lookup, so there is nothing to reload; answers whether the
        /// diagram is open.
        /// </summary>
        public bool ReloadDiagram(int diagramId)
        {
            return openDiagrams.Contains(diagramId);
        }

        /// <summary>
        /// Makes the package, element, diagram, connector, attribute or method the current selection.
        /// </summary>
        public bool ShowInProjectView(object item)
        {
            EAContext context = item switch
            {
                Package package => new EAContext(ObjectType.otPackage, package.PackageID, package.Name, "Package"),
                Element element => new EAContext(ObjectType.otElement, element.ElementID, element.Name, element.Type),
                Diagram diagram => new EAContext(ObjectType.otDiagram, diagram.DiagramID, diagram.Name, "Diagram"),
                Connector connector => new EAContext(ObjectType.otConnector, connector.ConnectorID, connector.Name, connector.Type),
                Attribute attribute => new EAContext(ObjectType.otAttribute, attribute.AttributeID, attribute.Name, "Attribute"),
                Method method => new EAContext(ObjectType.otMethod, method.MethodID, method.Name, "Method"),
                _ => null,
            };
            if (context == null)
            {
                return false;
            }
            CurrentSelection = new Selection(context);
            return true;
        }

        /// <summary>
        /// Elements are read afresh on every lookup, so a change made through SQL needs no further
        /// notice; answers whether the element exists.
        /// </summary>
        public bool AdviseElementChange(int elementId)
        {
            return FindElement(elementId) != null;
        }

        public Project GetProjectInterface()
        {
            return project ??= new Project(this);
        }

        // ---------------
        // for the other model classes

        /// <summary>
        /// The host reads '\' as the path separator; here it is '/'.
        /// </summary>
        internal static string HostPath(string path)
        {
            return path.Replace('\\', '/');
        }

        internal SQLiteConnection Connect()
        {
            if (path == null)
            {
                throw new InvalidOperationException("No model file is open.");
            }
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString);
            connection.Open();
            return connection;
        }

        internal object Scalar(string sql, params object[] args)
        {
            using (SQLiteConnection connection = Connect())
            {
                return Sql.Scalar(connection, sql, args);
            }
        }

        internal List<Dictionary<string, object>> Query(string sql, params object[] args)
        {
            using (SQLiteConnection connection = Connect())
            {
                return Sql.Query(connection, sql, args);
            }
        }

        internal List<T> Load<T>(string table, string where, string order, Func<Row, T> make, params object[] args)
        {
            return Query($"SELECT * FROM {table} WHERE {where} ORDER BY {order}", args)
                .Select(values => make(new Row(this, table, values)))
                .ToList();
        }

        internal T LoadOne<T>(string table, string where, Func<Row, T> make, params object[] args)
        {
            return Load(table, where, "[" + TableInfo.Get(table).Key + "]", make, args).FirstOrDefault();
        }

        /// <summary>
        /// The rows of table whose where clause matches the owner's id as @p0; none while the owner has
        /// no id yet.
        /// </summary>
        internal Collection Owned<T>(Func<int> owner, string table, string where, string order, Func<Row, T> make,
            Func<string, string, object> addNew = null)
        {
            return new Collection(
                () => (owner() == 0) ? new List<object>() : Load(table, where, order, make, owner()).Cast<object>(),
                addNew);
        }

        internal Package FindPackage(int packageId)
        {
            return LoadOne("t_package", "Package_ID = @p0", row => new Package(row), packageId);
        }

        internal Element FindElement(int elementId)
        {
            return LoadOne("t_object", "Object_ID = @p0", row => new Element(row), elementId);
        }

        internal Diagram FindDiagram(int diagramId)
        {
            return LoadOne("t_diagram", "Diagram_ID = @p0", row => new Diagram(row), diagramId);
        }

        /// <summary>
        /// Deletes the row and the rows that belong to it; removing an element from a diagram also drops
        /// the diagram's links that lost an end, and a deleted diagram that is open is closed.
        /// </summary>
        internal void DeleteRows(string table, long key)
        {
            RowSet rows;
            using (SQLiteConnection connection = Connect())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                int diagramId = (table == "t_diagramobjects")
                    ? Sql.Int(Sql.Scalar(connection, "SELECT Diagram_ID FROM t_diagramobjects WHERE Instance_ID = @p0", key))
                    : 0;
                rows = ModelRows.Collect(connection, table, key);
                ModelRows.Delete(connection, rows);
                if (diagramId != 0)
                {
                    DiagramLink.RemoveStale(connection, diagramId);
                }
                transaction.Commit();
            }
            foreach (object diagram in rows.Keys("t_diagram"))
            {
                CloseDiagram(Sql.Int(diagram));
            }
        }

        /// <summary>
        /// Copies the row and the rows that belong to it under new ids; answers the copy's id.
        /// </summary>
        internal int CopyRows(string table, long key)
        {
            using (SQLiteConnection connection = Connect())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                long copy = ModelRows.Copy(connection, ModelRows.Collect(connection, table, key), table, key);
                transaction.Commit();
                return (int)copy;
            }
        }

        private static ArgumentException NotFound(string kind, object key)
        {
            return new ArgumentException($"There is no {kind} with {(key is string ? "GUID" : "ID")} {key}.");
        }
    }
}
