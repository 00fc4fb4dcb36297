/*
 * Resolves numeric IDs and GUID strings to packages, elements, diagrams, connectors, attributes
 * and methods of EaReader.ActiveRepository, returning null instead of throwing. Each lookup first
 * turns away IDs of zero or below and null or empty GUIDs without touching the repository. It then
 * wraps the repository call in a catch-all, so any exception comes back as null, including one
 * raised because ActiveRepository itself is null. Callers therefore test for null rather than
 * catch, and can't tell a bad ID from a failing repository.
 */
namespace ModelQueries
{
    internal static class RepositoryLookup
    {
        /// <summary>
        /// パッケージを取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Package FindPackage(int id)
        {
            // Zero and negative values are treated as no ID and answered with null before any
            // repository call; every Find method here keeps the same guard.
            if (id <= 0)
            {
                return null;
            }

            try
            {
                // Whatever the repository returns, null included, is passed straight back.
                return EaReader.ActiveRepository.GetPackageByID(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// エレメントを取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Element FindElement(int id)
        {
            if (id <= 0)
            {
                return null;
            }

            try
            {
                return EaReader.ActiveRepository.GetElementByID(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 図を取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Diagram FindDiagram(int id)
        {
            if (id <= 0)
            {
                return null;
            }

            try
            {
                return EaReader.ActiveRepository.GetDiagramByID(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 図を取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Diagram FindDiagramByGuid(string id)
        {
            // Only null and empty strings are screened here; a non-empty string that isn't a GUID
            // still reaches the repository and becomes null only if that call throws.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                return EaReader.ActiveRepository.GetDiagramByGuid(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// コネクタを取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Connector FindConnector(int id)
        {
            if (id <= 0)
            {
                return null;
            }

            try
            {
                return EaReader.ActiveRepository.GetConnectorByID(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 属性を取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Attribute FindAttribute(int id)
        {
            if (id <= 0)
            {
                return null;
            }

            try
            {
                return EaReader.ActiveRepository.GetAttributeByID(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 操作を取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Method FindMethod(int id)
        {
            if (id <= 0)
            {
                return null;
            }

            try
            {
                // FindMethod and FindMethodByGuid reach the same kind of object, one by numeric ID
                // and one by GUID string, under the same null rules.
                return EaReader.ActiveRepository.GetMethodByID(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 操作を取得する
        /// </summary>
        /// <param name="id">求められないときはNull</param>
        public static EA.Method FindMethodByGuid(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                return EaReader.ActiveRepository.GetMethodByGuid(id);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
