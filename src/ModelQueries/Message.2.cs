/*
 * Handles the Message.Create command, which creates message connectors or updates existing ones on
 * a Sequence or Collaboration diagram from the request's messageInfo items. CreateOrUpdate checks
 * the diagram, saves it, and loads a MessageOrder of the diagram's connector sequence numbers.
 * Each item then goes through CreateOrUpdateMessage, which loads or creates the connector, applies
 * the item's fields and adds entries to a shared ResultReport. Each saved message is inserted into
 * that same MessageOrder, so later items see the positions of earlier ones. After all items, the
 * order is written back when the flag asks for it, and the diagram is reloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ModelQueries
{
    internal static class MessageCommands
    {
        public static string Execute(JsonRequest request)
        {
            string command = request.GetCommand();
            try
            {
                string result;
                // Message.Create serves both creation and update; any other command gets
                // ToolNotImplemented.
                if (command == "Message.Create")
                {
                    result = CreateOrUpdate(request);
                }
                else
                {
                    result = ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
                }
                return result;
            }
            catch (Exception ex)
            {
                return CommandUtil.PrintError("MessageCommands.Execute", command, ex);
            }
        }

        private static string CreateOrUpdate(JsonRequest request)
        {
            ResultReport report = new ResultReport();
            // A missing diagramID reads as 0 and is rejected the same way as an id with no diagram
            // behind it.
            int diagramId = request.GetInt("diagramID").GetValueOrDefault();
            if (diagramId == 0)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.InvalidDiagramId);
            }
            DiagramInfo diagram = new DiagramInfo(diagramId);
            if (!diagram.HasId())
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.InvalidDiagramId);
            }
            // Only these two diagram types are accepted here; each connector's type is later
            // compared against the diagram type.
            if (diagram.DiagramType != "Sequence" && diagram.DiagramType != "Collaboration")
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.DiagramTypeUnsupported);
            }
            diagram.Save();
            bool needsReorder = false;
            // Positions come from SeqNo (IDX) and connector ids from Connector_ID (OID) for every
            // connector on this diagram; diagramId is an int, so the interpolated text is only
            // digits.
            MessageOrder order = new MessageOrder($"SELECT SeqNo AS IDX, Connector_ID AS OID FROM t_connector WHERE DiagramID = {diagramId}");
            foreach (JsonItem item in request.GetItems("messageInfo"))
            {
                try
                {
                    // A null result leaves needsReorder untouched; a non-null value replaces it,
                    // so after the loop the flag holds the value from the last item that returned
                    // one.
                    bool? result = CreateOrUpdateMessage(item, diagram, order, report);
                    if (result.HasValue)
                    {
                        needsReorder = result.Value;
                    }
                }
                catch (Exception ex)
                {
                    // An exception in one item is logged and reported for that item alone, and the
                    // remaining items still run.
                    Logger.WriteError("MessageCommands.CreateOrUpdate", ex);
                    ErrorMessages.SetError(ex);
                    report.AddFailureFromLastError(item["name"], item.GetInt("connectorID"));
                }
            }
            // A false return from ResetMessageOrder is reported under the fixed name "(message
            // order)" with id 0.
            if (needsReorder && !Message.ResetMessageOrder(order))
            {
                report.AddFailureFromLastError("(message order)", 0);
            }
            diagram.Reload();
            return report.ToJson();
        }

        private static bool? CreateOrUpdateMessage(JsonItem item, DiagramInfo diagram, MessageOrder order, ResultReport report)
        {
            int? connectorId = item.GetInt("connectorID");
            int? sourceId = item.GetInt("sourceElementID");
            int? targetId = item.GetInt("targetElementID");
            int? position = item.GetInt("order");
            bool isNew = connectorId.GetValueOrDefault() == 0;
            // connectorID missing or 0 selects creation; both helpers record their own failure and
            // return null, so nothing is saved for that item.
            ConnectorModel? connector = isNew ? CreateConnector(diagram.DiagramType, sourceId, targetId, report) : LoadConnector(connectorId!.Value, report);
            if (connector == null)
            {
                return null;
            }
            // A new message with no order gets 0, which below means append after the last known
            // position.
            if (isNew && !position.HasValue)
            {
                position = 0;
            }
            // The connector type must equal the diagram type, so a connector of the other kind is
            // rejected with InvalidConnectorInfo.
            if (connector.ConnectorType != diagram.DiagramType)
            {
                report.AddFailureWithCode(connector.Name, ErrorMessages.ErrorCode.InvalidConnectorInfo, connectorId);
                return null;
            }
            // Name and description keep their stored values when the item omits them, while
            // direction is always overwritten with the from-source-to-target keyword.
            connector.Name = item["name"] ?? connector.Name;
            connector.Notes = TextNormalizer.NormalizeNewLines(item["description"]) ?? connector.Notes;
            connector.Direction = "from source to target";
            connector.DiagramId = diagram.DiagramId;
            connector.SourceProperties.ElementId = sourceId ?? connector.SourceProperties.ElementId;
            connector.TargetProperties.ElementId = targetId ?? connector.TargetProperties.ElementId;
            if (diagram.DiagramType == "Collaboration")
            {
                // On a Collaboration diagram the two ends must be joined by an association; its id
                // is kept in AggregationOverride and later passed to SetMessagePosition.
                int associationId = Message.FindAssociationId(connector.SourceProperties.ElementId, connector.TargetProperties.ElementId);
                if (associationId == 0)
                {
                    report.AddFailureWithCode(connector.Name, ErrorMessages.ErrorCode.NoAssociationConnector, connectorId);
                    return null;
                }
                connector.AggregationOverride = associationId;
            }
            bool? needsReorder = null;
            if (position.HasValue)
            {
                // Order 0 means append: with sequence numbers 1, 2 and 5 in the order,
                // GetLastPosition returns 5 and the message gets 6.
                if (position == 0)
                {
                    position = order.GetLastPosition() + 1;
                }
                connector.SequenceNo = position;
                // needsReorder stays null when no order was given, so such an item leaves the
                // caller's flag unchanged.
                needsReorder = position != 0 || connector.ConnectorId != 0;
            }
            connector.SetTransitionDetails(ParseBool(item["isAsynchronousMessage"]), ParseBool(item["isReturnMessage"]), item["arguments"], item["returnValue"]);
            StyleMapper.ApplyDiagramStyle(connector, item);
            string? operationGuid = null;
            int operationId = item.GetInt("operationID").GetValueOrDefault();
            // A given operationID must name an existing operation; its name, parameter list and
            // return type then replace the item's values, with both flags passed as null.
            if (operationId != 0)
            {
                Operation operation = new Operation(operationId);
                if (operation.OperationId == 0)
                {
                    report.AddFailureWithCode(connector.Name, ErrorMessages.ErrorCode.InvalidOperationId, connectorId.GetValueOrDefault());
                    // From here on, failures return needsReorder rather than null, so an item that
                    // set an order still counts toward the reset.
                    return needsReorder;
                }
                operationGuid = operation.GetGuid();
                connector.Name = operation.Name;
                connector.SetTransitionDetails(null, null, operation.GetParameterList().ToString().Trim(), operation.ReturnType ?? "");
            }
            if (!connector.Save())
            {
                report.AddFailureFromLastError(connector.Name, connector.ConnectorId);
                return needsReorder;
            }
            // A non-null UpdateError after a successful save adds a failure with the "(message
            // settings)" suffix, yet the message is still recorded as a success below.
            if (connector.UpdateError != null)
            {
                report.AddFailure(connector.Name + " (message settings)", connector.UpdateError, connector.ConnectorId);
            }
            if (operationGuid != null && !connector.MatchesTaggedValue("operation_guid", operationGuid))
            {
                report.AddTaggedFailure(connector.Name, "operation_guid", connector.ConnectorId);
            }
            int? offset = item.GetInt("offsetFromLink");
            // Collaboration label positions are set for every new message, and for existing ones
            // only when offsetFromLink is given; any result other than the type's default counts
            // as a failure.
            if (diagram.DiagramType == "Collaboration" && (offset.HasValue || isNew))
            {
                if (diagram.SetMessagePosition(connector.ConnectorId, connector.SourceProperties.ElementId, connector.AggregationOverride.GetValueOrDefault(), offset) != default)
                {
                    report.AddFailureFromLastError(connector.Name + " (position)", connector.ConnectorId);
                }
            }
            report.AddSuccess(connector.Name, "Message", connector.ConnectorId);
            // Recording the saved connector in the shared order makes the next item's append
            // position follow it; a missing SequenceNo inserts at 1.
            order.InsertAt(connector.SequenceNo.GetValueOrDefault(1), connector.ConnectorId);
            return needsReorder;
        }

        private static ConnectorModel? CreateConnector(string connectorType, int? sourceId, int? targetId, ResultReport report)
        {
            ModelElement source = new ModelElement(sourceId);
            if (!source.IsValid())
            {
                report.AddFailureWithCode(null, ErrorMessages.ErrorCode.InvalidElementId, 0);
                return null;
            }
            ConnectorModel? connector = source.CreateConnector(connectorType, targetId);
            // A null result and a connector without backing data both count as CreateFailed,
            // reported with no name and id 0.
            if (connector == null || !connector.HasConnector())
            {
                report.AddFailureWithCode(null, ErrorMessages.ErrorCode.CreateFailed, 0);
                return null;
            }
            return connector;
        }

        private static ConnectorModel? LoadConnector(int connectorId, ResultReport report)
        {
            ConnectorModel connector = new ConnectorModel(connectorId);
            if (!connector.HasConnector())
            {
                report.AddFailureWithCode(connector.Name, ErrorMessages.ErrorCode.InvalidConnectorId, connectorId);
                return null;
            }
            return connector;
        }

        /// <summary>
        /// An absent value stays null so SetTransitionDetails can tell it apart from false; a
        /// present value is true only for "true" in any letter case.
        /// </summary>
        private static bool? ParseBool(string? value)
        {
            if (value != null)
            {
                return value.ToLower() == "true";
            }
            return null;
        }
    }

    /// <summary>
    /// A sorted map from sequence position to connector id; enumeration yields connector ids in
    /// ascending position order.
    /// </summary>
    internal class MessageOrder : IEnumerable<int>
    {
        private readonly SortedDictionary<int, int> positions = new SortedDictionary<int, int>();

        public MessageOrder(string query = "")
        {
            if (query == "")
            {
                return;
            }
            foreach (StringPairList row in new SqlQueryResult(query).EnumerateRows())
            {
                // Rows go through InsertAt, so two connectors sharing a sequence number end up at
                // consecutive positions instead of overwriting each other.
                InsertAt(row.GetInt("IDX", 0), row.GetInt("OID", 0));
            }
        }

        public void InsertAt(int position, int connectorId)
        {
            // A connector already present is removed first, found by a scan over the values, so it
            // keeps one entry and its old position becomes a gap.
            if (positions.ContainsValue(connectorId))
            {
                int oldPosition = positions.FirstOrDefault(entry => entry.Value == connectorId).Key;
                positions.Remove(oldPosition);
            }
            // When the position is taken, every entry at or above it moves up one: {1:A, 2:B, 3:C}
            // with InsertAt(2, D) gives {1:A, 2:D, 3:B, 4:C}.
            if (positions.ContainsKey(position))
            {
                // OrderByDescending buffers the keys before yielding, so the dictionary may change
                // inside the loop, and moving the highest key first keeps each move from
                // overwriting an entry that has not moved yet.
                foreach (int key in positions.Keys.Where(k => k >= position).OrderByDescending(k => k))
                {
                    int id = positions[key];
                    positions.Remove(key);
                    positions[key + 1] = id;
                }
            }
            positions[position] = connectorId;
        }

        /// <summary>
        /// Returns the highest position, or 0 for an empty order, so appending to an empty diagram
        /// yields position 1.
        /// </summary>
        public int GetLastPosition()
        {
            if (positions.Count == 0)
            {
                return 0;
            }
            return positions.Last().Key;
        }

        public bool HasEntries()
        {
            return positions.Count > 0;
        }

        public IEnumerator<int> GetEnumerator()
        {
            return positions.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
