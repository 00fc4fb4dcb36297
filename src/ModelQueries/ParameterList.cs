using System.Collections.ObjectModel;

namespace ModelQueries
{
    /// <summary>
    /// The parameters of one operation, loaded from t_operationparams rows or from the operation's
    /// own collection; only the latter can add parameters.
    /// </summary>
    internal class ParameterList : Collection<ParameterModel>
    {
        private readonly EA.Collection eaParameters;

        /// <summary>
        /// The where text is appended after a single space, so it must be a complete clause.
        /// </summary>
        public ParameterList(string whereClause)
        {
            SqlQueryResult query = new SqlQueryResult("SELECT Pos AS PS, Name AS NM, Type AS TP, Notes AS NT, Classifier AS CID FROM t_operationparams " + whereClause);
            foreach (StringPairList row in query.EnumerateRows())
            {
                Add(new ParameterModel(row));
            }
        }

        public ParameterList(EA.Collection parameters)
        {
            eaParameters = parameters;
            eaParameters.Refresh();
            foreach (EA.Parameter parameter in eaParameters)
            {
                Add(new ParameterModel(parameter));
            }
        }

        /// <summary>
        /// The parameter at the given order, or null when none has it.
        /// </summary>
        public ParameterModel FindParameter(int order)
        {
            foreach (ParameterModel parameter in this)
            {
                if (parameter.Order == order) return parameter;
            }
            return null;
        }

        /// <summary>
        /// Appends a parameter after the last one; a type element id names the type, as on update.
        /// </summary>
        public bool AddParameter(string name, string type, int? typeElementId, string description)
        {
            if (eaParameters == null) return false;
            if (typeElementId != null && typeElementId != 0 && !NameCache.TryGetName(typeElementId.Value, out type))
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
                return false;
            }

            int order = 0;
            foreach (ParameterModel parameter in this)
            {
                if (parameter.Order >= order) order = parameter.Order + 1;
            }
            ParameterModel added = new ParameterModel((EA.Parameter)eaParameters.AddNew(name, type ?? ""))
            {
                Name = name,
                Type = type ?? "",
                ClassifierId = NullableConverter.ZeroToNull(typeElementId),
                Description = TextNormalizer.NormalizeNewLines(description),
                Order = order
            };
            if (!added.Save()) return false;
            Add(added);
            return true;
        }

        /// <summary>
        /// The parameter names in order, e.g. "a,b".
        /// </summary>
        public DelimitedSet GetParamNames()
        {
            DelimitedSet names = new DelimitedSet("", ',');
            foreach (ParameterModel parameter in this)
            {
                names.AddItems(parameter.Name);
            }
            return names;
        }
    }
}
