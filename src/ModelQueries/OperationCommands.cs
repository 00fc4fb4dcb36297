/*
 * Creates or updates the operations of one model element from the "operationInfo" items of a JSON
 * request, and returns a JSON report of per-item results. A position map is taken before the loop,
 * ProcessOperation records explicit orders in it after each save, and ResetPositions applies it
 * once at the end. Each item is resolved or created, has its sent fields merged over the current
 * ones, and is saved. Its tagged values and parameters are written after that. An exception on one
 * item is logged and reported without stopping the others.
 */
using EA;
using System;

namespace ModelQueries
{
    internal static class OperationCommands
    {
        public static string CreateOrUpdateOperations(ModelElement parent, JsonRequest cmd)
        {
            OperationCollection adapter = parent.GetMethods();
            // Without an operation collection, the whole request fails with one error.
            if (adapter == null)
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.InvalidElementId);

            ResultReport report = new ResultReport();
            MessageOrder pos = adapter.BuildPositionMap();

            foreach (JsonItem item in cmd.GetItems("operationInfo"))
            {
                try
                {
                    ProcessOperation(adapter, item, report, pos);
                }
                catch (Exception ex)
                {
                    Logger.WriteError("OperationCommands.CreateOrUpdate", ex);
                    ErrorMessages.SetError(ex);
                    report.AddFailureFromLastError(item["name"], item.GetInt("operationID"));
                }
            }
            // A failure while reordering is only logged, and the item results are still returned.
            try {
                adapter.ResetPositions(pos);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Operations.ResetPos", ex);
            }
            return report.ToJson();
        }

        private static void ProcessOperation(OperationCollection adapter, JsonItem info, ResultReport report, MessageOrder pos)
        {
            int? oid = info.GetInt("operationID");
            string alias = info["name"];

            Operation operation;
            // A missing or zero operationID creates a new operation, which needs a name. oid is
            // set to 0 so that the order rule below sees both cases alike.
            if (oid == null || oid.Value == 0)
            {
                oid = 0;
                if (string.IsNullOrEmpty(alias))
                {
                    report.AddFailureWithCode(alias, ErrorMessages.ErrorCode.InvalidOperationId, oid);
                    return;
                }
                // No return type is set here on creation; it comes only from the request fields
                // below.
                operation = adapter.AddOperation(alias);
            }
            else
            {
                operation = adapter.FindByMethodId(oid);
            }

            if (operation == null || !operation.HasMethod())
            {
                report.AddFailureWithCode(alias, ErrorMessages.ErrorCode.InvalidOperationId, oid);
                return;
            }

            int? rid = info.GetInt("returnTypeElementID");
            // A new nonzero return type element id must resolve through NameCache, or the item
            // fails unsaved. A value of 0 clears the classifier link and null keeps it, and in
            // both cases the returnType text may still change.
            if (rid.HasValue && rid.Value != 0 && rid.Value != operation.ClassifierId)
            {
                if (!NameCache.TryGetName(rid.Value, out string typx))
                {
                    report.AddFailureWithCode(alias ?? operation.Name, ErrorMessages.ErrorCode.InvalidElementId, oid);
                    return;
                }
                operation.ClassifierId = rid.Value;
                operation.ReturnType = typx;
            }
            else
            {
                if (rid == 0)
                    operation.ClassifierId = null;
                operation.ReturnType = info["returnType"] ?? operation.ReturnType;
            }

            // A null request value keeps each field as it is.
            operation.Name = alias ?? operation.Name;
            operation.Alias = info["alias"] ?? operation.Alias;
            operation.Notes = TextNormalizer.NormalizeNewLines(info["description"]) ?? operation.Notes;
            operation.Stereotype = info["stereotype"] ?? operation.Stereotype;
            operation.Visibility = VisibilityMapper.ToVisibilityName(info["scope"]) ?? operation.Visibility;

            int? order = info.GetInt("order");
            // Order -1, or no order on a new operation, places it after the highest position, e.g.
            // 7 gives 8.
            if (order == -1 || (!order.HasValue && oid == 0))
                operation.Position = adapter.GetMaxPos() + 1;
            else
                operation.Position = order ?? operation.Position;

            if (!operation.Update())
            {
                report.AddFailureFromLastError(operation.Name, operation.OperationId);
                return;
            }

            // Reloading after Update lets the collection see the saved operation before its tagged
            // values and parameters are written.
            adapter.Reload();

            if (order != null && order.Value != -1)
            {
                pos.InsertAt(order.Value, operation.OperationId);
            }

            CommandUtil.ProcessTaggedValues(info, operation.HasTaggedValue, report, operation.Name, operation.OperationId);

            // Parameters are written one by one, with the order defaulting to -1. A failed
            // parameter adds its own failure entry but stops neither the remaining parameters nor
            // the operation's success entry.
            foreach (JsonItem par in info.GetItems("parameters"))
            {
                if (!operation.AddOrUpdateParameter(par.GetInt("order") ?? -1, par["name"], par["type"], par.GetInt("typeElementID"), par["description"]))
                {
                    report.AddFailureFromLastError(par["name"], par.GetInt("order"));
                }
            }

            report.AddSuccess(operation.Name, null, operation.OperationId);
        }
    }
}
