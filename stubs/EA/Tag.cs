// Stand-in for EA's automation API: Tag, what TaggedValue, AttributeTag, MethodTag and ConnectorTag share.
namespace EA
{
    /// <summary>
    /// A tag row: Name is the Property column, the owner's id is in the owner column. The tag tables
    /// spell Value and Notes in capitals; SQLite and Row take column names in any case.
    /// </summary>
    public abstract class Tag : RowObject
    {
        private protected Tag(Row row) : base(row) { }

        private protected Tag(Repository repository, string table, string ownerColumn, int ownerId, string name, string value)
            : base(new Row(repository, table))
        {
            row.Set(ownerColumn, ownerId);
            row.Set("Property", name);
            row.Set("Value", value);
        }

        public string Name => row.Text("Property");

        public string Value
        {
            get => row.Text("Value");
            set => row.Set("Value", value);
        }

        public string Notes
        {
            get => row.Text("Notes");
            set => row.Set("Notes", value);
        }
    }
}
