// Stand-in for EA's automation API: Attribute (t_attribute) and its AttributeTag (t_attributetag).
namespace EA
{
    /// <summary>
    /// A t_attribute row: AttributeID is ID, ClassifierID Classifier.
    /// </summary>
    public class Attribute : Feature
    {
        private Collection taggedValues;

        internal Attribute(Row row) : base(row) { }

        internal Attribute(Repository repository, int elementId, string name, string type)
            : base(repository, "t_attribute", elementId, name, type) { }

        public int AttributeID => row.Id;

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
    }

    /// <summary>
    /// A t_attributetag row: ElementID is the attribute.
    /// </summary>
    public class AttributeTag : Tag
    {
        internal AttributeTag(Row row) : base(row) { }

        internal AttributeTag(Repository repository, int attributeId, string name, string value)
            : base(repository, "t_attributetag", "ElementID", attributeId, name, value) { }
    }
}
