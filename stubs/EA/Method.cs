// Stand-in for EA's automation API: Method (t_operation) with its Parameter (t_operationparams) and MethodTag (t_operationtag).
namespace EA
{
    /// <summary>
    /// A t_operation row: MethodID is OperationID, ParentID Object_ID, ReturnType Type, Alias Style,
    /// Visibility Scope. ClassifierID is the Classifier column as text.
    /// </summary>
    public class Method : IStored
    {
        private readonly Row row;
        private Collection parameters;
        private Collection taggedValues;

        internal Method(Row row)
        {
            this.row = row;
        }

        internal Method(Repository repository, int elementId, string name, string returnType)
        {
            row = new Row(repository, "t_operation");
            row.Set("Object_ID", elementId);
            row.Set("Name", name);
            row.Set("Type", returnType);
        }

        Row IStored.Row => row;

        public int MethodID => row.Id;

        public string MethodGUID => row.Text("ea_guid");

        public int ParentID => row.Int("Object_ID");

        public string Name
        {
            get => row.Text("Name");
            set => row.Set("Name", value);
        }

        public string Alias
        {
            get => row.Text("Style");
            set => row.Set("Style", value);
        }

        public string ReturnType
        {
            get => row.Text("Type");
            set => row.Set("Type", value);
        }

        public string Visibility
        {
            get => row.Text("Scope");
            set => row.Set("Scope", value);
        }

        public string Stereotype
        {
            get => row.Text("Stereotype");
            set => row.Set("Stereotype", value);
        }

        public string Notes
        {
            get => row.Text("Notes");
            set => row.Set("Notes", value);
        }

        public int Pos
        {
            get => row.Int("Pos");
            set => row.Set("Pos", value);
        }

        public string ClassifierID
        {
            get => row.Text("Classifier");
            set => row.Set("Classifier", value);
        }

        public Collection Parameters => parameters ??= row.Repository.Owned(() => MethodID,
            "t_operationparams", "OperationID = @p0", "Pos, ParamID", r => new Parameter(r),
            (name, type) => new Parameter(row.Repository, MethodID, name, type));

        public Collection TaggedValues => taggedValues ??= row.Repository.Owned(() => MethodID,
            "t_operationtag", "ElementID = @p0", "PropertyID", r => new MethodTag(r),
            (name, value) => new MethodTag(row.Repository, MethodID, name, value));

        public bool Update()
        {
            return row.Save();
        }

        public string GetLastError()
        {
            return row.Error;
        }
    }

    /// <summary>
    /// A t_operationparams row: Position is Pos, ClassifierID the Classifier column as text.
    /// ParameterGUID stays "" until the first Update.
    /// </summary>
    public class Parameter : IStored
    {
        private readonly Row row;

        internal Parameter(Row row)
        {
            this.row = row;
        }

        internal Parameter(Repository repository, int methodId, string name, string type)
        {
            row = new Row(repository, "t_operationparams");
            row.Set("OperationID", methodId);
            row.Set("Name", name);
            row.Set("Type", type);
        }

        Row IStored.Row => row;

        public string ParameterGUID => row.Text("ea_guid");

        public string Name
        {
            get => row.Text("Name");
            set => row.Set("Name", value);
        }

        public string Type
        {
            get => row.Text("Type");
            set => row.Set("Type", value);
        }

        public string Notes
        {
            get => row.Text("Notes");
            set => row.Set("Notes", value);
        }

        public int Position
        {
            get => row.Int("Pos");
            set => row.Set("Pos", value);
        }

        public string ClassifierID
        {
            get => row.Text("Classifier");
            set => row.Set("Classifier", value);
        }

        public bool Update()
        {
            return row.Save();
        }

        public string GetLastError()
        {
            return row.Error;
        }
    }

    /// <summary>
    /// A t_operationtag row: Name is the Property column, ElementID the operation.
    /// </summary>
    public class MethodTag : IStored
    {
        private readonly Row row;

        internal MethodTag(Row row)
        {
            this.row = row;
        }

        internal MethodTag(Repository repository, int methodId, string name, string value)
        {
            row = new Row(repository, "t_operationtag");
            row.Set("ElementID", methodId);
            row.Set("Property", name);
            row.Set("VALUE", value);
        }

        Row IStored.Row => row;

        public string Name => row.Text("Property");

        public string Value
        {
            get => row.Text("VALUE");
            set => row.Set("VALUE", value);
        }

        public string Notes
        {
            get => row.Text("NOTES");
            set => row.Set("NOTES", value);
        }

        public bool Update()
        {
            return row.Save();
        }

        public string GetLastError()
        {
            return row.Error;
        }
    }
}
