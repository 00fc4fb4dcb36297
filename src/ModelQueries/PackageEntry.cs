/*
 * Wraps one package from the EA repository, copying its name, notes, ids and dates into JSON-named
 * properties, and offers create, clone and save operations on it. The private package field is
 * filled once, by the private constructor or by Load looking it up from PackageId, and later calls
 * reuse it. Entries built from an id or a StringPairList resolve the package lazily, because each
 * create or tagged-value method calls Load(PackageId) first. isNewPackage marks a package added by
 * CreatePackage, so the first SaveChanges is logged as a new record rather than an update.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Xml.Linq;
namespace ModelQueries {
    internal class PackageEntry {
        [JsonPropertyName("packageID")]
        public int PackageId { get; private set; }
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        [JsonPropertyName("owning PackageID")]
        public int ParentId { get; set; }
        [JsonPropertyName("path")]
        public string Path { get => PackageCollection.GetPackagePath(PackageId); }
        [JsonPropertyName("created date/time")]
        public DateTime? CreatedDate { get; set; }
        [JsonPropertyName("last modified date/time")]
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// A null or zero id leaves every property at its default, so HasData returns false.
        /// </summary>
        public PackageEntry(int? packageId) { Load(packageId); }

        /// <summary>
        /// A new package is not loaded, so its properties stay at their defaults until SaveChanges
        /// copies the saved values back.
        /// </summary>
        private PackageEntry(EA.Package package, bool isNew = false) { this.package = package; isNewPackage = isNew; if (!isNew) { Load(this.package.PackageID); } }

        private void Load(int? packageId) {
            if (packageId == null || packageId == 0) { return; }
            try {
                package ??= RepositoryLookup.FindPackage(packageId.Value);
                if (package == null) { return; }
                Name = package.Name;
                // Empty notes become a null Description.
                Description = NullableConverter.EmptyToNull(package.Notes);
                PackageId = package.PackageID;
                ParentId = package.ParentID;
                CreatedDate = package.Created;
                ModifiedDate = package.Modified;
            } catch (Exception ex) { Logger.WriteError("Package", ex); }

        }
        /// <summary>
        /// No repository object is held here, so HasData depends only on the "PC" value; a missing
        /// "PC" gives 0 and HasData returns false.
        /// </summary>
        public PackageEntry(StringPairList values) {
            if (values == null) { return; }
            Name = values.GetText("NM", "");
            PackageId = values.GetInt("PC", 0);
            ParentId = values.GetInt("PA", 0);
        }
        public bool HasData() => package != null || PackageId != 0;
        public bool IsModelPackage() => package?.IsModel ?? false;
        public static PackageCollection RootPackageFilter() => new PackageCollection("WHERE Parent_ID = 0");
        internal DiagramCollection GetDiagramGuids() {
            var diagrams = new DiagramCollection("");
            // Each returned guid becomes a visible DiagramInfo in a collection that starts with an
            // empty filter.
            var query = new SqlQueryResult($"SELECT ea_guid FROM t_diagram WHERE Package_ID = {PackageId}");
            foreach (var guid in query.GetStringValues()) { diagrams.AddVisible(new DiagramInfo(guid)); }
            return diagrams;
        }
        /// <summary>
        /// Only top-level elements (ParentID = 0) are matched, and package-type objects are left
        /// out because GetChildPackageFilter covers them.
        /// </summary>
        internal ElementCollection GetElementFilter() { return new ElementCollection($"WHERE Package_ID = {PackageId} AND ParentID = 0 AND NOT Object_Type = 'Package'"); }
        internal PackageCollection GetChildPackageFilter() => new PackageCollection($"WHERE Parent_ID = {PackageId}");
        public DiagramInfo? CreateDiagram(string name) {
            // An empty name returns null without setting an error.
            if (name == "") { return null; }
            Load(PackageId);
            if (package == null) { ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId); return null; }
            // The model root cannot hold diagrams.
            if (package.IsModel) {
                Logger.WriteError("Package.CreateDiagram", "Diagrams cannot be created under the root package.");
                return null;
            }
            try { return new DiagramInfo(package.Diagrams, name); } catch (Exception ex) {
                Logger.WriteError("Package.CreateDiagram", ex);
                ErrorMessages.SetError(ex);
                return null;
            }
        }
        public ModelElement? CreateElement(string name, string type) {
            // A blank type returns null without an error, and both name and type are trimmed
            // before use.
            if (type.Trim() == "") { return null; }
            Load(PackageId);
            try { return ModelElement.FindOrCreate(package.Elements, name.Trim(), type.Trim()); } catch (Exception ex) {
                Logger.WriteError("Package.CreateElement", ex);
                ErrorMessages.SetError(ex);
                return null;
            }
        }
        internal PackageEntry CreatePackage() {
            Load(PackageId);
            // The child is added with empty name and type, and it stays that way until SaveChanges
            // is called on the returned entry.
            try { return new PackageEntry(package.Packages.AddNew("", ""), isNew: true); } catch (Exception ex) {
                Logger.WriteError("Package.CreatePackage", ex);
                ErrorMessages.SetError(ex);
                return null;
            }
        }

        internal PackageEntry ClonePackage() {
            Load(PackageId);
            if (package == null) { ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId); return null; }
            // The clone is wrapped as an existing package, so its fields are loaded at once from
            // the copied object.
            var clone = new PackageEntry(package.Clone(), isNew: false);
            if (!clone.HasData()) { return null; }
            return clone;
        }
        internal string GetGuid() { return package.PackageGUID; }
        /// <summary>
        /// A null argument keeps the current value, and parentId 0 is turned into null, so passing
        /// 0 leaves ParentID unchanged rather than moving the package to the root.
        /// </summary>
        internal bool SaveChanges(string? name, string? notes, int? parentId, string? stereotype) {
            if (package == null) { ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId); return false; }
            try {
                var isUpdate = !isNewPackage;
                parentId = NullableConverter.ZeroToNull(parentId);
                // Only a changed parent is checked: it is rejected if it equals this package's own
                // id or if no package can be loaded for it.
                if (parentId != null && parentId != package.ParentID) {
                    if (parentId == PackageId) { ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageInfo); return false; }
                    if (!(new PackageEntry(parentId).HasData())) { ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId); return false; }
                }
                package.Name = name ?? package.Name;
                package.Notes = notes ?? package.Notes;
                package.ParentID = parentId ?? package.ParentID;
                package.StereotypeEx = stereotype ?? package.StereotypeEx;
                // If Update fails, the repository's last error is logged and reported, with
                // UpdateFailed used when it gives no message.
                if (!package.Update()) { Logger.WriteError("Package.Update", package.GetLastError()); ErrorMessages.SetErrorOrDefault(package.GetLastError(), ErrorMessages.ErrorCode.UpdateFailed); return false; }
                // isUpdate was read before isNewPackage is cleared, so the first save of a new
                // package is logged as a creation.
                ModifyLog.LogChange("Package", package.PackageID, isUpdate);
                isNewPackage = false;
                // A new package's id is only known after Update, so the properties are copied back
                // from the repository object.
                PackageId = package.PackageID;
                Name = package.Name;
                Description = package.Notes;
                ParentId = package.ParentID;
            } catch (Exception ex) {
                Logger.WriteError("Package.Update", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The result is whatever Property.Set returns; a package without an element passes null
        /// tagged values.
        /// </summary>
        public bool HasTaggedValue(TaggedValue taggedValue) { Load(PackageId); return Property.Set(package?.Element?.TaggedValues, taggedValue); }
        internal Properties GetTaggedValues() { return new Properties(package?.Element?.TaggedValues); }
        private EA.Package? package;
        private bool isNewPackage;
    }
}
