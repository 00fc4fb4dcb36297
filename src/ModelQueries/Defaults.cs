namespace ModelQueries
{
    /// <summary>
    /// Default values and conversions for the query scope mode
    /// </summary>
    internal class Defaults
    {
        /// <summary>
        /// Current scope mode for query execution.
        ///
        /// Two values are supported:
        /// - "CurrentDiagram": Use the scope of the active diagram.
        /// - "EntireModel": Always use model scope, even if a diagram is active.
        /// </summary>
        public const string CurrentDiagramScope = "CurrentDiagram";
        public const string EntireModelScope = "EntireModel";

        /// <summary>
        /// Scope used when no valid scope is given
        /// </summary>
        public static string DefaultScope = EntireModelScope;

        /// <summary>
        /// Convert boolean to scope mode string
        /// </summary>
        public static string ScopeFromFlag(bool isModelWide)
        {
            return isModelWide ? EntireModelScope : CurrentDiagramScope;
        }

        /// <summary>
        /// Convert a scope name or number (0 = CurrentDiagram, 1 = EntireModel) to a scope mode string
        /// </summary>
        public static string ScopeFromName(string scopeModeString)
        {
            if (scopeModeString == null)
            {
                return DefaultScope;
            }

            int scopeNumber;
            // Numbers are tried first, and int.TryParse accepts surrounding spaces and a sign, so
            // " 1" gives EntireModel, while "2" or "-1" falls back to DefaultScope rather than
            // failing.
            if (int.TryParse(scopeModeString, out scopeNumber))
            {
                switch (scopeNumber)
                {
                    case 0:
                        return CurrentDiagramScope;
                    case 1:
                        return EntireModelScope;
                    default:
                        return DefaultScope;
                }
            }

            // Name match is exact and case-sensitive: "entiremodel" falls through to DefaultScope.
            if (scopeModeString == CurrentDiagramScope ||
                scopeModeString == EntireModelScope)
            {
                return scopeModeString;
            }

            return DefaultScope;
        }

        /// <summary>
        /// Checks whether the scope mode means the current diagram
        /// </summary>
        public static bool IsCurrentDiagram(string scopeMode)
        {
            if (scopeMode != null)
            {
                // An unrecognised non-null name gives false here, even when DefaultScope is
                // CurrentDiagram.
                return scopeMode == CurrentDiagramScope;
            }

            // Null follows DefaultScope, matching ScopeFromName(null); since DefaultScope is a
            // writable field, changing it changes both.
            return DefaultScope == CurrentDiagramScope;
        }
    }
}
