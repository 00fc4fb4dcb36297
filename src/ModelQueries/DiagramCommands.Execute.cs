/*
 * Routes Diagram.* tool requests to handler methods and returns each result as a string.
 * Diagram.Create goes straight to CreateOrUpdate. Any other request that carries diagramID is
 * resolved to a DiagramInfo and dispatched by ExecuteOnValidDiagram, while Get, Open and Reload
 * work through a diagramIDs list. The editing handlers save the diagram before changing it and
 * reload it afterwards, and they gather one outcome per item in a ResultReport or
 * MessageCollector. An exception thrown inside Execute is turned into an error string by
 * CommandUtil.PrintError instead of propagating.
 */
using System;
using System.Collections.Generic;

namespace ModelQueries
{
    using static ErrorMessages;
    using static ErrorMessages.ErrorCode;

    /// <summary>
    /// <c>Diagram.*</c> tool call handlers.
    /// </summary>
    internal static partial class DiagramCommands
    {
        public static string Execute(JsonRequest cmd)
        {
            string tool = cmd.GetCommand();
            try
            {
                // Create is tested before diagramID, so a Create request that carries diagramID
                // still goes to CreateOrUpdate and never reaches the diagram-scoped dispatch.
                if (tool=="Diagram.Create") return CreateOrUpdate(cmd);
                // Only the presence of diagramID selects this path. Once it is present, a tool
                // that ExecuteOnValidDiagram does not handle yields ToolNotImplemented, and that
                // includes Get, Open and Reload.
                if (cmd.GetString("diagramID") != null)
                {
                    // a diagram exists and is identified 
                    DiagramInfo? retDia = new(cmd.GetInt("diagramID"));
                    // An id that does not resolve is rejected here, before any tool-specific work
                    // or save.
                    if (!retDia.HasId())
                        return FormatError(InvalidDiagramId);
                    return ExecuteOnValidDiagram(tool, retDia, cmd);
                }
                switch (tool)
                {
                    case "Diagram.Get": return Get(cmd);

                    // Each id in diagramIDs is handled on its own; ids that do not resolve are
                    // reported with InvalidDiagramId while the rest still open.
                    case "Diagram.Open": return CommandUtil.ProcessEach(cmd, "diagramIDs",
                        diagramID => new DiagramInfo(diagramID), 
                        dgr => dgr.HasId(),
                        InvalidDiagramId,
                        (dgr, eb) =>
                        {
                            dgr.Open();
                            eb.AddSuccess(dgr.Name, dgr.Type, dgr.DiagramId);
                        });
                    case "Diagram.Reload": return CommandUtil.ProcessEach(cmd, "diagramIDs",
                        diagramID => new DiagramInfo(diagramID),
                        dgr => dgr.HasId(),
                        InvalidDiagramId,
                        (dgr, eb) =>
                        {
                            dgr.Reload();
                            eb.AddSuccess(dgr.Name, dgr.Type, dgr.DiagramId);
                        });
                }
                // Reached only by an unknown tool on a request without diagramID.
                return FormatError(ToolNotImplemented);
            }
            catch (Exception ex) { return CommandUtil.PrintError("DiagramCommands.Execute", tool, ex); }
        }

        private static string ExecuteOnValidDiagram(in string tool, in DiagramInfo dia, in JsonRequest cmd)
        {
            // we have a validated diagram, does it have a correct type?
            switch (tool)
            {
                case "Diagram.GetImage": return GetImage(dia);
                case "Diagram.PlaceElement": return PlaceElement(dia, cmd);
                case "Diagram.SelectElement": return SelectElement(dia, cmd.GetInt("elementID"));
                case "Diagram.RemoveElement": return RemoveElement(dia, cmd);

                // Sequence diagrams are rejected before BendingPoints saves anything.
                case "Diagram.SetBendingPoints":
                    if (dia.Type == "Sequence")
                        return FormatError(DiagramTypeUnsupported);
                    return BendingPoints(dia, cmd);

                // Sequence diagrams are rejected before anything is saved or hidden.
                case "Diagram.ChangeConnectorsVisibility":
                    if (dia.DiagramType == "Sequence")
                        return FormatError(DiagramTypeUnsupported);
                    return ChangeConnectorsVisibility(dia, cmd);
            }
            return FormatError(ToolNotImplemented);
        }

