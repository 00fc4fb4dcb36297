// Stand-in for EA's automation API: Attribute (t_attribute) and its AttributeTag (t_attributetag).
namespace EA
{
    /// <summary>
    /// A t_attribute row: AttributeID is ID, ParentID Object_ID, Alias Style, Visibility Scope,
    /// ClassifierID Classifier.
    /// </summary>
    public class Attribute : IStored
    {
        private readonly Row row;
        private Collection taggedValues;

        internal Attribute(Row row)
        {
            this.row = row;
        }

        internal Attribute(Repository repository, int elementId, string name, string type)
        {
            row = new Row(repository, "t_attribute");
            row.Set("Object_ID", elementId);
            row.Set("Name", name);
            row.Set("Type", type);
        }

        Row IStored.Row => row;

        public int AttributeID => row.Id;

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

        public string Type
        {
            get => row.Text("Type");
            set => row.Set("Type", value);
        }

        public string Default
        {
            get => row.Text("Default");
            set => row.Set("Default", value);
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

        public string LowerBound
        {
            get => row.Text("LowerBound");
            set => row.Set("LowerBound", value);
        }

        public string UpperBound
        {
            get => row.Text("UpperBound");
            set => row.Set("UpperBound", value);
        }

        public int ClassifierID
        {
            get => row.Int("Classifier");
            set => row.Set("Classifier", value);
        }

        public Collection TaggedValues => taggedValues ??= row.Repository.Owned(() => AttributeID,
            "t_attributetag", "ElementID = @p0", "PropertyID", r => new AttributeTag(r),
            (name, value) => new AttributeTag(row.Repository, AttributeID, name, value));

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
    /// A t_attributetag row: Name is the Property column, ElementID the attribute.
    /// </summary>
    public class AttributeTag : IStored
    {
        private readonly Row row;

        internal AttributeTag(Row row)
        {
            this.row = row;
        }

        internal AttributeTag(Repository repository, int attributeId, string name, string value)
        {
            row = new Row(repository, "t_attributetag");
            row.Set("ElementID", attributeId);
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
