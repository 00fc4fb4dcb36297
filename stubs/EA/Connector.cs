// Stand-in for EA's automation API: Connector (t_connector) with its ConnectorEnd, ConnectorTag and Property.
namespace EA
{
    /// <summary>
    /// A t_connector row: ClientID is Start_Object_ID, SupplierID End_Object_ID, Color LineColor,
    /// Width IsBold, SequenceNo SeqNo, MiscData[i] PDATA(i+1). TransitionEvent,
    /// TransitionGuard and TransitionAction are PDATA1 to PDATA3.
    /// </summary>
    public class Connector : RowObject
    {
        private string stereotypes;
        private Collection taggedValues;

        internal Connector(Row row) : base(row) { }

        /// <summary>
        /// A qualified type such as "SysML1.4::Satisfy" is stored as its base type with the qualified
        /// name as stereotype.
        /// </summary>
        internal Connector(Repository repository, int clientId, string name, string type)
            : base(new Row(repository, "t_connector"))
        {
            row.Set("Start_Object_ID", clientId);
            row.Set("Name", name);
            if (type.Contains("::"))
            {
                row.Set("Connector_Type", Xref.BaseType(type, "Association"));
                StereotypeEx = type;
            }
            else
            {
                row.Set("Connector_Type", type);
            }
        }

        public int ConnectorID => row.Id;

        public string ConnectorGUID => row.Text("ea_guid");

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

        public string Type => row.Text("Connector_Type");

        public string Subtype
        {
            get => row.Text("Subtype");
            set => row.Set("Subtype", value);
        }

        public string Direction
        {
            get => row.Text("Direction");
            set => row.Set("Direction", value);
        }

        public int ClientID
        {
            get => row.Int("Start_Object_ID");
            set => row.Set("Start_Object_ID", value);
        }

        public int SupplierID
        {
            get => row.Int("End_Object_ID");
            set => row.Set("End_Object_ID", value);
        }

        public int Color
        {
            get => row.Int("LineColor", -1);
            set => row.Set("LineColor", value);
        }

        public int Width
        {
            get => row.Int("IsBold");
            set => row.Set("IsBold", value);
        }

        /// <summary>
        /// The diagram a message belongs to, 0 for other connectors.
        /// </summary>
        public int DiagramID
        {
            get => row.Int("DiagramID");
            set => row.Set("DiagramID", value);
        }

        public int SequenceNo
        {
            get => row.Int("SeqNo");
            set => row.Set("SeqNo", value);
        }

        public string StyleEx => row.Text("StyleEx");

        /// <summary>
        /// A sequence message on its diagram runs level from the centre of its sender's object to the
        /// centre of its receiver's, at y = -(100 + 40 * SequenceNo); other connectors give the stored
        /// points.
        /// </summary>
        public int StartPointX => IsDrawnMessage ? CentreX(ClientID) : row.Int("PtStartX");

        public int StartPointY => IsDrawnMessage ? MessageY : row.Int("PtStartY");

        public int EndPointX => IsDrawnMessage ? CentreX(SupplierID) : row.Int("PtEndX");

        public int EndPointY => IsDrawnMessage ? MessageY : row.Int("PtEndY");

        private bool IsDrawnMessage => Type == "Sequence" && DiagramID != 0;

        private int MessageY => -(100 + 40 * SequenceNo);

        private int CentreX(int elementId)
        {
            return Sql.Int(row.Repository.Scalar("SELECT (RectLeft + RectRight) / 2 FROM t_diagramobjects WHERE Diagram_ID = @p0 AND Object_ID = @p1",
                DiagramID, elementId));
        }

        /// <summary>
        /// The first stereotype's name.
        /// </summary>
        public string Stereotype => row.Text("Stereotype");

        /// <summary>
        /// All stereotypes, comma-separated, with their profile where they have one.
        /// </summary>
        public string StereotypeEx
        {
            get => stereotypes ?? Xref.ReadStereotypes(row.Repository, ConnectorGUID, Stereotype);
            set
            {
                stereotypes = value ?? "";
                row.Set("Stereotype", Xref.FirstShortName(stereotypes));
            }
        }

