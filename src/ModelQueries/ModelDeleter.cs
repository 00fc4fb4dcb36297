/*
 * Deletes one repository item of a named kind, chosen by ID, or by owner ID plus name for
 * parameters and tagged values. Delete dispatches on the type string to a private helper. Each
 * helper finds the item, locates the collection that owns it, scans that collection by index for
 * the matching ID or name, and removes that position with DeleteAt, then writes a ModifyLog line.
 * The failure paths shown set a reason through ErrorMessages and return false, so a caller that
 * gets false reads the cause from there; exceptions are logged and turned into the same false
 * result.
 */
using System;
using EA;

namespace ModelQueries
{
    /// <summary>
    /// モデル要素削除
    /// </summary>
    internal static class ModelDeleter
    {
        /// <summary>
        /// 削除
        /// </summary>
        internal static bool Delete(string type, int id, string name)
        {
            // The helpers catch their own exceptions inside their lookups, but the tagged-value
            // helpers call their Find methods outside any try, so exceptions from those lookups
            // land in this catch.
            try
            {
                // Type names are matched exactly and case-sensitively; any other string falls
                // through to the UnsupportedType error below.
                switch (type)
                {
                    case "Package":
                        return DeletePackage(id);
                    case "Diagram":
                        return DeleteDiagram(id);
                    case "Element":
                        return DeleteElement(id);
                    case "Connector":
                    // A "Message" is removed exactly like a connector, including the diagram
                    // reordering done in DeleteConnector.
                    case "Message":
                        return DeleteConnector(id);
                    case "Attribute":
                        return DeleteAttribute(id);
                    case "Operation":
                        return DeleteOperation(id);
                    // For parameters and tagged values, id names the owner (method, package,
                    // element, connector or attribute) and name picks the child to remove.
                    case "Parameter":
                        return DeleteParameter(id, name);
                    case "PackageTaggedValue":
                        return DeletePackageTag(id, name);
                    case "ElementTaggedValue":
                        return DeleteElementTag(id, name);
                    case "ConnectorTaggedValue":
                        return DeleteConnectorTag(id, name);
                    case "AttributeTaggedValue":
                        return DeleteAttributeTag(id, name);
                    case "OperationTaggedValue":
                        return DeleteOperationTag(id, name);
                    default:
                        // Leaving the switch here is the only way to reach the UnsupportedType
                        // error, since every matched case returns.
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteItem", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            ErrorMessages.SetError(ErrorMessages.ErrorCode.UnsupportedType);
            return false;
        }

        /// <summary>
        /// Deletes a package through its parent's Packages collection, so the package must have a
        /// parent that can be found.
        /// </summary>
        private static bool DeletePackage(int id)
        {
            try
            {
                EA.Package package = RepositoryLookup.FindPackage(id);
                // A missing package gives InvalidPackageId; a ParentID of 0 marks a root package,
                // which is refused with RootPackageDeleteForbidden before any parent lookup.
                if (package == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId);
                    return false;
                }
                else if (package.ParentID == 0)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.RootPackageDeleteForbidden);
                    return false;
                }

                EA.Package parentPackage = RepositoryLookup.FindPackage(package.ParentID);
                if (parentPackage == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId);
                    return false;
                }

                // DeleteAt works by position, so the children are scanned to turn the package ID
                // into an index; only the first match is deleted.
                for (short i = 0; i < parentPackage.Packages.Count; i++)
                {
                    EA.Package child = parentPackage.Packages.GetAt(i);
                    if (child.PackageID == id)
                    {
                        parentPackage.Packages.DeleteAt(i, true);

                        // The log line is written only after DeleteAt returns without throwing.
                        ModifyLog.LogDelete("Package", id);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeletePackage", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            // Reached when the parent exists but no child carries this ID, and the error is
            // reported as an invalid package ID.
            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId);
            return false;
        }

