/*
 * Holds a list of packages read from the package table, and keeps a static id-to-package cache
 * used to build slash-separated package paths and to search packages by name. The cache is filled
 * on the first call to GetPackagePath or FindByName and stays until ResetIndex clears it. Until
 * then, packages changed in the meantime are not seen by those two methods.
 */
using System;
using System.Collections.ObjectModel;

namespace ModelQueries
{
    internal partial class PackageCollection : Collection<PackageEntry>
    {
        private const string PackageQuery = "SELECT t_package.Name AS NM, t_package.Package_ID AS PC, t_package.Parent_ID AS PA FROM t_package";

        /// <summary>
        /// The filter is appended after the base query, so it must start with a clause such as
        /// WHERE; the default empty filter gives an empty collection.
        /// </summary>
        public PackageCollection(string filter = "")
        {
            if (filter == "")
            {
                return;
            }
            foreach (StringPairList item in new SqlQueryResult("SELECT t_package.Name AS NM, t_package.Package_ID AS PC, t_package.Parent_ID AS PA FROM t_package " + filter).EnumerateRows())
            {
                AddPackage(new PackageEntry(item));
            }
        }

        public void AddPackage(PackageEntry package)
        {
            Add(package);
        }

        public bool HasItems()
        {
            return base.Count > 0;
        }

        public static string GetPackagePath(int packageId)
        {
            LoadCache();
            string text = "";
            int num = packageId;
            // The path is built by walking parent ids up to the first id not in the cache: C
            // (parent 3) under B (parent 1) under A (parent 0) gives "/A/B/C", and an unknown id
            // gives an empty string.
            while (true)
            {
                checked
                {
                    if (!packageCache!.ContainsKey(num))
                    {
                        break;
                    }
                    PackageEntry package = packageCache![num];
                    text = "/" + package.Name + text;
                    num = package.ParentId;
                }
            }
            return text;
        }

        private static void LoadCache()
        {
            if (packageCache != null)
            {
                return;
            }
            packageCache = new System.Collections.Generic.Dictionary<int, PackageEntry>();
            foreach (StringPairList item in new SqlQueryResult("SELECT t_package.Name AS NM, t_package.Package_ID AS PC, t_package.Parent_ID AS PA FROM t_package").EnumerateRows())
            {
                PackageEntry package = new PackageEntry(item);
                packageCache.Add(package.PackageId, package);
            }
        }

        public static void ResetIndex()
        {
            packageCache = null;
        }

        public static PackageCollection FindByName(string name, bool exactMatch)
        {
            LoadCache();
            PackageCollection packages = new PackageCollection("");
            checked
            {
                foreach (PackageEntry value in packageCache!.Values)
                {
                    // Exact mode compares with ==; otherwise the name must contain the text under
                    // case-sensitive ordinal matching, and packages without a name are skipped.
                    if (exactMatch)
                    {
                        if (!(value.Name == name))
                        {
                            continue;
                        }
                    }
                    else if (!(value.Name?.Contains(name) ?? false))
                    {
                        continue;
                    }
                    packages.AddPackage(value);
                }
                return packages;
            }
        }

        private static System.Collections.Generic.Dictionary<int, PackageEntry>? packageCache;
    }
}
