/*
 * Creates or updates the attributes of one model element from the "attributeInfo" items of a JSON
 * request, and returns a JSON report with per-item results. A position map is taken before the
 * loop. ProcessAttribute records explicit orders in that map after each save, and ResetPositions
 * applies the map once at the end. An exception on one item is logged and reported for that item
 * only, so the remaining items still run.
 */
using EA;
using System;

namespace ModelQueries
{
    internal static class AttributeCommands
    {
        public static string CreateOrUpdateAttributes(ModelElement parent, JsonRequest cmd)
        {
            AttributeCollection adapter = parent.GetAttributes();
            // A null attribute collection ends the request with a single error instead of a
            // report.
            if (adapter == null)
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.InvalidElementId);

            ResultReport report = new ResultReport();
            MessageOrder pos = adapter.BuildPositionMap();

            foreach (JsonItem item in cmd.GetItems("attributeInfo"))
            {
                try
                {
                    ProcessAttribute(adapter, item, report, pos);
                }
                catch (Exception ex)
                {
                    Logger.WriteError("AttributeCommands.CreateOrUpdate", ex);
                    ErrorMessages.SetError(ex);
                    report.AddFailureFromLastError(item["name"], item.GetInt("attributeID"));
                }
            }
            // Reordering runs once after every item. If it throws, the error is only logged and
            // the report is still returned.
            try
            {
                adapter.ResetPositions(pos);
            }
            catch (Exception ex)
            {
                Logger.WriteError("Attributes.ResetPos", ex);
            }
            return report.ToJson();
        }

        private static void ProcessAttribute(AttributeCollection adapter, JsonItem info, ResultReport report, MessageOrder pos)
        {
            int? aid = info.GetInt("attributeID");
            string alias = info["name"];
            string typ = info["type"];

            AttributeModel attribute;
            // A missing or zero attributeID means create. The id is set to 0 so that the failure
            // entries and the order rule below treat both cases alike.
            if (aid == null || aid.Value == 0)
            {
                aid = 0;
                if (string.IsNullOrEmpty(alias))
                {
                    report.AddFailureWithCode(alias, ErrorMessages.ErrorCode.InvalidAttributeId, aid);
                    return;
                }
                attribute = adapter.AddAttribute(alias, typ ?? "int");
            }
            else
            {
                attribute = adapter.FindById(aid.Value);
            }

            // This covers an id that matched nothing as well as an attribute that IsLinked
            // rejects.
            if (attribute == null || !attribute.IsLinked())
            {
                report.AddFailureWithCode(alias, ErrorMessages.ErrorCode.InvalidAttributeId, aid);
                return;
            }

            int? tid = info.GetInt("typeElementID");
            // A nonzero type element id that differs from the current one must resolve through
            // NameCache, or the item fails unsaved. A value of 0 clears the link, while null or
            // the current id keeps it and lets only the type text change.
            if (tid.HasValue && tid.Value != 0 && tid.Value != attribute.TypeElementId)
            {
                if (!NameCache.TryGetName(tid.Value, out string typx))
                {
                    report.AddFailureWithCode(alias ?? attribute.Name, ErrorMessages.ErrorCode.InvalidElementId, aid);
                    return;
                }
                attribute.TypeElementId = tid.Value;
                attribute.Type = typx;
            }
            else
            {
                if (tid == 0)
                    attribute.TypeElementId = null;
                attribute.Type = typ ?? attribute.Type;
            }

            // For each field below, a null request value keeps the current value, so a caller
            // sends only what changes.
            attribute.Name = alias ?? attribute.Name;
            attribute.Alias = info["alias"] ?? attribute.Alias;
            attribute.Description = TextNormalizer.NormalizeNewLines(info["description"]) ?? attribute.Description;
            attribute.Stereotype = info["stereotype"] ?? attribute.Stereotype;
            attribute.Scope = VisibilityMapper.ToVisibilityName(info["scope"]) ?? attribute.Scope;
            attribute.InitialValue = info["initialValue"] ?? attribute.InitialValue;
            attribute.Multiplicity = info["multiplicity"] != null ? (new MultiplicityRange(info["multiplicity"])).ToString() : attribute.Multiplicity;

            int? order = info.GetInt("order");
            // Order -1, or no order on a new attribute, appends after the highest position, e.g. a
            // maximum of 4 gives 5.
            if (order == -1 || (!order.HasValue && aid == 0))
                attribute.Order = adapter.GetMaxPosition() + 1;
            else
                attribute.Order = order ?? attribute.Order;

            if (!attribute.SaveChanges())
            {
                report.AddFailureFromLastError(attribute.Name, attribute.AttributeId);
                return;
            }


            // Reloading keeps the collection current after the save. Only explicit orders other
            // than -1 are recorded for the final reset.
            adapter.Reload();

            if (order != null && order.Value != -1)
            {
                pos.InsertAt(order.Value, attribute.AttributeId);
            }

            // Use centralized style application
            CommandUtil.ProcessTaggedValues(info, attribute.ContainsTaggedValue, report, attribute.Name, attribute.AttributeId);

            report.AddSuccess(attribute.Name, null, attribute.AttributeId);
        }
    }
}
