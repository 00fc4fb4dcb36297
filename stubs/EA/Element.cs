// Stand-in for EA's automation API: Element (a t_object row) with its TaggedValue, CustomProperty and Partition.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EA
{
    /// <summary>
    /// A t_object row. Notes is the Note column, Subtype NType, ClassifierID Classifier, MiscData[i]
    /// PDATA(i+1); PropertyType is the element whose ea_guid PDATA1 holds.
    /// </summary>
    public class Element : RowObject
    {
        private string stereotypes;
        private Collection elements;
        private Collection diagrams;
        private Collection connectors;
        private Collection attributes;
        private Collection methods;
        private Collection taggedValues;
        private Collection customProperties;
        private Collection partitions;

        internal Element(Row row) : base(row) { }

        /// <summary>
        /// A qualified type such as "BPMN2.0::Activity" is stored as its base type with the qualified
        /// name as stereotype.
        /// </summary>
        internal Element(Repository repository, int packageId, int parentId, string name, string type)
            : base(new Row(repository, "t_object"))
        {
            row.Set("Package_ID", packageId);
            row.Set("ParentID", parentId);
            row.Set("Name", name);
            if (type.Contains("::"))
            {
                row.Set("Object_Type", Xref.BaseType(type, "Class"));
                StereotypeEx = type;
            }
            else
            {
                row.Set("Object_Type", type);
            }
        }

        public int ElementID => row.Id;

        public string ElementGUID => row.Text("ea_guid");

        public string Name
        {
            get => row.Text("Name");
            set => row.Set("Name", value);
        }

        public string Alias
        {
            get => row.Text("Alias");
            set => row.Set("Alias", value);
        }

        public string Notes
        {
            get => row.Text("Note");
            set => row.Set("Note", value);
        }

        public string Type
        {
            get => row.Text("Object_Type");
            set => row.Set("Object_Type", value);
        }

        /// <summary>
        /// The name after "::" of the first stereotype when that is qualified, else Type.
        /// </summary>
        public string MetaType
        {
            get
            {
                string first = StereotypeEx.Split(',')[0].Trim();
                return first.Contains("::") ? Xref.ShortName(first) : Type;
            }
        }

        public int Subtype
        {
            get => row.Int("NType");
            set => row.Set("NType", value);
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

        public int ClassifierID
        {
            get => row.Int("Classifier");
            set => row.Set("Classifier", value);
        }

        public string ClassifierName => NameOf(ClassifierID);

        public int PropertyType
        {
            get => Sql.Int(row.Repository.Scalar("SELECT Object_ID FROM t_object WHERE ea_guid = @p0", row.Text("PDATA1")));
            set => row.Set("PDATA1", Sql.Text(row.Repository.Scalar("SELECT ea_guid FROM t_object WHERE Object_ID = @p0", value)));
        }

        public string PropertyTypeName => NameOf(PropertyType);

        public string Multiplicity
        {
            get => row.Text("Multiplicity");
            set => row.Set("Multiplicity", value);
        }

        /// <summary>
        /// The first stereotype's name. Setting it works as setting StereotypeEx.
        /// </summary>
        public string Stereotype
        {
            get => row.Text("Stereotype");
            set => StereotypeEx = value;
        }

        /// <summary>
        /// All stereotypes, comma-separated, with their profile where they have one.
        /// </summary>
        public string StereotypeEx
        {
            get => stereotypes ?? Xref.ReadStereotypes(row.Repository, ElementGUID, Stereotype);
            set
            {
                stereotypes = value ?? "";
                row.Set("Stereotype", Xref.FirstShortName(stereotypes));
            }
        }

        public bool Locked => row.Int("Locked") != 0;

        public DateTime Created => Sql.Date(row.Get("CreatedDate"));

        public DateTime Modified => Sql.Date(row.Get("ModifiedDate"));

        public string[] MiscData => new[] { row.Text("PDATA1"), row.Text("PDATA2"), row.Text("PDATA3"), row.Text("PDATA4"), row.Text("PDATA5") };

        public Diagram CompositeDiagram
        {
            get
            {
                int diagramId = row.Int("CompositeDiagram_ID");
                return (diagramId == 0) ? null : row.Repository.FindDiagram(diagramId);
            }
        }

        public Collection Elements => elements ??= row.Repository.Owned(() => ElementID,
            "t_object", "ParentID = @p0", "TPos, Object_ID", r => new Element(r),
            (name, type) => new Element(row.Repository, PackageID, ElementID, name, type));

        public Collection Diagrams => diagrams ??= row.Repository.Owned(() => ElementID,
            "t_diagram", "ParentID = @p0", "TPos, Diagram_ID", r => new Diagram(r),
            (name, type) => new Diagram(row.Repository, PackageID, ElementID, name, type));

        /// <summary>
        /// Connectors with this element at either end.
        /// </summary>
        public Collection Connectors => connectors ??= row.Repository.Owned(() => ElementID,
            "t_connector", "Start_Object_ID = @p0 OR End_Object_ID = @p0", "Connector_ID", r => new Connector(r),
            (name, type) => new Connector(row.Repository, ElementID, name, type));

        public Collection Attributes => attributes ??= row.Repository.Owned(() => ElementID,
            "t_attribute", "Object_ID = @p0", "Pos, ID", r => new Attribute(r),
            (name, type) => new Attribute(row.Repository, ElementID, name, type));

        public Collection Methods => methods ??= row.Repository.Owned(() => ElementID,
            "t_operation", "Object_ID = @p0", "Pos, OperationID", r => new Method(r),
            (name, type) => new Method(row.Repository, ElementID, name, type));

        public Collection TaggedValues => taggedValues ??= row.Repository.Owned(() => ElementID,
            "t_objectproperties", "Object_ID = @p0", "PropertyID", r => new TaggedValue(r),
            (name, value) => new TaggedValue(row.Repository, ElementID, name, value));

        public Collection Partitions => partitions ??= row.Repository.Owned(() => ElementID,
            "t_objectpartitions", "Object_ID = @p0", "Pos, PartitionID", r => new Partition(r));

        /// <summary>
        /// The custom properties kept in t_xref; an Action always has its "kind". Changed values are
        /// stored by the element's Update.
        /// </summary>
        public Collection CustomProperties => customProperties ??= new Collection(() =>
        {
            List<CustomProperty> properties = Xref.ReadCustomProperties(row.Repository, ElementGUID);
            if (Type == "Action" && properties.All(p => p.Name != "kind"))
            {
                properties.Add(new CustomProperty("kind", "ActionKind", "", "") { Changed = true });
            }
            return properties;
        });

        /// <summary>
        /// Links the diagram with this GUID to the element ("" removes the link) and stores it.
        /// </summary>
        public bool SetCompositeDiagram(string diagramGuid)
        {
            int diagramId = 0;
            if (!string.IsNullOrEmpty(diagramGuid))
            {
                diagramId = Sql.Int(row.Repository.Scalar("SELECT Diagram_ID FROM t_diagram WHERE ea_guid = @p0", diagramGuid));
                if (diagramId == 0)
                {
                    row.Error = $"There is no diagram with GUID {diagramGuid}.";
                    return false;
                }
            }
            row.Set("CompositeDiagram_ID", diagramId);
            return Update();
        }

        /// <summary>
        /// Writes the linked document to the file; false when the element has none.
        /// </summary>
        public bool SaveLinkedDocument(string fileName)
        {
            string document = row.Text("LinkedDocument");
            if (document == "")
            {
                row.Error = "The element has no linked document.";
                return false;
            }
            try
            {
                File.WriteAllText(Repository.HostPath(fileName), document, Encoding.Latin1);
                return true;
            }
            catch (Exception e)
            {
                row.Error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the file as the linked document; Update stores it.
        /// </summary>
        public bool LoadLinkedDocument(string fileName)
        {
            try
            {
                row.Set("LinkedDocument", File.ReadAllText(Repository.HostPath(fileName), Encoding.Latin1));
                return true;
            }
            catch (Exception e)
            {
                row.Error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets the element's default appearance; item 0 is the fill colour, 1 the font colour, 2 the
        /// border colour and 3 the border width. Update stores it.
        /// </summary>
        public bool SetAppearance(int scope, int item, int value)
        {
            string[] columns = { "Backcolor", "Fontcolor", "Bordercolor", "BorderWidth" };
            if (item < 0 || item >= columns.Length)
            {
                row.Error = $"Unknown appearance item {item}.";
                return false;
            }
            row.Set(columns[item], value);
            return true;
        }

        /// <summary>
        /// Stores a copy of the element and what it owns (features, tags, nested elements, child
        /// diagrams) under new ids and answers it.
        /// </summary>
        public Element Clone()
        {
            return row.Repository.FindElement(row.Repository.CopyRows("t_object", ElementID));
        }

        public override bool Update()
        {
            List<CustomProperty> properties = ChangedCustomProperties();
            bool saved = row.Save(connection =>
            {
                if (stereotypes != null)
                {
                    Xref.WriteStereotypes(connection, ElementGUID, "element property", stereotypes);
                }
                if (properties != null)
                {
                    Xref.WriteCustomProperties(connection, ElementGUID, properties);
                }
            });
            if (saved)
            {
                stereotypes = null;
                properties?.ForEach(p => p.Changed = false);
            }
            return saved;
        }

        /// <summary>
        /// All custom properties when one of them changed, else null.
        /// </summary>
        private List<CustomProperty> ChangedCustomProperties()
        {
            if (customProperties == null && Type != "Action")
            {
                return null;
            }
            List<CustomProperty> properties = CustomProperties.Items.Cast<CustomProperty>().ToList();
            return properties.Any(p => p.Changed) ? properties : null;
        }

        private string NameOf(int elementId)
        {
            return Sql.Text(row.Repository.Scalar("SELECT Name FROM t_object WHERE Object_ID = @p0", elementId));
        }
    }

    /// <summary>
    /// A t_objectproperties row: Object_ID is the element.
    /// </summary>
    public class TaggedValue : Tag
    {
        internal TaggedValue(Row row) : base(row) { }

        internal TaggedValue(Repository repository, int elementId, string name, string value)
            : base(repository, "t_objectproperties", "Object_ID", elementId, name, value) { }
    }

    /// <summary>
    /// One "@PROP=@NAME=..@ENDNAME;@TYPE=..@ENDTYPE;@VALU=..@ENDVALU;@PRMT=..@ENDPRMT;@ENDPROP;" entry of
    /// the element's "CustomProperties" t_xref row.
    /// </summary>
    public class CustomProperty
    {
        private string value;

        internal CustomProperty(string name, string kind, string value, string prompt)
        {
            Name = name;
            Kind = kind;
            this.value = value;
            Prompt = prompt;
        }

        public string Name { get; }

        public string Value
        {
            get => value;
            set
            {
                this.value = value ?? "";
                Changed = true;
            }
        }

        internal string Kind { get; }

        internal string Prompt { get; }

        internal bool Changed { get; set; }
    }

    /// <summary>
    /// A t_objectpartitions row: one operand or partition of the element.
    /// </summary>
    public class Partition : IStored
    {
        private readonly Row row;

        internal Partition(Row row)
        {
            this.row = row;
        }

        Row IStored.Row => row;

        public string Name => row.Text("Name");

        public int Size => row.Int("Size");
    }
}
