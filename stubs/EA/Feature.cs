// Stand-in for EA's automation API: Feature, what Attribute (t_attribute) and Method (t_operation) share.
namespace EA
{
    /// <summary>
    /// A t_attribute or t_operation row: ParentID is Object_ID, Alias Style, Visibility Scope.
    /// </summary>
    public abstract class Feature : RowObject
    {
        private protected Feature(Row row) : base(row) { }

        private protected Feature(Repository repository, string table, int elementId, string name, string type)
            : base(new Row(repository, table))
        {
            row.Set("Object_ID", elementId);
            row.Set("Name", name);
            row.Set("Type", type);
        }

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

        public string Notes
        {
            get => row.Text("Notes");
            set => row.Set("Notes", value);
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

        public int Pos
        {
            get => row.Int("Pos");
            set => row.Set("Pos", value);
        }
    }
}