        /// <summary>
        /// Builds one object per resolvable id with properties, elements, connectors, and one kind
        /// of message list. Collaboration diagrams get communication messages; every other type
        /// gets sequence messages.
        /// </summary>
        private static string Get(in JsonRequest cmd)
        {
            List<JsonObject> items = [];
            ResultReport errsJoined = new();
            foreach (JsonItem item in cmd.GetItems("diagramIDs"))
            {
                // A missing or unreadable id becomes 0 and goes through the same HasId check as
                // any other id.
                int diagramID = item.GetInt() ?? 0;
                DiagramInfo? dia = new DiagramInfo(diagramID);
                if (!dia.HasId())
                {
                    errsJoined.AddFailureWithCode(null, InvalidDiagramId, diagramID);
                    continue;
                }
                JsonObject b = new();
                b.SetValue("properties", dia);
                b.SetValue("elements", dia.GetDiagramObjects());
                b.SetValue("connectors", dia.GetLinkGeometries());
                if (dia.DiagramType == "Collaboration")
                    b.SetValue("communication messages", dia.GetMessages());
                else
                    b.SetValue("sequence messages", dia.GetFragment());
                items.Add(b);
            }
            // The error report is returned only when no id resolved. With ids [5, 999] where only
            // 5 resolves, the reply lists diagram 5, and the failure for 999 is not included.
            if (items.Count==0) return errsJoined.ToJson();

            JsonObject d = new();
            d.SetValue("diagrams", items);
            return d.ToString();
        }

        private static string GetImage(in DiagramInfo dia)
        {
            // The "[image]" prefix precedes the base64 data. On failure the exception message is
            // appended to the formatted error.
            try { return "[image]" + dia.GetImageBase64(); }
            catch (Exception ex) { return $"{FormatError(ErrorOccurred)}{ex.Message}"; }
        }

        private static string SelectElement(in DiagramInfo dia, in int? elementID)
        {
            if (elementID == null) return FormatError(RequiredDataMissing);
            // An empty string is the success result.
            if (dia.HasElement(elementID.Value)) return "";
            return FormatError(ElementNotInDiagram);
        }

        private static string PlaceElement(in DiagramInfo dia, in JsonRequest cmd)
        {
            // The diagram is saved before any placement so that the edits start from its stored
            // state.
            dia.Save();

            ResultReport errsJoined = new();
            foreach (var plmItem in cmd.GetItems("elementPlacements"))
            {
                int? elementID = plmItem.GetInt("elementID");
                // Placements without an elementID are skipped and reported neither as success nor
                // as failure.
                if (elementID == null) continue;

                string? err = dia.PlaceElement(
                    elementID.Value,
                    plmItem.GetInt("x"),
                    plmItem.GetInt("y"),
                    plmItem.GetInt("width"),
                    plmItem.GetInt("height"),
                    DeriveStyleCodeString(plmItem.GetString("style")));

                // dia.PlaceElement returns an empty string on success and otherwise the message
                // that is reported for that element.
                if (err == "")
                {
                    errsJoined.AddSuccess(null, null, elementID);
                    continue;
                }
                errsJoined.AddFailure(null, err, elementID);
            }
            // Arranging runs once after all placements, then Reload refreshes the diagram.
            dia.ArrangeBySize();
            dia.Reload();
            return errsJoined.ToJson();
        }

        /// <summary>
        /// Maps a comma-separated list of style names, with single quotes trimmed, to style codes.
        /// For example "'VerticalPartition',HorizontalPartition" becomes
        /// "VPartition=1;VPartition=0;". Unknown names are ignored, and null gives an empty string.
        /// </summary>
        private static string DeriveStyleCodeString(string? styleString)
        {
            string invertedStyle = "";
            if (styleString == null) return invertedStyle;

            foreach (string item in new DelimitedSet(styleString, ','))
            {
                switch (item.Trim('\''))
                {
                    case "VerticalPartition": invertedStyle += "VPartition=1;"; break;
                    case "HorizontalPartition": invertedStyle += "VPartition=0;"; break;
                }
            }
            return invertedStyle;
        }

