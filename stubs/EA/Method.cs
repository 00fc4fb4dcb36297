// Stand-in for EA's automation API: Method (t_operation) with its Parameter (t_operationparams) and MethodTag (t_operationtag).
namespace EA
{
    /// <summary>
    /// A t_operation row: MethodID is OperationID, ReturnType Type. ClassifierID is the Classifier column
    /// as text.
    /// </summary>
    public class Method : Feature
    {
        private Collection parameters;
        private Collection taggedValues;

        internal Method(Row row) : base(row) { }

        internal Method(Repository repository, int elementId, string name, string returnType)
            : base(repository, "t_operation", elementId, name, returnType) { }

        public int MethodID => row.Id;

        public string MethodGUID => row.Text("ea_guid");

        public string ReturnType
        {
            get => row.Text("Type");
            set => row.Set("Type", value);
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
    }

    /// <summary>
    /// A t_operationparams row: Position is Pos, ClassifierID the Classifier column as text.
    /// ParameterGUID stays "" until the first Update.
    /// </summary>
    public class Parameter : RowObject
    {
        internal Parameter(Row row) : base(row) { }

        internal Parameter(Repository repository, int methodId, string name, string type)
            : base(new Row(repository, "t_operationparams"))
        {
            row.Set("OperationID", methodId);
            row.Set("Name", name);
            row.Set("Type", type);
        }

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
    }

    /// <summary>
    /// A t_operationtag row: ElementID is the operation.
    /// </summary>
    public class MethodTag : Tag
    {
        internal MethodTag(Row row) : base(row) { }

        internal MethodTag(Repository repository, int methodId, string name, string value)
            : base(repository, "t_operationtag", "ElementID", methodId, name, value) { }
    }
}
