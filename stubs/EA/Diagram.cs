// Stand-in for EA's automation API: Diagram (t_diagram) with its DiagramObject (t_diagramobjects) and DiagramLink (t_diagramlinks) rows.
using System;
using System.Data.SQLite;
using System.Linq;

namespace EA
{
    /// <summary>
    /// A t_diagram row. A qualified type such as "SysML1.4::Requirement" is stored as a Logical
    /// diagram with "MDGDgm=SysML1.4::Requirement;" in StyleEx, which MetaType reads back; a new
    /// diagram of an unknown type is refused.
    /// </summary>
    public class Diagram : RowObject
    {
        private Collection diagramObjects;
        private Collection diagramLinks;

        internal Diagram(Row row) : base(row) { }

        internal Diagram(Repository repository, int packageId, int parentId, string name, string type)
            : base(new Row(repository, "t_diagram"))
        {
            row.Set("Package_ID", packageId);
            row.Set("ParentID", parentId);
            row.Set("Name", name);
            if (type.Contains("::"))
            {
                row.Set("Diagram_Type", "Logical");
                row.Set("StyleEx", "MDGDgm=" + type + ";");
            }
            else if (Types.Contains(type))
            {
                row.Set("Diagram_Type", type);
            }
            else
            {
                throw new ArgumentException($"\"{type}\" is not a diagram type.");
            }
        }

        /// <summary>
        /// The built-in diagram types; any other type without "::" is refused.
        /// </summary>
        private static readonly string[] Types =
        {
            "Activity", "Analysis", "Collaboration", "Component", "CompositeStructure", "Custom", "Deployment",
            "InteractionOverview", "Logical", "Object", "Package", "Sequence", "Statechart", "Timing", "Use Case",
        };

        public int DiagramID => row.Id;

        public string DiagramGUID => row.Text("ea_guid");

        public string Name
        {
            get => row.Text("Name");
            set => row.Set("Name", value);
        }

        public string Notes
        {
            get => row.Text("Notes");
            set => row.Set("Notes", value);
        }

        public string Type => row.Text("Diagram_Type");

        /// <summary>
        /// The MDGDgm entry of StyleEx, else Type.
        /// </summary>
        public string MetaType
        {
            get
            {
                string entry = StyleEx.Split(';').FirstOrDefault(s => s.StartsWith("MDGDgm=", StringComparison.Ordinal));
                return (entry == null) ? Type : entry.Substring("MDGDgm=".Length);
            }
        }

        public int PackageID
        {
            get => row.Int("Package_ID");
            set => row.Set("Package_ID", value);
        }

        public int ParentID
        {
            get => row.Int("ParentID");
            set => row.Set("ParentID", value);
        }

        public string StyleEx
        {
            get => row.Text("StyleEx");
            set => row.Set("StyleEx", value);
        }

        public string ExtendedStyle
        {
            get => row.Text("ExtendedStyle");
            set => row.Set("ExtendedStyle", value);
        }

        public DateTime CreatedDate => Sql.Date(row.Get("CreatedDate"));

        public DateTime ModifiedDate => Sql.Date(row.Get("ModifiedDate"));

        public Collection DiagramObjects => diagramObjects ??= row.Repository.Owned(() => DiagramID,
            "t_diagramobjects", "Diagram_ID = @p0", "Sequence, Instance_ID", r => new DiagramObject(r),
            (name, type) => new DiagramObject(row.Repository, DiagramID));

        public Collection DiagramLinks => diagramLinks ??= row.Repository.Owned(() => DiagramID,
            "t_diagramlinks", "DiagramID = @p0", "Instance_ID", r => new DiagramLink(r),
            (name, type) => new DiagramLink(row.Repository, DiagramID));

        /// <summary>
        /// The element's object on this diagram, or null when the element is not on it.
        /// </summary>
        public DiagramObject GetDiagramObjectByID(int elementId, string diagramObjectId)
        {
            return row.Repository.Load("t_diagramobjects", "Diagram_ID = @p0 AND Object_ID = @p1", "Sequence, Instance_ID",
                r => new DiagramObject(r), DiagramID, elementId).FirstOrDefault();
        }

        public bool FindElementInDiagram(int elementId)
        {
            return GetDiagramObjectByID(elementId, "") != null;
        }