        private static string RemoveElement(in DiagramInfo dia, in JsonRequest cmd)
        {
            dia.Save();

            ResultReport errsJoined = new();
            foreach (var itemID in cmd.GetItems("elementIDs"))
            {
                // Missing ids become 0 and are skipped without a report. A false result from
                // RemoveElement is reported as ElementNotInDiagram.
                int elementID = itemID.GetInt() ?? 0;
                if (elementID == 0) continue;
                if (dia.RemoveElement(elementID))
                {
                    errsJoined.AddSuccess(null, null, elementID);
                    continue;
                }
                errsJoined.AddFailureWithCode(null, ElementNotInDiagram, elementID);
            }
            dia.Reload();
            return errsJoined.ToJson();
        }

        private static string ChangeConnectorsVisibility(in DiagramInfo dia, in JsonRequest cmd)
        {
            // The value is passed straight to SetLinkHidden as its visible flag (true shows the
            // links); a missing value rejects the whole call before anything is saved.
            bool? visible = cmd.GetBool("showHide");
            if (visible == null)
                return FormatError(RequiredDataMissing);

            // The save happens only after showHide is known to be present.
            dia.Save();
            MessageCollector joined = new();
            try
            {
                foreach (var connectorItem in cmd.GetItems("connectorIDs"))
                {
                    int? rawID = connectorItem.GetInt();
                    if (rawID == null) continue;
                    int connectorID = rawID.Value;
                    // Results other than NotFound and Failed add no message, so those connectors
                    // count as done.
                    switch (dia.SetLinkHidden(connectorID, visible.Value, out string err))
                    {
                        case DiagramInfo.PlaceResult.NotFound: // error, id doesn't exist in diagram
                            joined.AddPair($"connectorID {connectorID}", "not found in the diagram"); break;
                        case DiagramInfo.PlaceResult.Failed:
                            joined.AddPair($"connectorID {connectorID}", err);break;
                    }
                }
            } finally {
                // Reload runs in finally, so the diagram is refreshed even if SetLinkHidden
                // throws.
                dia.Reload();
            }
            // Success is the collector finding no messages; otherwise all of them are returned
            // under InvalidConnectorId.
            return joined.Flush(InvalidConnectorId);
        }

        /// <summary>
        /// Applies a routing style and an optional bending-point path to each connector in
        /// layoutInfo, reporting per connector.
        /// </summary>
        private static string BendingPoints(in DiagramInfo dia, in JsonRequest cmd)
        {
            dia.Save();

            ResultReport errsJoined = new();
            foreach (var item in cmd.GetItems("layoutInfo"))
            {
                int connectorID = item.GetInt("connectorID") ?? 0;
                // A missing connectorID is read as 0 and reported as InvalidConnectorId with id 0.
                if (connectorID == 0)
                { errsJoined.AddFailureWithCode(null, InvalidConnectorId, connectorID); continue; }

                List<(int, int)>? bendingPoints = null;
                // Without a path, null is passed so existing bending points are presumably kept. A
                // path with points missing x or y places them at 0; a point at 0,0 is left out.
                if (item.GetString("path") != null)
                {
                    bendingPoints = [];
                    foreach (var point in item.GetItems("path"))
                        bendingPoints.Add(
                            (point.GetInt("x") ?? 0,
                            point.GetInt("y") ?? 0));
                }
                // routingStyle may be null when the item does not give one.
                DiagramInfo.PlaceResult result = dia.SetLinkLayout(
                    connectorID,
                    item.GetString("routingStyle"),
                    bendingPoints);
                switch (result)
                {
                    case DiagramInfo.PlaceResult.NotFound: errsJoined.AddFailureWithCode(null, InvalidConnectorId, connectorID); break;
                    // Failed takes its message from the last error recorded by SetLinkLayout.
                    case DiagramInfo.PlaceResult.Failed: errsJoined.AddFailureFromLastError(null, connectorID); break;
                    default: errsJoined.AddSuccess(null, null, connectorID); break;
                }
            }
            dia.Reload();
            return errsJoined.ToJson();
        }
    }
}