        /// <summary>
        /// Deletes a diagram from whichever collection owns it, element or package, and logs it
        /// under "Diagram".
        /// </summary>
        private static bool DeleteDiagram(int id)
        {
            try
            {
                EA.Diagram diagram = RepositoryLookup.FindDiagram(id);
                if (diagram == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                    return false;
                }

                // A diagram with a non-zero ParentID is owned by an element and sits in that
                // element's Diagrams; otherwise it sits in its package's Diagrams. A missing owner
                // gives null through the ?. and is reported as InvalidDiagramId.
                EA.Collection diagrams = ((diagram.ParentID != 0) ? RepositoryLookup.FindElement(diagram.ParentID)?.Diagrams : RepositoryLookup.FindPackage(diagram.PackageID)?.Diagrams);
                if (diagrams == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
                    return false;
                }

                // Same index scan as for packages: the position found here is what DeleteAt needs.
                for (short i = 0; i < diagrams.Count; i++)
                {
                    EA.Diagram child = diagrams.GetAt(i);
                    if (child.DiagramID == id)
                    {
                        diagrams.DeleteAt(i, true);

                        ModifyLog.LogDelete("Diagram", id);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteDiagram", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidDiagramId);
            return false;
        }

        /// <summary>
        /// Deletes an element from its owner's Elements collection, logging it under "Element".
        /// </summary>
        private static bool DeleteElement(int id)
        {
            try
            {
                EA.Element element = RepositoryLookup.FindElement(id);
                if (element == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
                    return false;
                }

                // Same ownership rule as for diagrams: a non-zero ParentID means the element is
                // nested in another element, otherwise it sits directly in its package; a missing
                // owner yields null and InvalidElementId.
                EA.Collection elements = ((element.ParentID != 0) ? RepositoryLookup.FindElement(element.ParentID)?.Elements : RepositoryLookup.FindPackage(element.PackageID)?.Elements);
                if (elements == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
                    return false;
                }

                for (short i = 0; i < elements.Count; i++)
                {
                    EA.Element child = elements.GetAt(i);
                    if (child.ElementID == id)
                    {
                        elements.DeleteAt(i, true);

                        ModifyLog.LogDelete("Element", id);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteElement", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
            return false;
        }

        /// <summary>
        /// Deletes a connector through its client element's Connectors collection, then, for
        /// connectors tied to a diagram, renumbers the diagram's remaining connectors and reloads
        /// it.
        /// </summary>
        private static bool DeleteConnector(int id)
        {
            try
            {
                EA.Connector connector = RepositoryLookup.FindConnector(id);
                if (connector == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidConnectorId);
                    return false;
                }

                // The diagram ID is captured before the delete so it is still at hand for the
                // reorder and reload after DeleteAt.
                int diagramID = connector.DiagramID;
                // The connector is looked for only in the Connectors of the element given by
                // ClientID; if that element cannot be found the ID is reported as invalid.
                EA.Element element = RepositoryLookup.FindElement(connector.ClientID);
                if (element == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidConnectorId);
                    return false;
                }

                for (short i = 0; i < element.Connectors.Count; i++)
                {
                    EA.Connector child = element.Connectors.GetAt(i);
                    if (child.ConnectorID == id)
                    {
                        element.Connectors.DeleteAt(i, true);

                        ModifyLog.LogDelete("Connector", id);
                        // A DiagramID of 0 skips the reorder and reload, so ordinary connectors
                        // are just deleted and logged.
                        if (diagramID != 0)
                        {
                            // The query lists SeqNo and Connector_ID of the diagram's other
                            // connectors, excluding the deleted ID, and hands them to
                            // ResetMessageOrder through MessageOrder.
                            if (!Message.ResetMessageOrder(new MessageOrder($"SELECT SeqNo AS IDX, Connector_ID AS OID FROM t_connector WHERE DiagramID = {diagramID} AND NOT Connector_ID = {id}")))
                            {
                                // A failed reorder does not undo the delete: the error is cleared
                                // so the caller sees true without a leftover error.
                                ErrorMessages.ClearError();
                            }
                            // The reload runs whether or not the reorder succeeded.
                            EaReader.ActiveRepository.ReloadDiagram(diagramID);
                        }
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteConnector", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidConnectorId);
            return false;
        }

        /// <summary>
        /// Deletes an attribute from the Attributes of the element named by its ParentID, logging
        /// it under "Attribute".
        /// </summary>
        private static bool DeleteAttribute(int id)
        {
            try
            {
                EA.Attribute attribute = RepositoryLookup.FindAttribute(id);
                if (attribute == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidAttributeId);
                    return false;
                }

                // An attribute's ParentID is used as the owning element's ID; a missing owner
                // reports InvalidAttributeId rather than a separate code.
                EA.Element element = RepositoryLookup.FindElement(attribute.ParentID);
                if (element == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidAttributeId);
                    return false;
                }

                for (short i = 0; i < element.Attributes.Count; i++)
                {
                    EA.Attribute child = element.Attributes.GetAt(i);
                    if (child.AttributeID == id)
                    {
                        element.Attributes.DeleteAt(i, true);

                        ModifyLog.LogDelete("Attribute", id);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteAttribute", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidAttributeId);
            return false;
        }
        /// <summary>
        /// Deletes an operation from the Methods of the element named by its ParentID, logging it
        /// under "Operation".
        /// </summary>
        private static bool DeleteOperation(int id)
        {
            try
            {
                EA.Method method = RepositoryLookup.FindMethod(id);
                if (method == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidOperationId);
                    return false;
                }

                EA.Element element = RepositoryLookup.FindElement(method.ParentID);
                if (element == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidOperationId);
                    return false;
                }

                for (short i = 0; i < element.Methods.Count; i++)
                {
                    EA.Method child = element.Methods.GetAt(i);
                    if (child.MethodID == id)
                    {
                        element.Methods.DeleteAt(i, true);

                        ModifyLog.LogDelete("Operation", id);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteOperation", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidOperationId);
            return false;
        }

        /// <summary>
        /// Deletes a parameter by name from the method whose ID is given; the log key is the
        /// parameter name, not an ID.
        /// </summary>
        private static bool DeleteParameter(int id, string name)
        {
            // Only the empty string is rejected here; a null name gets past this check, matches no
            // parameter, and ends at the NameInvalid error below.
            if (name == "")
            {
                ErrorMessages.SetError(ErrorMessages.ErrorCode.NameInvalid);
                return false;
            }

            try
            {
                EA.Method method = RepositoryLookup.FindMethod(id);
                if (method == null)
                {
                    ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidOperationId);
                    return false;
                }

                for (short i = 0; i < method.Parameters.Count; i++)
                {
                    EA.Parameter parameter = method.Parameters.GetAt(i);
                    // Names are compared exactly and case-sensitively, and only the first
                    // parameter with that name is removed.
                    if (parameter.Name == name)
                    {
                        method.Parameters.DeleteAt(i, true);

                        ModifyLog.LogDelete("Parameter", name);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteParameter", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            // No parameter of that name on the method is reported as NameInvalid, the same code as
            // an empty name.
            ErrorMessages.SetError(ErrorMessages.ErrorCode.NameInvalid);
            return false;
        }

        /// <summary>
        /// Shared by all five tagged-value kinds: scans the given collection for the first item
        /// whose Name equals name, deletes it and logs it under "TaggedValue" with the name as key.
        /// </summary>
        private static bool DeleteTaggedValue(EA.Collection collection, string name)
        {
            try
            {
                for (short i = 0; i < collection.Count; i++)
                {
                    // The item is dynamic because the collections passed in hold different tag
                    // object types; only their Name is read.
                    dynamic item = collection.GetAt(i);
                    if (item.Name == name)
                    {
                        collection.DeleteAt(i, true);

                        ModifyLog.LogDelete("TaggedValue", name);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteError("Model.DeleteElementTag", ex);
                ErrorMessages.SetError(ex);
                return false;
            }
            // A name absent from the collection, including an empty name, ends here as
            // NameInvalid.
            ErrorMessages.SetError(ErrorMessages.ErrorCode.NameInvalid);
            return false;
        }

        /// <summary>
        /// A package's tagged values are reached through its Element, so the tag is removed from
        /// that element's TaggedValues.
        /// </summary>
        private static bool DeletePackageTag(int id, string name)
        {
            EA.Package package = RepositoryLookup.FindPackage(id);
            if (package != null)
            {
                return DeleteTaggedValue(package.Element.TaggedValues, name);
            }

            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidPackageId);
            return false;
        }

        /// <summary>
        /// Each of these wrappers only resolves the owner by ID and reports that owner's invalid-ID
        /// code when the lookup returns null.
        /// </summary>
        private static bool DeleteElementTag(int id, string name)
        {
            EA.Element element = RepositoryLookup.FindElement(id);
            if (element != null)
            {
                return DeleteTaggedValue(element.TaggedValues, name);
            }

            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidElementId);
            return false;
        }

        private static bool DeleteConnectorTag(int id, string name)
        {
            EA.Connector connector = RepositoryLookup.FindConnector(id);
            if (connector != null)
            {
                return DeleteTaggedValue(connector.TaggedValues, name);
            }

            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidConnectorId);
            return false;
        }

        private static bool DeleteAttributeTag(int id, string name)
        {
            EA.Attribute attribute = RepositoryLookup.FindAttribute(id);
            if (attribute != null)
            {
                return DeleteTaggedValue(attribute.TaggedValues, name);
            }

            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidAttributeId);
            return false;
        }

        private static bool DeleteOperationTag(int id, string name)
        {
            EA.Method method = RepositoryLookup.FindMethod(id);
            if (method != null)
            {
                return DeleteTaggedValue(method.TaggedValues, name);
            }

            ErrorMessages.SetError(ErrorMessages.ErrorCode.InvalidOperationId);
            return false;
        }
    }
}