        /// <summary>
        /// Numbers the diagram's messages 1, 2, ... in their present order, closing gaps and doubles.
        /// </summary>
        public bool ReorderMessages()
        {
            using (SQLiteConnection connection = row.Repository.Connect())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                var messages = Sql.Query(connection, "SELECT Connector_ID FROM t_connector WHERE DiagramID = @p0 ORDER BY SeqNo, Connector_ID", DiagramID);
                for (int i = 0; i < messages.Count; i++)
                {
                    Sql.Execute(connection, "UPDATE t_connector SET SeqNo = @p0 WHERE Connector_ID = @p1 AND NOT SeqNo = @p0",
                        i + 1, messages[i]["Connector_ID"]);
                }
                transaction.Commit();
            }
            return true;
        }
    }

    /// <summary>
    /// A t_diagramobjects row; y grows negative downwards, so top is above bottom. The colours and the
    /// border width are the LCol, BFol, BCol and LWth entries of Style, -1 when absent.
    /// </summary>
    public class DiagramObject : RowObject
    {
        internal DiagramObject(Row row) : base(row) { }

        internal DiagramObject(Repository repository, int diagramId)
            : base(new Row(repository, "t_diagramobjects"))
        {
            row.Set("Diagram_ID", diagramId);
        }

        public int ElementID
        {
            get => row.Int("Object_ID");
            set => row.Set("Object_ID", value);
        }

        public int left
        {
            get => row.Int("RectLeft");
            set => row.Set("RectLeft", value);
        }

        public int right
        {
            get => row.Int("RectRight");
            set => row.Set("RectRight", value);
        }

        public int top
        {
            get => row.Int("RectTop");
            set => row.Set("RectTop", value);
        }

        public int bottom
        {
            get => row.Int("RectBottom");
            set => row.Set("RectBottom", value);
        }

        public int Sequence
        {
            get => row.Int("Sequence");
            set => row.Set("Sequence", value);
        }

        public string Style
        {
            get => row.Text("ObjectStyle");
            set => row.Set("ObjectStyle", value);
        }

        public int BorderColor
        {
            get => GetStyleValue("LCol");
            set => SetStyleValue("LCol", value);
        }

        public int FontColor
        {
            get => GetStyleValue("BFol");
            set => SetStyleValue("BFol", value);
        }

        public int BackgroundColor
        {
            get => GetStyleValue("BCol");
            set => SetStyleValue("BCol", value);
        }

        public int BorderLineWidth
        {
            get => GetStyleValue("LWth");
            set => SetStyleValue("LWth", value);
        }

        /// <summary>
        /// Stores the object and adds links for the connectors that now have both ends on the diagram.
        /// </summary>
        public override bool Update()
        {
            return row.Save(connection => DiagramLink.AddMissing(connection, 0, row.Int("Diagram_ID")));
        }

        private int GetStyleValue(string key)
        {
            string entry = Style.Split(';').FirstOrDefault(s => s.StartsWith(key + "=", StringComparison.Ordinal));
            return (entry == null) ? -1 : Sql.Int(entry.Substring(key.Length + 1), -1);
        }

        private void SetStyleValue(string key, int value)
        {
            var entries = Style.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !s.StartsWith(key + "=", StringComparison.Ordinal))
                .Append(key + "=" + value);
            Style = string.Join(";", entries) + ";";
        }
    }

    /// <summary>
    /// A t_diagramlinks row: how a connector is drawn on one diagram.
    /// </summary>
    public class DiagramLink : RowObject
    {
        internal DiagramLink(Row row) : base(row) { }

        internal DiagramLink(Repository repository, int diagramId)
            : base(new Row(repository, "t_diagramlinks"))
        {
            row.Set("DiagramID", diagramId);
        }

        public int ConnectorID
        {
            get => row.Int("ConnectorID");
            set => row.Set("ConnectorID", value);
        }

        public string Geometry
        {
            get => row.Text("Geometry");
            set => row.Set("Geometry", value);
        }

        public string Path
        {
            get => row.Text("Path");
            set => row.Set("Path", value);
        }

        public bool IsHidden
        {
            get => row.Int("Hidden") != 0;
            set => row.Set("Hidden", value ? 1 : 0);
        }

        public LinkLineStyle LineStyle
        {
            get => (LinkLineStyle)row.Int("LineStyle", (int)LinkLineStyle.LineStyleCustomLine);
            set => row.Set("LineStyle", (int)value);
        }

        public int LineColor
        {
            get => row.Int("LineColor", -1);
            set => row.Set("LineColor", value);
        }

        public int LineWidth
        {
            get => row.Int("LineWidth");
            set => row.Set("LineWidth", value);
        }

        /// <summary>
        /// Adds a link wherever a connector has both ends on a diagram and no link yet; a connector that
        /// belongs to one diagram (a message) only there. 0 for connectorId or diagramId means any.
        /// </summary>
        internal static void AddMissing(SQLiteConnection connection, int connectorId, int diagramId)
        {
            Sql.Execute(connection,
                "INSERT INTO t_diagramlinks (DiagramID, ConnectorID) " +
                "SELECT DISTINCT a.Diagram_ID, c.Connector_ID FROM t_connector c " +
                "JOIN t_diagramobjects a ON a.Object_ID = c.Start_Object_ID " +
                "JOIN t_diagramobjects b ON b.Object_ID = c.End_Object_ID AND b.Diagram_ID = a.Diagram_ID " +
                "WHERE (@p0 = 0 OR c.Connector_ID = @p0) AND (@p1 = 0 OR a.Diagram_ID = @p1) " +
                "AND (IFNULL(c.DiagramID, 0) = 0 OR c.DiagramID = a.Diagram_ID) " +
                "AND NOT EXISTS (SELECT 1 FROM t_diagramlinks l WHERE l.DiagramID = a.Diagram_ID AND l.ConnectorID = c.Connector_ID)",
                connectorId, diagramId);
        }

        /// <summary>
        /// Drops the diagram's links whose connector no longer has both ends on it.
        /// </summary>
        internal static void RemoveStale(SQLiteConnection connection, int diagramId)
        {
            Sql.Execute(connection,
                "DELETE FROM t_diagramlinks WHERE DiagramID = @p0 AND ConnectorID IN (" +
                "SELECT c.Connector_ID FROM t_connector c " +
                "WHERE NOT EXISTS (SELECT 1 FROM t_diagramobjects o WHERE o.Diagram_ID = @p0 AND o.Object_ID = c.Start_Object_ID) " +
                "OR NOT EXISTS (SELECT 1 FROM t_diagramobjects o WHERE o.Diagram_ID = @p0 AND o.Object_ID = c.End_Object_ID))",
                diagramId);
        }
    }
}
