// Stand-in for EA's automation API: Package, a t_package row plus its own t_object row of type Package.
using System;
using System.Data.SQLite;
using System.Globalization;

namespace EA
{
    /// <summary>
    /// A t_package row. Its t_object row (Object_Type 'Package', PDATA1 = Package_ID, the same ea_guid,
    /// Package_ID = the parent package) is written with it and is what Element answers.
    /// </summary>
    public class Package : RowObject
    {
        /// <summary>
        /// t_package columns mirrored on the package's t_object row.
        /// </summary>
        private static readonly (string Package, string Element)[] Mirrored =
        {
            ("Name", "Name"),
            ("Notes", "Note"),
            ("Parent_ID", "Package_ID"),
        };

        private string stereotypes;
        private Collection packages;
        private Collection elements;
        private Collection diagrams;

        internal Package(Row row) : base(row) { }

        internal Package(Repository repository, int parentId, string name)
            : base(new Row(repository, "t_package"))
        {
            row.Set("Parent_ID", parentId);
            row.Set("Name", name);
        }

        public int PackageID => row.Id;

        public string PackageGUID => row.Text("ea_guid");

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

        public int ParentID
        {
            get => row.Int("Parent_ID");
            set => row.Set("Parent_ID", value);
        }

        /// <summary>
        /// A root package (no parent) is a model.
        /// </summary>
        public bool IsModel => ParentID == 0;

        public DateTime Created => Sql.Date(row.Get("CreatedDate"));

        public DateTime Modified => Sql.Date(row.Get("ModifiedDate"));

        /// <summary>
        /// Kept on the package's t_object row and its t_xref "Stereotypes" row.
        /// </summary>
        public string StereotypeEx
        {
            get => stereotypes ?? Xref.ReadStereotypes(row.Repository, PackageGUID, Element?.Stereotype ?? "");
            set => stereotypes = value ?? "";
        }

        public Element Element => (PackageID == 0) ? null : row.Repository.LoadOne("t_object",
            "Object_Type = 'Package' AND PDATA1 = @p0", r => new Element(r), PackageID.ToString(CultureInfo.InvariantCulture));

        public Collection Packages => packages ??= row.Repository.Owned(() => PackageID,
            "t_package", "Parent_ID = @p0", "TPos, Package_ID", r => new Package(r),
            (name, type) => new Package(row.Repository, PackageID, name));

        /// <summary>
        /// The package's top-level elements; nested ones are in their parent's Elements.
        /// </summary>
        public Collection Elements => elements ??= row.Repository.Owned(() => PackageID,
            "t_object", "Package_ID = @p0 AND ParentID = 0 AND Object_Type <> 'Package'", "TPos, Object_ID", r => new Element(r),
            (name, type) => new Element(row.Repository, PackageID, 0, name, type));

        public Collection Diagrams => diagrams ??= row.Repository.Owned(() => PackageID,
            "t_diagram", "Package_ID = @p0 AND ParentID = 0", "TPos, Diagram_ID", r => new Diagram(r),
            (name, type) => new Diagram(row.Repository, PackageID, 0, name, type));

        /// <summary>
        /// Stores a copy of the package and all its contents under new ids, next to it, and answers it.
        /// </summary>
        public Package Clone()
        {
            return row.Repository.FindPackage(row.Repository.CopyRows("t_package", PackageID));
        }

        public override bool Update()
        {
            bool isNew = PackageID == 0;
            bool saved = row.Save(connection =>
            {
                string id = PackageID.ToString(CultureInfo.InvariantCulture);
                // The package tree has no cycles: a package cannot be moved under one of its own packages.
                for (int parent = ParentID; !isNew && parent != 0;
                    parent = Sql.Int(Sql.Scalar(connection, "SELECT Parent_ID FROM t_package WHERE Package_ID = @p0", parent)))
                {
                    if (parent == PackageID)
                    {
                        throw new InvalidOperationException("A package cannot be moved under one of its own packages.");
                    }
                }
                if (isNew)
                {
                    Sql.Execute(connection,
                        "INSERT INTO t_object (Object_Type, Name, Note, Package_ID, PDATA1, ea_guid, CreatedDate, ModifiedDate) " +
                        "VALUES ('Package', @p0, @p1, @p2, @p3, @p4, @p5, @p5)",
                        Name, Notes, ParentID, id, PackageGUID, Sql.Now());
                }
                foreach ((string packageColumn, string elementColumn) in Mirrored)
                {
                    if (!isNew && row.Changed(packageColumn))
                    {
                        UpdateElement(connection, elementColumn, row.Get(packageColumn), id);
                    }
                }
                if (stereotypes != null)
                {
                    UpdateElement(connection, "Stereotype", Xref.FirstShortName(stereotypes), id);
                    Xref.WriteStereotypes(connection, PackageGUID, "element property", stereotypes);
                }
            });
            if (saved)
            {
                stereotypes = null;
            }
            return saved;
        }

        private static void UpdateElement(SQLiteConnection connection, string column, object value, string packageId)
        {
            Sql.Execute(connection, $"UPDATE t_object SET [{column}] = @p0 WHERE Object_Type = 'Package' AND PDATA1 = @p1", value, packageId);
        }
    }
}