        public string TransitionEvent
        {
            get => row.Text("PDATA1");
            set => row.Set("PDATA1", value);
        }

        public string TransitionGuard
        {
            get => row.Text("PDATA2");
            set => row.Set("PDATA2", value);
        }

        public string TransitionAction
        {
            get => row.Text("PDATA3");
            set => row.Set("PDATA3", value);
        }

        public string[] MiscData => new[] { row.Text("PDATA1"), row.Text("PDATA2"), row.Text("PDATA3"), row.Text("PDATA4"), row.Text("PDATA5") };

        /// <summary>
        /// The Source* columns; set values are stored by Update of the end or of the connector.
        /// </summary>
        public ConnectorEnd ClientEnd => new ConnectorEnd(this, row, "Source");

        /// <summary>
        /// The Dest* columns; set values are stored by Update of the end or of the connector.
        /// </summary>
        public ConnectorEnd SupplierEnd => new ConnectorEnd(this, row, "Dest");

        public Collection TaggedValues => taggedValues ??= row.Repository.Owned(() => ConnectorID,
            "t_connectortag", "ElementID = @p0", "PropertyID", r => new ConnectorTag(r),
            (name, value) => new ConnectorTag(row.Repository, ConnectorID, name, value));

        /// <summary>
        /// The message property IsReturn, kept in PDATA4 as "1" or "0".
        /// </summary>
        public Collection Properties => new Collection(() => new object[] { new Property("IsReturn", row, "PDATA4") });

        /// <summary>
        /// Stores the connector and adds links on the diagrams that show both of its ends; refused when
        /// an end is no element.
        /// </summary>
        public override bool Update()
        {
            foreach (int end in new[] { ClientID, SupplierID })
            {
                if (row.Repository.FindElement(end) == null)
                {
                    row.Error = $"There is no element with ID {end}.";
                    return false;
                }
            }
            bool saved = row.Save(connection =>
            {
                if (stereotypes != null)
                {
                    Xref.WriteStereotypes(connection, ConnectorGUID, "connector property", stereotypes);
                }
                DiagramLink.AddMissing(connection, ConnectorID, 0);
            });
            if (saved)
            {
                stereotypes = null;
            }
            return saved;
        }
    }

    /// <summary>
    /// One end of a connector: its Source* or Dest* columns (Role, Card, Access, Aggregation, Navigable).
    /// </summary>
    public class ConnectorEnd
    {
        private readonly Connector connector;
        private readonly Row row;
        private readonly string side;

        internal ConnectorEnd(Connector connector, Row row, string side)
        {
            this.connector = connector;
            this.row = row;
            this.side = side;
        }

        public string Role
        {
            get => row.Text(side + "Role");
            set => row.Set(side + "Role", value);
        }

        public string Cardinality
        {
            get => row.Text(side + "Card");
            set => row.Set(side + "Card", value);
        }

        public string Visibility
        {
            get => row.Text(side + "Access");
            set => row.Set(side + "Access", value);
        }

        public int Aggregation
        {
            get => row.Int(side + "Aggregation");
            set => row.Set(side + "Aggregation", value);
        }

        public string Navigable
        {
            get => row.Text(side + "Navigable");
            set => row.Set(side + "Navigable", value);
        }

        public bool Update()
        {
            return connector.Update();
        }

        public string GetLastError()
        {
            return connector.GetLastError();
        }
    }

    /// <summary>
    /// A t_connectortag row: ElementID is the connector.
    /// </summary>
    public class ConnectorTag : Tag
    {
        internal ConnectorTag(Row row) : base(row) { }

        internal ConnectorTag(Repository repository, int connectorId, string name, string value)
            : base(repository, "t_connectortag", "ElementID", connectorId, name, value) { }
    }

    /// <summary>
    /// A connector property kept in one of its columns; a bool value is written as "1" or "0".
    /// </summary>
    public class Property
    {
        private readonly Row row;
        private readonly string column;

        internal Property(string name, Row row, string column)
        {
            Name = name;
            this.row = row;
            this.column = column;
        }

        public string Name { get; }

        public object Value
        {
            get => row.Text(column);
            set => row.Set(column, (value is bool flag) ? (flag ? "1" : "0") : Sql.Text(value));
        }
    }
}
